/*
 * Runs the finishing and utility commands of the main window view model. FinishAsync runs checks
 * on the open document that depend on user-config flags, then writes FileList beside the document,
 * saves it, writes a result record and may push it. ReplaceAllInFilesAsync compiles the search
 * text as a regex, runs the multi-file replace on a background thread, then refreshes search
 * results on the UI thread. The other methods open login, paragraph-count and user-info dialogs,
 * or jump to a selected search result, all reading shared view-model state such as bcj, FileList
 * and OcrDocument.
 */
#region

using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit.Search;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DialogHostAvalonia;
using Docnet.Core;
using Material.Icons;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Utils;
using Peltebex.ProofMate.Views;
using SelectionMode = Avalonia.Controls.SelectionMode;

#endregion

namespace Peltebex.ProofMate.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    ///     验证
    /// </summary>
    /// <returns></returns>
    public async Task FinishAsync()
    {
        // Everything below needs bcj; when it is null the method returns without checking, saving
        // or showing anything.
        if (bcj != null)
        {
            // 校验
            var uc = await ConfigService.Instance.GetUserConfigAsync();
            // When IdType is on and the paragraph count check fails, saving stops here with a
            // warning and nothing is written.
            if (uc.Safe(x => x.IdType) && !OcrDocument.PassParagraphCount())
            {
                WindowToastManager.Instance.ShowWarning(a.nf.kft());
                return;
            }

            // 校验计时
            bcj.FlushTime(IsReviewMode);
            // FlushTime is called before IsTimePassed, both with the same review flag, so the
            // comparison sees the time just flushed.
            var isTimePassed = bcj.IsTimePassed(EstimatedProcessingTime, IsReviewMode);
            // 仅单次校验场景：校验时间不足时优先引导提交审核
            if (!IsReviewMode)
            {
                // With IdType2 set but EnableVerify off, a short time only warns and saving
                // continues.
                if (uc.Safe(x => x.IdType2))
                    if (!uc.Safe(x => x.EnableVerify) && !isTimePassed)
                        WindowToastManager.Instance.ShowWarning(a.nf.kfu());

            }

            // With EnableVerify on, a short time asks a question instead; only Yes while bcx is
            // true clears bcy, and saving continues whatever the answer.
            if (!IsReviewMode && uc.Safe(x => x.EnableVerify) && !isTimePassed)
            {
                var result =
                    await MessageBox.ShowQuestionHostAsync(a.nf.kfv(), a.nf.kfw());
                if (result == MessageBoxResult.Yes && bcx) bcy = false;
            }

            // In review mode a short time is only warned about.
            if (IsReviewMode && !isTimePassed) WindowToastManager.Instance.ShowWarning(a.nf.kfx());

            // 字符相似性校验
            var unViewItems = OcrDocument.GetUnView();
            if (!IsReviewMode)
            {
                // With IdType4 set and Character off, unviewed items give a warning prefixed with
                // their count (3 items give a message starting with 3) and are pushed to the UI;
                // the save still goes on.
                if (uc.Safe(x => x.IdType4))
                    if (!uc.Safe(x => x.Character) && unViewItems.Any())
                    {
                        WindowToastManager.Instance.ShowWarning(
                            $"{unViewItems.Length}{a.nf.kfy()}");
                        OcrDocument.FlushViewToUi();
                    }
            }

            // This is checked separately from IdType4, so with both flags set the user can get the
            // warning and then this question, and FlushViewToUi runs twice.
            if (!IsReviewMode && uc.Safe(x => x.IdType5) && unViewItems.Any())
            {
                var result =
                    await MessageBox.ShowQuestionHostAsync(
                        a.nf.kfv(),
                        $"{unViewItems.Length}{a.nf.kfz()}");
                OcrDocument.FlushViewToUi();
                if (result == MessageBoxResult.Yes && bcx) bcy = false;
            }

            // FileList is written as JSON in the folder of bcj.FilePath; a null folder falls back
            // to an empty string, so the path becomes relative to the working directory. A failed
            // write throws before OcrDocument.Save runs.
            await File.WriteAllTextAsync(
                Path.Combine(Path.GetDirectoryName(bcj.FilePath) ?? string.Empty, a.nf.giq()),
                JsonSerializer.Serialize(FileList));

            // 进行保存
            OcrDocument.Save();

            // The record keeps the document's name and folder with only the extension replaced.
            var savePath = Path.ChangeExtension(bcj.FilePath, a.nf.gki());
            var content = new OcrResult { Code = 200, Data = OcrDocument, Msg = a.nf.gix() };
            // The JSON returned here is what gets pushed below.
            var json = await FileHelper.SecureRecordAsync(savePath, content, Config.IdStr);

            var isAssist = Config?.EnableProofAssist ?? false;
            var saveCheck = Config?.SaveCheck ?? false;
            // With EnableProofAssist off nothing is pushed; with SaveCheck also on PushAsync gets
            // only the JSON, otherwise it also gets true and the IdType3 flag.
            if (isAssist && saveCheck)
                await PushAsync(json);
            else if (isAssist) await PushAsync(json, true, uc.Safe(x => x.IdType3));
            WindowToastManager.Instance.ShowSuccess(a.nf.kga());
        }
    }
    /// <summary>
    ///     替换文件中的选中文本
    /// </summary>
    [RelayCommand]
    public async Task ReplaceAllInFilesAsync()
    {
        // Empty search text or an empty file list ends the command before the console, progress
        // state or regex are touched.
        if (string.IsNullOrEmpty(SearchText))
            return;

        if (FileList.Count == 0)
            return;

        // 显示控制台
        ShowConsole(true);

        // 设置替换进度状态
        IsReplaceInProgress = true;
        ReplaceProgress = 0.0;
        ReplaceProgressText = a.nf.kgb();

        // 创建替换选项
        var comparison = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // Case sensitivity sets both the string comparison and the regex options, so both matching
        // paths treat case the same way.
        var regexOptions = IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
        Regex searchRegex;
        try
        {
            // SearchText is used as a regex pattern; an invalid one resets IsReplaceInProgress and
            // rethrows, so the progress flag does not stay on.
            searchRegex = new Regex(SearchText, regexOptions);
        }
        catch (ArgumentException)
        {
            IsReplaceInProgress = false;
            throw;
        }
        var paragraphNode = new Node(SearchText);

        // 执行直接替换操作
        var totalFiles = FileList.Count;

        // 使用Task.Run在后台线程执行操作，避免UI卡顿
        await Task.Run(async () =>
        {
            // 处理文件的替换操作
            await ReplaceInFilesInternalAsync(searchRegex, paragraphNode, comparison, totalFiles);
        });

        // A global search reruns PerformSearch with no argument; otherwise the editor's value, or
        // the source's when there is no editor, is normalized and searched only if it is
        // non-empty.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // 更新搜索结果
            if (GlobalSearch)
                PerformSearch();
            else if (PersonEdit != null)
            {
                var md1 = PersonEdit.GetValue().ToReNormMd();
                if (!string.IsNullOrEmpty(md1)) PerformSearch(md1);
            }
            else if (PersonSource != null && PersonEdit == null)
            {
                var md0 = PersonSource.GetValue().ToReNormMd();
                if (!string.IsNullOrEmpty(md0)) PerformSearch(md0);
            }
        });
    }
    [RelayCommand]
    public async Task OpenAsync(Window owner)
    {
        // GlobalSearch chooses between the global and the single open paths.
        if (GlobalSearch)
            await OpenGlobalAsync(owner);
        else
            OpenSingleAsync(owner);
    }


    /// <summary>
    ///     查询计时
    /// </summary>
    public async Task OnStartTiping()
    {
        // The user config is fetched only when both a token and Config.IdStr are present;
        // otherwise the login dialog opens at once.
        if (!string.IsNullOrEmpty(ConfigService.Instance.Config.Token) && !string.IsNullOrEmpty(Config.IdStr))
        {
            var count = 0;
            try
            {
                var uc = await ConfigService.Instance.GetUserConfigAsync();
            }
            catch (UnauthorizedAccessException e)
            {
                // Only an UnauthorizedAccessException leads to the login dialog; any other
                // exception just shows an error toast. The fetched config itself is not used.
                count = 1;
            }
            catch (Exception e)
            {
                WindowToastManager.Instance.ShowError(e.Message);
            }

            if (count == 1)
                // 弹窗登录
                await DialogService.Instance.ShowDialogAsync<LoginView, bool>();
        }
        else
        {
            // 没登录就弹窗
            await DialogService.Instance.ShowDialogAsync<LoginView, bool>();
        }
    }

    /// <summary>
    ///     处理Paragraph初始化
    /// </summary>
    public async Task OnParagraphInit()
    {
        if (bcj != null)
        {
            // 文档开启了再弹窗
            if (ConfigService.Instance.UserConfig.Safe(x => x.IdType1))
                if (!OcrDocument.PassParagraphCount())
                {
                    // Shown only when IdType1 is set and the paragraph check fails; after the
                    // dialog closes, its ParagraphCount is written back whatever the dialog
                    // returned.
                    var vm = new ParagraphInitDialogViewModel();
                    vm.CheckedParagraphCount = OcrDocument.ActualParagraphCount;
                    vm.ParagraphCount = OcrDocument.ParagraphCount;
                    await DialogService.Instance.ShowDialogAsync<ParagraphInitDialogViewModel, bool>(vm);
                    OcrDocument.ParagraphCount = vm.ParagraphCount;
                }
        }
    }

    /// <summary>
    ///     处理用户信息显示
    /// </summary>
    public async Task OnUserInfo()
    {
        var currentConfig = ConfigService.Instance.Config;

        // Only the user name is passed to the dialog.
        var userData = new UserInfoDialogViewModel
        {
            UserName = currentConfig.UserName
        };

        await DialogService.Instance.ShowDialogAsync<UserInfoDialogViewModel, bool>(userData);
    }
    /// <summary>
    ///     定位源词条
    /// </summary>
    /// <returns></returns>
    [RelayCommand]
    public async Task<bool> GotoSourceAsync()
    {
        // Only a selected row whose HeaderType is Result opens a link and returns true; no source,
        // no selection or any other header type returns false.
        if (PersonSource?.RowSelection?.SelectedItem?.HeaderType == SearchHeaderTypeEnum.Result)
        {
            await OpenLinkAsync(PersonSource.RowSelection.SelectedItem);
            return true;
        }

        return false;
    }
}
