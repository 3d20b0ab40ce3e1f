/*
 * Runs the main window's package commands: the settings dialog, opening a zip review or edit
 * package, and background tasks. Opening a package sets CurrentFolderPath to a folder beside the
 * zip, named after it, then extracts the zip there unless that folder already exists. LoadFileList
 * then fills FileList from that folder, and the review command goes on to read OCR data for each
 * entry. If extraction or loading throws, the new folder is deleted so the next open extracts
 * again. RunBackgroundTask points a task at CurrentFolderPath before handing it to BgTaskHelper,
 * then reports the outcome as a toast.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Views;

namespace Peltebex.ProofMate.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// 打开设置弹窗
    /// </summary>
    [RelayCommand]
    private async Task Settings()
    {
        // The bool result of the dialog is ignored.
        await Singleton<DialogService>.Instance.ShowDialogAsync<SettingsDialogView, bool>(null, true);
    }

    /// <summary>
    /// 选择压缩包
    /// </summary>
    [RelayCommand]
    private async Task OpenReviewPackage(Avalonia.Controls.Window window)
    {
        try
        {
            // The picker comes from the window passed as the command parameter, so the command
            // must be invoked with its owning window.
            var storage = window.StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = "选择审核包文件",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("审核包文件")
                    {
                        Patterns = ["*.zip"]
                    }
                ]
            };

            var results = await storage.OpenFilePickerAsync(options);

            // Cancelling the picker gives an empty list, and the method returns before
            // CurrentFolderPath is touched.
            if (results.Count == 0)
            {
                return;
            }

            var firstSelected = results[0];
            var file = firstSelected.Path.LocalPath;
            // Example: picking D:\pkg\batch1.zip sets CurrentFolderPath to D:\pkg\batch1.
            var selectedName = Path.GetFileNameWithoutExtension(file);
            // 设置当前文件夹路径
            CurrentFolderPath = Path.Combine(Path.GetDirectoryName(file) ?? string.Empty, selectedName);
            // An existing folder is taken as an already extracted package, so extraction and OCR
            // loading are skipped and only the file list is reloaded from disk.
            if (Directory.Exists(CurrentFolderPath))
            {
                LoadFileList();
                var message = IsReviewMode ? "已开始审核模式." : "已开始编辑模式.";
                Singleton<WindowToastManager>.Instance.ShowSuccess(message);
                return;
            }

            // The folder is created before extraction so the inner catch has a folder to remove on
            // failure.
            Directory.CreateDirectory(CurrentFolderPath);

            var progress = new ProgressBarDialogView();
            progress.Show(window);
            progress.UpdateProgress(0, 100, "正在加载压缩包...");
            try
            {
                // Extraction runs on the thread pool to keep the UI responsive, and the true flag
                // overwrites files of the same name.
                await Task.Run(() =>
                    System.IO.Compression.ZipFile.ExtractToDirectory(file, CurrentFolderPath, true));
                // UI线程分配进度
                Dispatcher.UIThread.Post(() => { progress.UpdateProgress(100, 100, "完成"); });

                // PDFs are searched in every subfolder, and when none are found the user sees an
                // error and the method returns.
                if (Directory.GetFiles(CurrentFolderPath, "*.pdf", SearchOption.AllDirectories).Length == 0)
                {
                    progress.Complete();
                    await MessageBox.ShowErrorHostAsync("错误", "文件夹内或压缩包内没有包含待审核PDF文件.");
                    return;
                }

                // FileList must be filled here because the OCR loop below iterates it.
                LoadFileList();
                Dispatcher.UIThread.Post(() => { progress.UpdateProgress(50, 100, "加载OCR数据..."); });
                //加载ocr数据
                for (var i1 = 0; i1 < FileList.Count; i1++)
                {
                    var index = i1;
                    // Progress runs from 5 to 100 across the files. With 4 files, index 0 gives 5
                    // + (int)(95/4) = 5 + 23 = 28, and index 3 gives 5 + 95 = 100.
                    await Dispatcher.UIThread.InvokeAsync(() => progress.UpdateProgress(5 + (int)((index + 1) * 95f / FileList.Count),
                        100, $"正在加载审核计划 {index + 1}/{FileList.Count}"));
                    // Each PDF's OCR data is read from a file with the same path and a .pad
                    // extension, together with Config.IdStr.
                    await OcrResult.ReadFromFile(Path.ChangeExtension(FileList[i1].FilePath, ".pad"), Config.IdStr);
                }

                progress.Complete();
                var message = IsReviewMode ? "已开始审核模式." : "已开始编辑模式.";
                Singleton<WindowToastManager>.Instance.ShowSuccess(message);
            }
            catch (Exception ex)
            {
                ex.Error();
                progress.Complete();
                await MessageBox.ShowErrorHostAsync("错误", $"读取压缩包报错, 原因是\r\n{ex.Message}");
                // Removing the partly extracted folder stops a later open from reusing it as a
                // finished package.
                if (Directory.Exists(CurrentFolderPath))
                {
                    Directory.Delete(CurrentFolderPath, true);
                }
            }
        }
        catch (Exception e)
        {
            // This outer catch covers picker and folder-creation failures, and it does no folder
            // cleanup.
            e.Error();
            await MessageBox.ShowErrorHostAsync("错误", $"读取压缩包报错, 原因是\r\n{e.Message}");
        }
    }

    /// <summary>
    /// 选择压缩包并加载文件列表
    /// </summary>
    [RelayCommand]
    private async Task OpenEditPackage(Avalonia.Controls.Window window)
    {
        try
        {
            var storage = window.StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = "选择审核包文件",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("审核包文件")
                    {
                        Patterns = ["*.zip"]
                    }
                ]
            };

            var results = await storage.OpenFilePickerAsync(options);

            if (results.Count == 0)
            {
                return;
            }

            var firstSelected = results[0];
            var file = firstSelected.Path.LocalPath;
            var selectedName = Path.GetFileNameWithoutExtension(file);
            // 设置当前文件夹路径
            CurrentFolderPath = Path.Combine(Path.GetDirectoryName(file) ?? string.Empty, selectedName);
            if (Directory.Exists(CurrentFolderPath))
            {
                LoadFileList();
                var message = IsReviewMode ? "已开始审核模式." : "已开始编辑模式.";
                Singleton<WindowToastManager>.Instance.ShowSuccess(message);
                return;
            }

            Directory.CreateDirectory(CurrentFolderPath);

            var progress = new ProgressBarDialogView();
            progress.Show(window);
            progress.UpdateProgress(0, 100, "正在加载压缩包...");
            try
            {
                await Task.Run(() =>
                    System.IO.Compression.ZipFile.ExtractToDirectory(file, CurrentFolderPath, true));
                Dispatcher.UIThread.Post(() => { progress.UpdateProgress(100, 100, "完成"); });

                if (Directory.GetFiles(CurrentFolderPath, "*.pdf", SearchOption.AllDirectories).Length == 0)
                {
                    progress.Complete();
                    await MessageBox.ShowErrorHostAsync("错误", "文件夹内或压缩包内没有包含待审核PDF文件.");
                    return;
                }

                // Unlike OpenReviewPackage, no .pad OCR data is read, so progress completes as
                // soon as the list is loaded.
                LoadFileList();
                progress.Complete();
                var message = IsReviewMode ? "已开始审核模式." : "已开始编辑模式.";
                Singleton<WindowToastManager>.Instance.ShowSuccess(message);
            }
            catch (Exception ex)
            {
                progress.Complete();
                await MessageBox.ShowErrorHostAsync("错误", $"读取压缩包报错, 原因是\r\n{ex.Message}");
                ex.Error();
                if (Directory.Exists(CurrentFolderPath))
                {
                    Directory.Delete(CurrentFolderPath, true);
                }
            }
        }
        catch (Exception e)
        {
            e.Error();
            await MessageBox.ShowErrorHostAsync("错误", $"读取压缩包报错, 原因是\r\n{e.Message}");
        }
    }

    [RelayCommand]
    private async Task Pdf2Image()
    {
        // ExtractPdfToImage goes straight to BgTaskHelper, with no FolderPath assignment or
        // success toast as RunBackgroundTask adds.
        await BgTaskHelper(ExtractPdfToImage);
    }

    private async Task RunBackgroundTask(string successMessage, BackgroundTaskInfo taskInfo)
    {
        try
        {
            // The folder is captured when the call is made, so the task works on whichever package
            // is open at that moment.
            taskInfo.FolderPath = CurrentFolderPath;
            await BgTaskHelper(taskInfo);
            // InvokeAsync puts the toast on the UI thread whatever thread the awaited task resumes
            // on.
            await Dispatcher.UIThread.InvokeAsync(() =>
                Singleton<WindowToastManager>.Instance.ShowSuccess(successMessage));
        }
        catch (Exception ex)
        {
            // Failures become an error toast showing only the message and are not rethrown, so
            // callers see the task complete normally.
            await Dispatcher.UIThread.InvokeAsync(() =>
                Singleton<WindowToastManager>.Instance.ShowError(ex.Message));
        }
    }
}
