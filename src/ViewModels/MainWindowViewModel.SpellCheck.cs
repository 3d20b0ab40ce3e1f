/*
 * Zips the uploadable files of the open folder into an archive the user picks, runs a remote spell
 * check and shows its result as an error list, underlines and prompts, and weighs a text length
 * against the user's point balance. ImportCloudFolder checks the folder, collects the files, asks
 * for a save path and compresses on a background thread behind a progress dialog. OnCorrect fills
 * SpellErrors, SelectSpellError and the shared TextMarkerService, so each run replaces the list
 * and the underlines together. CheckOcrFile reads a JSON file stored beside a source file.
 */
using Avalonia.Controls;
using AvaloniaEdit;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Utils;
using Peltebex.ProofMate.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Res = Peltebex.ProofMate.Resources.Strings;
using MessageBox = Peltebex.ProofMate.Controls.MessageBox.MessageBox;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;

namespace Peltebex.ProofMate.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    public async Task ImportCloudFolder(Window window)
    {
        // Stops early when no folder is open or the folder is gone from disk, so nothing below
        // runs on an empty path.
        if (string.IsNullOrEmpty(CurrentFolderPath) || !Directory.Exists(CurrentFolderPath))
        {
            await MessageBox.ShowErrorHostAsync(LocalizeHelper.GetLocalizedText("Warm_Prompt"), Res.Import_Folder_Path_Not_Found);
            return;
        }

        // 筛选文件夹下的所有可被上传的文件类型
        var filteredFiles = Directory.GetFiles(CurrentFolderPath, Res.supported_upload_extension, SearchOption.AllDirectories)
                              .OrderBy(Path.GetFileName)
                              .ToArray();
        // Files matched the extension pattern in all subfolders and are sorted by file name alone,
        // so files with the same name keep the order Directory.GetFiles gave them. An empty match
        // ends the import here.
        if (filteredFiles.Length == 0)
        {
            await MessageBox.ShowErrorHostAsync(LocalizeHelper.GetLocalizedText("Warm_Prompt"), Res.no_file);
            return;
        }

        // 弹出文件保存路径选择对话框
        var saveFileDialog = window.StorageProvider;
        // Trailing separators are trimmed first because Path.GetFileName of a path ending in a
        // separator returns an empty string; for example, C:\docs\ gives docs plus the archive
        // suffix.
        var suggestedFileName = Path.GetFileName(CurrentFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) + Res.Archive_Suffix;
        var file = await saveFileDialog.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = Res.Select_Archive_Save_Path,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = Res.Archive_Extension,
            FileTypeChoices = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType(Res.Compressed_File)
                {
                    Patterns = new[] {Res.Archive_Pattern }
                }
            }
        });

        // A cancelled picker returns null, which ends the import before anything is written.
        if (file == null) return;

        var progress = new ProgressBarDialogView(false);
        progress.Show(window);
        try
        {
            // 如果文件已存在，先删除
            if (System.IO.File.Exists(file.Path.LocalPath))
            {
                // Any file already at the chosen path is deleted first, so the archive is written
                // fresh.
                System.IO.File.Delete(file.Path.LocalPath);
            }

            // 在后台线程执行压缩
            await Task.Run(() =>
            {
                // 压缩文件
                ZipCompressor.CompressFiles(filteredFiles, file.Path.LocalPath, true);
            });
            // 关闭进度条
            progress.Complete();

            await MessageBox.ShowSuccessAsync(Res.Processing_Complete, Res.Generate_Archive_File_Success, MessageBoxButton.OK);
            // 在文件管理器中打开压缩文件所在位置
            OpenInFileManager(file.Path.LocalPath);
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error(ex);
            await MessageBox.ShowSuccessAsync(LocalizeHelper.GetLocalizedText("Warm_Prompt"), Res.Processing_Failed_Press + ex.Message);
        }
        finally
        {
            // Complete runs again here so the dialog also closes when compression throws.
            progress.Complete();
        }
    }
    /// <summary>
    /// Walks the FileList property and returns the items that pass CheckFileBySuffix and have no
    /// matching OCR file. Items that have one are left out of the result and marked IsOcr = true on
    /// the original object.
    /// </summary>
    private async Task<List<FileDataInfo>> ExcludeLongAudioFiles(List<FileDataInfo> fileList)
    {
        var newList = new List<FileDataInfo>();
        foreach (var item in FileList)
        {
            if (!CheckFileBySuffix(item.FilePath)) continue;
            // 检查是否有同名矫正文件
            var isOcrFile = await HasOcrFile(item.FilePath);
            // 如果不存在矫正文件，添加到新列表
            if (isOcrFile == false)
            {
                newList.Add(item);
            }
            else
            {
                item.IsOcr = true;
            }
        }

        return newList;
    }

    // 检查是否存在同名矫正文件
    private async Task<OcrDocument?> CheckOcrFile(string filePath)
    {
        try
        {
            // The sidecar path is the source path with its extension replaced by Ocr_Json_Suffix,
            // in the same folder.
            var json = Path.ChangeExtension(filePath, Res.Ocr_Json_Suffix);
            if (!File.Exists(json)) return null;

            // Any read or parse exception is logged and gives a null result, the same as a missing
            // file.
            var ocrResultData = await FileHelper.ReadFromFileAsync<OcrResult>(json, Config.IdStr);
            return ocrResultData.Data;
        }
        catch (Exception e)
        {
            AvaloniaLogExt.Error(e);
        }
        return null;
    }

    /// <summary>
    /// Sends the text to the spell check API and rebuilds SpellErrors and the underlines from the
    /// reply. isAutoSpellCheck suppresses the no-error toast and the prompts used only by manual
    /// checks. isPaste changes how Tibetan errors from an automatic check are handled.
    /// </summary>
    private async Task OnCorrect(string text, bool isAutoSpellCheck = false, bool isPaste = false)
    {
        try
        {
            // The counter goes up before the request, so failed calls are counted too.
            OcrDocument.SpellCheckCount++;
            // 使用HTTP POST请求调用智能校对API
            var correctApi = ApiClient.GetApiUrlWithToken();
            var rqt = new TibetSpellCheckRqt(Guid.NewGuid().ToString(), text, Config.IdStr, 2);
            var response = await ApiClient.PostAsync<TibetSpellCheckRqt, CommonRsp<TibetSpellErrorRsp[]>>(correctApi, rqt);

            // Old errors are cleared before the reply is examined, so an empty reply leaves the
            // list empty.
            SpellErrors.Clear();

            if (response?.Data == null || response.Data.Length == 0)
            {
                if (Config.ShowErrorUnderLine)
                    Singleton<TextMarkerService>.Instance.Clear();
                if (!isAutoSpellCheck)
                {
                    SetSpellErrorState(false);
                    Singleton<WindowToastManager>.Instance.ShowSuccess(Res.Spell_Check_No_Error_Found);
                }
                return;
            }
            // Invalid entries are dropped. Errors whose word starts with a Tibetan character come
            // first, and each group is ordered by position; for example, positions 9 (Tibetan), 3
            // (other) and 5 (Tibetan) become 5, 9, 3.
            var errors = response.Data.Where(IsValidSpellError).OrderByDescending(x => TibetanTextUtils.IsTibetanWord(x.Word[0])).ThenBy(x => x.Position).ToArray();
            if (errors.Length == 0)
            {
                if (Config.ShowErrorUnderLine)
                    Singleton<TextMarkerService>.Instance.Clear();
                if (!isAutoSpellCheck)
                {
                    SetSpellErrorState(false);
                    Singleton<WindowToastManager>.Instance.ShowSuccess(Res.Spell_Check_No_Error_Found);
                }
                return;
            }
            foreach (var error in errors)
                SpellErrors.Add(error);

            if (Config.ShowErrorUnderLine)
                Singleton<TextMarkerService>.Instance.CreateSquigglyUnderline(errors);

            // The first error becomes the selected item, and it is a Tibetan one when any exist.
            SelectSpellError = SpellErrors.First();

            // 检查是否有藏文相关错误
            bool hasTibetan = errors.Any(x => TibetanTextUtils.IsTibetanWord(x.Word[0]));
            // For an automatic check after a paste with Tibetan errors, the user is asked: Yes
            // clears the error state, and No turns off IsPopTuneLetters.
            if (hasTibetan && isAutoSpellCheck && isPaste)
            {
                var result = await MessageBox.ShowWarningAsync(LocalizeHelper.GetLocalizedText("Warm_Prompt"), Res.Paste_Content_Has_Tibetan_Question, MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    SetSpellErrorState(false);
                }
                else
                {
                    if (isPopTuneLetters) IsPopTuneLetters = false;
                }
            }
            else if (hasTibetan && isAutoSpellCheck && !isPaste)
            {
                // For an automatic check that is not from a paste, the errors are flagged and
                // announced without asking.
                SetSpellErrorState(true);
                Singleton<WindowToastManager>.Instance.ShowError(Res.False_Spell_Check);
            }
            else if (!isAutoSpellCheck)
            {
                // For a manual check, the error state is set. The letter prompt is offered only
                // once because isPopTuneLetters is cleared before asking. An automatic check with
                // no Tibetan errors takes none of these branches and only keeps the list and the
                // underlines.
                SetSpellErrorState(true);
                if (isPopTuneLetters)
                {
                    isPopTuneLetters = false;
                    var result = await MessageBox.ShowWarningAsync(LocalizeHelper.GetLocalizedText("Warm_Prompt"), Res.Open_Tibetan_Letter_Spellcheck, MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        SetSpellErrorState(false);
                    }
                }
                else
                {
                    Singleton<WindowToastManager>.Instance.ShowWarning(Res.Spell_Check_Has_Error);
                }
            }
        }
        catch (Exception e)
        {
            AvaloniaLogExt.Error(e);
            // Exceptions are logged and their message is shown in a toast. If the failure came
            // before the clear, SpellErrors keeps its old contents.
            Singleton<WindowToastManager>.Instance.ShowSuccess(Res.Spell_Check_Error_Press + e.Message);
        }
    }

    /// <summary>
    /// Returns the user's spendable points when they cover the cost of length characters, otherwise
    /// a negative shortfall.
    /// </summary>
    private async Task<int> CalculatedPoint(int length)
    {
        var userConfig = await ConfigService.Instance.GetUserConfigAsync();
        // Uses 1.5 points per character when there is no user config or no rate.
        decimal pointRate = userConfig?.PointRate ?? 1.5m;
        decimal basePoint = length * pointRate;
        // The cost is rounded up: length 7 at 1.5 gives 10.5, so 11.
        int needPoint = (int)Math.Ceiling(basePoint);

        var points = await Singleton<UserPointsService>.Instance.GetAvailableAsync(ConfigService.Instance.Config.Token);
        if (points?.Data != null)
        {
            // 取余数部分向上取整后减去
            decimal userPoint = (decimal)((points.Data.Points + points.Data.AdPoints) / 2) / pointRate;
            // The balance is half of Points plus AdPoints, divided by the rate: 20 + 10 gives 15,
            // and 15 / 1.5 is 10.
            decimal remainder = userPoint - needPoint;
            // With enough points the floored balance is returned, so 25 / 1.5 = 16.67 against 11
            // gives 16. A shortfall returns the gap rounded up, so 10 - 11 gives -1, and a gap
            // under one point, such as -0.5, gives 0.
            int deduction = remainder >= 0 ? (int)Math.Floor(userPoint) : (int)Math.Ceiling(remainder);
            return deduction;
        }

        // Without balance data, the full cost is returned as a negative number.
        return -needPoint;
    }
}
