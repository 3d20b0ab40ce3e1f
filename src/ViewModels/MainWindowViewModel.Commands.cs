/*
 * Runs the main window's longer command bodies: uploading a file for OCR, estimating processing
 * time, broadcasting settings, background tasks, search and replace, view refresh, and
 * save-and-next. These methods share the view model's state, including OcrDocument, FileList,
 * SelectedFile, the search options and the save flags. Heavy work goes to the thread pool through
 * Task.Run. Anything that touches the UI is sent back through Dispatcher.UIThread. Failures are
 * mostly logged or returned as results instead of rethrown.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Base;
using Peltebex.ProofMate.Controls.FindReplace;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Rust.FileLocker;
using ICSharpCode.SharpZipLib.Zip;
using Peltebex.ProofMate.Helpers;
using Peltebex.ProofMate.Pages.Jobs;
using Peltebex.ProofMate.Rust.FileHandleFinder;
using Peltebex.ProofMate.Rust.FileHandleFinder.Models;
using Peltebex.ProofMate.Services.Backup;
using Peltebex.ProofMate.Services.Notification;
using Peltebex.ProofMate.WsApi;
using Peltebex.ProofMate.Pages.Settings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Peltebex.ProofMate.Style.Controls;

namespace Peltebex.ProofMate.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{

    /// <summary>
    /// 执行 OCR 识别并处理结果
    /// </summary>
    /// <returns>OCR 识别结果</returns>
    private async Task<OcrProcessResult> PerformOcrAndProcessResult(FileDataInfo fileInfo)
    {
        try
        {
            // The stream is disposed asynchronously when the method exits, after the upload has
            // finished reading it.
            await using var stream = File.OpenRead(fileInfo.FilePath);
            var ocrResult = await FileUploader.UploadFileAsync<TibetanTongApiResponse<string>>(
                HttpHelper.GetOcrUrl(),
                stream,
                fileInfo.FileName,
                Strings.mainwindowviewmodel_token,
                Config.Token,
                Strings.mainwindowviewmodel_application_json);

            // On success the returned JSON is written beside the source file, at the same path
            // with only the extension changed. IsOcr is set only after that write succeeds; if the
            // write throws, the catch returns a failure and IsOcr is left unchanged.
            if (ocrResult.IsSuccess())
            {
                //ocr json
                await File.WriteAllTextAsync(Path.ChangeExtension(fileInfo.FilePath, Strings.mainwindowviewmodel_json), ocrResult.Data?.Data);
                fileInfo.IsOcr = true;
                return new OcrProcessResult(true, false, null, false);
            }

            // A break result is reported separately from an ordinary failure, through the second
            // flag.
            if (ocrResult.IsBreak())
            {
                return new OcrProcessResult(false, true, ocrResult.Error, false);
            }

            return new OcrProcessResult(false, false, ocrResult.Error, false);
        }
        catch (Exception ex)
        {
            // Errors from opening the file, uploading or writing are all logged and turned into a
            // failure result carrying the message.
            AvaloniaLogExt.Error(ex);
            return new OcrProcessResult(false, false, ex.Message, false);
        }
    }
    private async Task FetchUserConfigAsync()
    {
        var useConfig = await ConfigService.Instance.GetUserConfigAsync();
        // The estimate is computed only when the user config reports a positive PageCount;
        // otherwise EstimatedProcessingTime keeps its previous value.
        if (useConfig.Safe(u => u.PageCount) > 0)
        {
            // Minutes are rounded up to one decimal place. For example, 1000 chars at 20 per page
            // gives 50, then 50/60 ≈ 0.833, times 10 ≈ 8.33, ceiling 9, divided by 10 gives 0.9.
            var minute = (decimal)OcrDocument.CharCount / useConfig.Safe(u=>u.CharactersPerPage) / Convert.ToDecimal(60) *
                         10;
            var roundedValue = (Math.Ceiling(minute) / 10);
            EstimatedProcessingTime = roundedValue;
        }
    }
    
    /// <summary>
    /// 应用设置到 OCR 结果文档
    /// </summary>
    private async Task ApplySettingsToDocumentAsync()
    {
        // Nothing is broadcast until a settings page model exists.
        if (SettingsPageModel is null) return;
        // The current document is wrapped in a result envelope with code 200 and serialized using
        // Config.IdStr.
        var settings = new OcrResult { Code = 200, Data = OcrDocument, Msg = Strings.mainwindowviewmodel_ocr_settings_restored }.ToJson(Config.IdStr);
        await BroadcastSaveAsync(settings, false, false);
    }

    private async Task RunBackgroundTaskAsync(string fileName, string folderPath, BackgroundTaskInfo taskInfo, string outputPath)
    {
        taskInfo.FolderPath = folderPath;
        // Processing runs on the thread pool, and each outcome handler below is marshalled back to
        // the UI thread.
        var result = await Task.Run(() => ProcessBackgroundTaskAsync(fileName, taskInfo, outputPath));
        // On failure only the failure handler runs, and no save is broadcast.
        if (!result.HasSucceeded())
        {
            await Dispatcher.UIThread.InvokeAsync(() => OnBackgroundTaskFailed(taskInfo, result));
            return;
        }

        // Order matters: the success handler runs first, then the broadcast, then the saved
        // handler after the broadcast completes.
        await Dispatcher.UIThread.InvokeAsync(() => OnBackgroundTaskSucceeded(taskInfo));
        await BroadcastSaveAsync(taskInfo);
        await Dispatcher.UIThread.InvokeAsync(() => OnBackgroundTaskSaved(taskInfo));
    }

    private async Task OpenSearchAsync(Window window)
    {
        var activeWindow = WindowHelper.GetActiveWindow();
        // The active window is preferred as the dialog owner, with the passed window as the
        // fallback.
        if (GlobalSearch)
        {
            await ShowGlobalSearchAsync(activeWindow ?? window);
        }
        else
        {
            ShowFindReplacePanel();
        }
    }

    private async Task ReplaceAllAsync()
    {
        // With empty search text or no files, it returns without asking for confirmation.
        if (string.IsNullOrEmpty(SearchText) || FileList.Count == 0) return;

        var confirm = await MessageBox.ShowWarningAsync(
            Strings.mainwindowviewmodel_replace_all_title,
            Strings.mainwindowviewmodel_replace_all_confirm,
            MessageBoxButton.YesNo);
        if (confirm == MessageBoxResult.No) return;

        try
        {
            if (OcrDocument.IsModified && SettingsPageModel != null)
            {
                await SaveDocumentAsync();
            }

            // The selection is captured before the work moves off the UI thread, so the
            // replacement uses the file selected at the start.
            var selectedFile = SelectedFile;
            IsReplaceInProgress = true;
            ReplaceProgress = 0d;
            ReplaceProgressText = Strings.mainwindowviewmodel_replacing;
            var options = IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
            await Task.Run(() => ReplaceInAllFilesAsync(selectedFile, options));
            // The result panel appears only if the replacement finished without throwing.
            ShowSearchReplaceResult = true;
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error(ex);
            await MessageBox.ShowErrorHostAsync(
                Strings.mainwindowviewmodel_error,
                Strings.mainwindowviewmodel_replace_failed + ex.Message,
                MessageBoxButton.OK);
        }
        finally
        {
            // The progress flag is cleared whether the replacement succeeds or fails.
            IsReplaceInProgress = false;
        }
    }

    private async Task RefreshViewAsync()
    {
        try
        {
            // The reset runs on the UI thread; a failure is only logged.
            await Dispatcher.UIThread.InvokeAsync(ResetViewState);
            AvaloniaLogExt.Info(Strings.mainwindowviewmodel_view_refreshed);
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error(Strings.mainwindowviewmodel_view_refresh_failed + ex.Message);
        }
    }

    private async Task SaveAndNextAsync()
    {
        // The flag is set before the save and is not cleared in this method.
        _isSaveAndNext = true;
        await SaveDocumentAsync();
        // When there is no next file, it records a pending finish and stays on the current file.
        if (!CanMoveToNextFile())
        {
            _pendingFinish = true;
            return;
        }

        if (FileList.Count == 0 || SelectedFile == null) return;
        var index = FileList.IndexOf(SelectedFile);
        // On the last file nothing changes. If SelectedFile is not in the list, IndexOf returns
        // -1, so the first file is selected.
        if (index >= FileList.Count - 1) return;
        SelectedFile = FileList[index + 1];
        await LoadSelectedFileAsync(true);
    }
}
