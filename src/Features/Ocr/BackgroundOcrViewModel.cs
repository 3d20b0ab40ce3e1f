/*
 * Imports images, a whole folder or a PDF into a project folder and runs OCR over its images as
 * background tasks, reporting progress, cost prompts and outcome through toasts. Each command
 * opens a picker and queues a task lambda. That lambda first tries to continue on the project that
 * is already open. Otherwise it resets host state, sets Host.Files.CurrentFolderPath on the UI
 * thread and opens the project through picOcr, which reads that path. ProcessImageFolderAsync then
 * scans pending images, checks points, recognizes them one by one and saves. Every shell
 * interaction goes through Host, so AttachHost must run first; pauses and cancellations travel as
 * OperationCanceledException and end in ReportTaskStateAsync.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Bindings;
using CommunityToolkit.Mvvm.Input;
using EditHistoryStrings;
using K4os.Hash.xxHash;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Features.BackgroundTasks;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Features.Ocr
{
    /// <summary>
    /// 独立 OCR ViewModel，承载影像、文件夹与 PDF 的导入和 OCR 功能。
    /// 通过 <see cref="IBackgroundOcrHost"/> 与壳层 ViewModel 通信。
    /// </summary>
    public partial class BackgroundOcrViewModel : ViewModelBase
    {
        /// <summary>
        /// Injected once by the constructor: ocrEngine performs recognition, projectStorage is the
        /// per-project store used whenever IsPrfProjectOpen is true, and userPoints supplies the
        /// balance for the cost check before OCR and PDF import.
        /// </summary>
        private readonly IOcrEngine ocrEngine;
        private readonly IConfigService configService;
        private readonly ILogService logService;
        private readonly IBackgroundTaskManager backgroundTasks;
        private readonly IToastService toastService;
        private readonly UserPointsService userPoints;
        private readonly ProjectStorageFacade projectStorage;

        /// <summary>
        /// Null until AttachHost is called; read only through the Host property.
        /// </summary>
        private IBackgroundOcrHost? host;

        /// <summary>
        /// Every command and task reaches the shell's file list, config, project opening and
        /// auto-open through here, so AttachHost must run before any command executes or any queued
        /// task starts, or this throws InvalidOperationException.
        /// </summary>
        private IBackgroundOcrHost Host => host ?? throw new InvalidOperationException("Background OCR host not attached.");

        public BackgroundOcrViewModel(
            IOcrEngine ocrEngine,
            IConfigService configService,
            ILogService logService,
            IBackgroundTaskManager backgroundTasks,
            IToastService toastService,
            UserPointsService userPoints,
            ProjectStorageFacade projectStorage)
        {
            this.ocrEngine = ocrEngine;
            this.configService = configService;
            this.logService = logService;
            this.backgroundTasks = backgroundTasks;
            this.toastService = toastService;
            this.userPoints = userPoints;
            this.projectStorage = projectStorage;
        }

        /// <summary>
        /// A later call replaces the host; queued task lambdas read Host when they run, so they use
        /// whichever host is attached at that moment.
        /// </summary>
        public void AttachHost(IBackgroundOcrHost host)
        {
            this.host = host;
        }

        private static Window? GetWindow(Window? window)
        {
            // A null command parameter falls back to the main window of a classic desktop
            // lifetime; under any other lifetime the result stays null and the calling command
            // returns without showing a picker.
            return window ?? (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        }

        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task OpenNewFolder(Window? window)
        {
            window = GetWindow(window);
            if (window is null)
            {
                return;
            }

            IStorageProvider provider = window.StorageProvider;

            FolderPickerOpenOptions options = new FolderPickerOpenOptions
            {
                Title = "请选择包含影像的文件夹",
                AllowMultiple = false
            };

            IReadOnlyList<IStorageFolder> files = await provider.OpenFolderPickerAsync(options);
            // Cancelling the picker yields an empty list and nothing is queued; with a selection
            // only the first folder is used.
            if (files.Count > 0)
            {
                RunOpenFolderTask(files[0].Path.LocalPath);
            }
        }

        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task OpenNewImage(Window? window)
        {
            window = GetWindow(window);
            if (window is null)
            {
                return;
            }

            IStorageProvider provider = window.StorageProvider;

            FilePickerOpenOptions options = new FilePickerOpenOptions
            {
                Title = "请选择要执行 OCR 提取的影像文件（支持多选）",
                AllowMultiple = true,
                FileTypeFilter = new[] {
                    new FilePickerFileType("图片文件")
                    {
                        // Patterns filter by extension only; whether an imported file is later
                        // recognized is decided by ProjectImageHelper.IsProcessableImage during
                        // the scan.
                        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.tif", "*.tiff", "*.webp" },
                        AppleUniformTypeIdentifiers = new[] { "public.image" },
                        MimeTypes = new[] { "image/*" }
                    }
                }
            };

            IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(options);
            if (files.Count > 0)
            {
                // The whole selection becomes one task whose target folder is derived from the
                // first file's directory.
                RunOpenImagesTask(files);
            }
        }

        [RelayCommand]
        private async Task OpenNewPdf(Window? window)
        {
            window = GetWindow(window);
            if (window is null)
            {
                return;
            }

            IStorageProvider provider = window.StorageProvider;

            FilePickerOpenOptions options = new FilePickerOpenOptions
            {
                Title = "请选择要执行 OCR 提取的 PDF 文件",
                AllowMultiple = false,
                FileTypeFilter = new[] {
                    new FilePickerFileType("PDF 文件")
                    {
                        Patterns = new[] { "*.pdf" },
                        AppleUniformTypeIdentifiers = new[] { "com.adobe.pdf" },
                        MimeTypes = new[] { "application/pdf" }
                    }
                }
            };

            IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(options);
            if (files.Count > 0)
            {
                // Only one PDF per command; its pages are extracted into a sibling folder by
                // RunOpenPdfTask.
                RunOpenPdfTask(files[0]);
            }
        }

        /// <summary>
        /// 使用 OcrEngine 对单张影像进行 OCR 识别，并保存结果。
        /// </summary>
        private async Task<OcrStepResult> RecognizeImageAsync(FileDataInfo file)
        {
            // Source and sink follow the same test: with a positive ImageId and an open project,
            // bytes come from and the encrypted payload goes to the project store; otherwise the
            // image is read from FilePath and the payload is written to the same path with
            // ProjectConstants.OcrFileExtension. Missing stored bytes throw FileNotFoundException,
            // which the catch below turns into a failure.
            try
            {
                // 统一使用流式读取
                Stream stream = file.ImageId > 0 && projectStorage.IsPrfProjectOpen
                    ? new MemoryStream(await projectStorage.GetImageBytesAsync(file.ImageId)
                        ?? throw new FileNotFoundException(ErrorMessageConstants.ImageBytesNotFound))
                    : File.OpenRead(file.FilePath);

                await using (stream)
                {
                    // The stream is disposed by the enclosing await using whichever branch
                    // returns.
                    var ocrResult = await ocrEngine.RecognizeFileAsync(stream, file.FileName, Host.Config.Token);

                    if (ocrResult.IsSuccess)
                    {
                        if (file.ImageId > 0 && projectStorage.IsPrfProjectOpen)
                        {
                            await projectStorage.SaveOcrApiResultAsync(file.ImageId, ocrResult.EncryptedPayload);
                        }
                        else
                        {
                            await File.WriteAllTextAsync(
                                Path.ChangeExtension(file.FilePath, ProjectConstants.OcrFileExtension),
                                ocrResult.EncryptedPayload);
                        }

                        // Setting the flag lets IsOcredAsync return early for this file on the
                        // next scan without reading the stored result.
                        file.IsOcr = true;

                        return new OcrStepResult(true, false, null, false);
                    }

                    // A break result is the only outcome that makes ProcessImageFolderAsync stop
                    // the whole batch; a plain failure is counted and the loop continues.
                    if (ocrResult.IsBreak)
                    {
                        return new OcrStepResult(false, true, ocrResult.Error, false);
                    }

                    return new OcrStepResult(false, false, ocrResult.Error, false);
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreadable file, becomes an ordinary failure rather
                // than a break, so one bad image does not halt the batch.
                AvaloniaLogExt.Error(ex);
                return new OcrStepResult(false, false, ex.Message, false);
            }
        }

        private void RunOpenFolderTask(string path)
        {
            string folderName = Path.GetFileName(Path.GetDirectoryName(path)!);
            // The work itself comes from CreateOpenFolderTask so the same lambda can also back a
            // paused task created by TryCreatePausedRemainingOcrTaskIfAnyAsync.
            backgroundTasks.AddTask("导入文件夹: " + folderName,
                CreateOpenFolderTask(path, folderName), BackgroundTaskType.ImageOcr);

            // The toast appears as soon as the task is queued, before its body runs.
            toastService.ShowInfo($"正在导入 {folderName} ，请稍候...", TimeSpan.FromSeconds(3), true, true);
        }

        private Func<BackgroundTaskInfo, Task> CreateOpenFolderTask(string folderPath, string folderName)
        {
            // Steps run in a fixed order: resume check, reset of host state, CurrentFolderPath set
            // on the UI thread, project opened by picOcr, which reads that path, so the assignment
            // must come first, then folder OCR.
            return async (info) =>
            {
                using var timer = StageTimer.Start(string.Concat(TimerConstants.OpenFolder, folderName));

                info.InitProgress(1, "正在打开项目...");

                // When the task resumes on the project already open, OCR continues there and the
                // reset and reopen are skipped.
                if (await TryResumeOpenedProjectAsync(info, folderPath))
                {
                    timer.Mark("继续已打开项目");
                    return;
                }

                await Host.ResetAllStatesAsync();
                timer.Mark(TimerConstants.OpenFolderReset);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    toastService.ShowSuccess($"已打开 {folderName} ，开始处理", TimeSpan.FromSeconds(3), true, true);
                    Host.Files.CurrentFolderPath = folderPath;
                    Host.Shell.CheckReviewMode();
                });
                timer.Mark(TimerConstants.OpenFolderReviewCheck);

                await picOcr(timer, CreateImportProgress(info));
                timer.Mark(TimerConstants.OpenFolderLoadMetadata);

                await RunFolderOcrAsync(folderName, info);
            };
        }

        /// <summary>
        /// Queues a paused task for the current folder when it still has images without OCR
        /// results; nothing is queued when no folder is set, a task for the same folder already
        /// exists, or no image is pending.
        /// </summary>
        public async Task TryCreatePausedRemainingOcrTaskIfAnyAsync()
        {
            string folderPath = Host.Files.CurrentFolderPath;
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return;
            }

            // Paths are compared after normalization, so a task registered for "C:\Proj\" matches
            // a current folder of "c:\proj".
            if (backgroundTasks.TaskList.Any(t => IsFileNameInSameDirectory(t.FolderPath, folderPath)))
            {
                return;
            }

            List<FileDataInfo> remainingFiles = await ScanImageFilesForOcrAsync();
            if (remainingFiles.Count == 0)
            {
                return;
            }

            string folderName = Path.GetFileName(folderPath) ?? folderPath;
            string taskName = $"待 OCR: {folderName} ({remainingFiles.Count} 张)";

            // The paused task reuses CreateOpenFolderTask; if it later runs with ResumeRequested
            // set, TryResumeOpenedProjectAsync can continue on the open project instead of
            // reopening it.
            backgroundTasks.AddPausedTask(
                taskName,
                CreateOpenFolderTask(folderPath, folderName),
                BackgroundTaskType.ImageOcr,
                folderPath,
                remainingFiles.Count);
        }

        /// <summary>
        /// 启动多选影像 OCR 后台任务。
        /// 不含项目文件的文件夹中的影像会被复制到按文件名哈希命名的子文件夹中；已有项目的文件夹保持原路径。
        /// </summary>
        private void RunOpenImagesTask(IReadOnlyList<IStorageFile> storageFiles)
        {
            // The destination is the first file's directory when it already holds the project
            // file; otherwise it becomes a hash-named subfolder of that directory and the files
            // are copied in.
            string folderPath = Path.GetDirectoryName(storageFiles[0].Path.LocalPath)!;
            string folderName = Path.GetFileName(folderPath);
            bool requiresMove = false;

            if (!File.Exists(Path.Combine(folderPath, ProjectConstants.ProjectFileName)))
            {
                folderName = ResolveImportTaskFolderName(storageFiles);
                folderPath = Path.Combine(folderPath, folderName);
                requiresMove = true;
            }

            backgroundTasks.AddTask("导入文件夹: " + folderName, async (info) =>
            {
                using var timer = StageTimer.Start($"{TimerConstants.ImportImages}{folderName} ({storageFiles.Count} 张)");

                info.InitProgress(1, "正在打开项目...");

                // The resume check uses the final destination, so selecting the same batch of
                // loose photos again resolves to the same hash folder and can continue there.
                if (await TryResumeOpenedProjectAsync(info, folderPath))
                {
                    timer.Mark("继续已打开项目");
                    return;
                }

                // The folder must exist before the copy below writes into it.
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                await Host.ResetAllStatesAsync();
                timer.Mark(TimerConstants.OpenFolderResetAllStates);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    toastService.ShowSuccess($"已打开 {folderName} ，开始处理", TimeSpan.FromSeconds(3), true, true);
                    Host.Files.CurrentFolderPath = folderPath;
                    Host.Shell.CheckReviewMode();
                });
                timer.Mark(TimerConstants.OpenFolderReviewCheck);

                // 复制文件（需要移动时）
                if (requiresMove)
                {
                    // File.Create overwrites a same-named file, so importing a batch again
                    // replaces earlier copies in its hash folder rather than adding duplicates.
                    foreach (IStorageFile file in storageFiles)
                    {
                        string destPath = Path.Combine(folderPath, file.Name);

                        await using Stream srcStream = await file.OpenReadAsync();
                        await using FileStream destStream = File.Create(destPath);
                        await srcStream.CopyToAsync(destStream);
                    }
                }
                timer.Mark($"{TimerConstants.OpenImagesCopyFiles}{storageFiles.Count} 张");

                // The project is opened only after copying, so the images just copied are part of
                // what it loads and what the import progress reports.
                await picOcr(timer, CreateImportProgress(info));
                timer.Mark(TimerConstants.OpenFolderLoadMetadata);

                // OCR 处理
                await RunFolderOcrAsync(folderName, info);
            }, BackgroundTaskType.ImageOcr);

            toastService.ShowInfo($"正在导入 {folderName} ，请稍候...", TimeSpan.FromSeconds(3), true, true);
        }

        // 将整批文件名按降序拼接后计算哈希，作为任务文件夹名，
        // 保证同一批照片总映射到同一个文件夹。
        private string ResolveImportTaskFolderName(IReadOnlyList<IStorageFile> files)
        {
            // Sorting makes the name independent of selection order: picking b.jpg then a.jpg or
            // the reverse both join to "b.jpg\na.jpg". The 64-bit xxHash of its UTF-8 bytes is
            // formatted as 16 lowercase hex digits after the prefix; changing the sort, separator
            // or encoding would send an earlier batch to a different folder.
            string name = string.Join("\n", files.Select(file => file.Name).OrderDescending());
            ulong hash = XXH64.DigestOf(Encoding.UTF8.GetBytes(name));

            return "导入_" + hash.ToString("x16");
        }

        private void RunOpenPdfTask(IStorageFile file)
        {
            // The project folder sits beside the PDF and is named after it with a "_PDF" suffix
            // passed through SanitizeFileName, so "report.pdf" maps to "report_PDF" when
            // sanitizing leaves it unchanged.
            string name = Path.GetFileNameWithoutExtension(file.Path.LocalPath);
            string parentFolderPath = Path.GetDirectoryName(file.Path.LocalPath)!;

            string folderName = (name + "_PDF").SanitizeFileName(255, 4);
            string folderPath = Path.Combine(parentFolderPath, folderName);

            backgroundTasks.AddTask("导入 PDF: " + folderName, async (info) =>
            {
                using var timer = StageTimer.Start(string.Concat(TimerConstants.ImportPdf, folderName));

                info.InitProgress(1, "正在打开项目...");

                // The page count is read only when resuming; it lets TryResumeOpenedProjectAsync
                // refuse to continue when the open project holds fewer files than the PDF has
                // pages, such as 8 files for 10 pages, in which case the import runs again.
                if (info.ResumeRequested)
                {
                    int pageCount = projectStorage.GetPdfPageCount(file.Path.LocalPath);
                    if (await TryResumeOpenedProjectAsync(info, folderPath, pageCount))
                    {
                        timer.Mark("继续已打开项目");
                        return;
                    }
                }

                await Host.ResetAllStatesAsync();
                timer.Mark(TimerConstants.OpenFolderReset);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    toastService.ShowSuccess($"已打开 {folderName} ，开始处理", TimeSpan.FromSeconds(3), true, true);
                    Host.Files.CurrentFolderPath = folderPath;
                    Host.Shell.CheckReviewMode();
                });
                timer.Mark(TimerConstants.OpenFolderReviewCheck);

                // Created after CurrentFolderPath points at it and before picOcr opens a project
                // there.
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                timer.Mark("创建 PDF 项目文件夹");

                // This first open happens before any page exists; RunPdfOcrTaskAsync opens the
                // project again after importing so the page images reach the file list.
                await picOcr(timer, CreateImportProgress(info));
                timer.Mark(TimerConstants.OpenFolderLoadMetadata);

                await RunPdfOcrTaskAsync(file.Path.LocalPath, folderPath, folderName, info);
            }, BackgroundTaskType.PdfOcr);

            toastService.ShowInfo($"正在导入 {folderName} ，请稍候...", TimeSpan.FromSeconds(3), true, true);
        }

        /// <summary>
        /// PDF OCR 的完整流程：导入页图，打开项目，逐页 OCR。
        /// </summary>
        private async Task RunPdfOcrTaskAsync(string pdfPath, string folderPath, string folderName, BackgroundTaskInfo info)
        {
            using var timer = StageTimer.Start(string.Concat(TimerConstants.ImportPdfOcr, folderName));

            // The task info carries the project folder from here on, through import and OCR.
            info.FolderPath = folderPath;
            OcrStepResult importResult = await ImportPdfAsync(pdfPath, info);
            timer.Mark("导入 PDF 页图");

            if (!importResult.IsSuccess)
            {
                // A break that is not a pause is a user cancellation: pending changes are flushed
                // and the host tries to auto-open a file before the warning toast.
                if (importResult.IsBreak && !info.IsPaused)
                {
                    await CheckAndOpenAutoOpenFile();
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (importResult.IsBreak)
                    {
                        toastService.ShowWarning(info.IsPaused ? "任务已暂停" : "PDF《" + folderName + "》导入已取消",
                            TimeSpan.Zero, true, true);
                        return;
                    }

                    toastService.ShowError("PDF 导入失败：" + importResult.Message, null, true, true);
                });
                return;
            }

            // Reopens the project with no progress reporter now that the pages are stored, so
            // ScanImageFilesForOcrAsync sees them in Host.Files.FileList.
            await Host.OpenStorageProjectAsync(folderPath, null);
            timer.Mark(TimerConstants.OpenFolderLoadMetadata);

            try
            {
                await ProcessImageFolderAsync(info);
                timer.Mark(TimerConstants.OcrRecognition);

                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await Host.AutoOpenFileAfterOcrAsync();
                    toastService.ShowSuccess("PDF OCR 完成：" + folderName, null, true, true);
                });
                timer.Mark("自动打开文件");
            }
            catch (OperationCanceledException ex)
            {
                // Only cancellation and pause are handled here; other exceptions from the OCR
                // stage leave this method.
                await ReportTaskStateAsync(info, ex.Message);
            }
        }

        /// <summary>
        /// Returns how many files the balance covers, or a negative shortfall. The rate comes from
        /// user config, defaulting to 1.5 when config or rate is absent, and the cost is ceil(files
        /// × rate): 10 files at 1.5 cost 15.
        /// </summary>
        private async Task<int> GetImportPointCostCoreAsync(int files)
        {
            decimal pointRate = (await configService.GetUserConfigAsync())?.PointRate ?? 1.5m;
            int pageAmount = (int)Math.Ceiling(files * pointRate);

            var apiResult = await userPoints.GetAvailableAsync(configService.Config.Token);
            if (apiResult?.Data is null)
            {
                // Without balance data the whole cost is reported as the shortfall, −15 in the
                // example above.
                return -pageAmount;
            }

            // Half of Points plus AdPoints, divided by the rate: a sum of 40 gives 20 / 1.5 ≈
            // 13.33 files.
            decimal count = (decimal)((apiResult.Data.Points + apiResult.Data.AdPoints) / 2) / pointRate;

            decimal remaining = count - pageAmount;
            // 13.33 − 15 = −1.67, so Math.Ceiling returns −1; a sum of 60 gives 20 − 15 = 5, so
            // Math.Floor(20) = 20 is returned. A shortfall under one, such as 14.5 against 15,
            // rounds up to 0.
            return remaining >= 0 ? (int)Math.Floor(count) : (int)Math.Ceiling(remaining);
        }

        /// <summary>
        /// 检查积分后把 PDF 页图导入当前项目。
        /// </summary>
        private async Task<OcrStepResult> ImportPdfAsync(string pdfPath, BackgroundTaskInfo info)
        {
            using var timer = StageTimer.Start(TimerConstants.ImportPdf + Path.GetFileName(pdfPath));

            int pageCount;
            try
            {
                // An unreadable PDF yields a failure without break, which RunPdfOcrTaskAsync shows
                // as an import error with the exception message.
                pageCount = projectStorage.GetPdfPageCount(pdfPath);
                timer.Mark(TimerConstants.OcrStorageCheckPdfProject);
            }
            catch (Exception ex)
            {
                return new OcrStepResult(false, false, ex.Message, false);
            }

            int points = await GetImportPointCostCoreAsync(pageCount);
            timer.Mark("计算积分");

            if (points < 0)
            {
                // On the UI thread the user may decline, or buy points through Host.RunBuyAsync;
                // the balance is then recomputed for the same page count and a second confirmation
                // decides whether to continue.
                TaskMsg taskMsg = await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    Controls.MessageBox.MessageBoxResult result = await MessageBox.ShowInfoHostAsync(
                        ProofMateTasks.InsufficientPointsTitle,
                        string.Format(ProofMateTasks.InsufficientPointsMessage, Math.Abs(points)),
                        Controls.MessageBox.MessageBoxButton.OKCancel);

                    if (result != Controls.MessageBox.MessageBoxResult.OK)
                    {
                        return new TaskMsg(false, true, null);
                    }

                    await Host.RunBuyAsync();

                    int pageAmount = await GetImportPointCostCoreAsync(pageCount);
                    // Zero is rejected as well, because a shortfall under one file rounds up to 0.
                    if (pageAmount <= 0)
                    {
                        return new TaskMsg(false, true, null);
                    }

                    Controls.MessageBox.MessageBoxResult pointResult = await MessageBox.ShowQuestionHostAsync(
                        "导入确认", "积分已更新，是否继续导入？", Controls.MessageBox.MessageBoxButton.OKCancel);

                    return new TaskMsg(pointResult == Controls.MessageBox.MessageBoxResult.OK, false, null);
                });

                if (taskMsg is not null && !taskMsg.IsContinue && taskMsg.ShowMsg)
                {
                    return new OcrStepResult(false, false, TaskMsg.ContinueErrorMsg + Math.Abs(points), true);
                }
            }

            // The bar is reset to count pages; the reporter forwards the current page and text and
            // ignores the tuple's middle value.
            info.InitProgress(pageCount, "开始导入 PDF...");

            try
            {
                await projectStorage.ImportPdfAsync(pdfPath, new Progress<(int, int, string)>(
                    progress => info.UpdateProgress(progress.Item1, progress.Item3)), info.CancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation becomes a break result, which RunPdfOcrTaskAsync reports as paused
                // or cancelled depending on info.IsPaused.
                return new OcrStepResult(false, true, MessageConstants.ImportCanceled, false);
            }

            timer.Mark($"{TimerConstants.ImportPdfExtractPages}{pageCount}页");

            return new OcrStepResult(true, false, null, false);
        }

        /// <summary>
        /// 扫描当前项目中待 OCR 的影像，检查积分后逐张识别。
        /// </summary>
        private async Task ProcessImageFolderAsync(BackgroundTaskInfo info)
        {
            using var timer = StageTimer.Start(string.Concat(TimerConstants.StartOcr, info.FolderPath));

            // Pending images are recomputed from the file list on every run, so a resumed task
            // skips images finished before the pause.
            List<FileDataInfo> imageFilesForOcr = await ScanImageFilesForOcrAsync();
            int pageCount = imageFilesForOcr.Count;
            timer.Mark(TimerConstants.ContinueScanOcrQueue);

            // With nothing pending the task completes at once, but the project is still saved.
            if (pageCount == 0)
            {
                info.InitProgress(1, "已完成");
                info.UpdateCompletedStatus(MessageConstants.ContinueNoPendingCards);

                await SaveProjectAsync();
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The count shown is processable images minus pending ones: 12 processable with 9
                // pending shows 3.
                int added = Host.Files.FileList.Count(file =>
                    ProjectImageHelper.IsProcessableImage(file, projectStorage.IsPrfProjectOpen)) - pageCount;
                if (added > 0)
                {
                    toastService.ShowInfo($"已新增 {added} 张影像", TimeSpan.FromSeconds(3), true, true);
                }
            });

            // Only pending images are charged, so images already recognized cost nothing when a
            // task resumes.
            int points = await GetImportPointCostCoreAsync(pageCount);
            timer.Mark("计算积分");

            if (points < 0)
            {
                TaskMsg taskMsg = await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    Controls.MessageBox.MessageBoxResult result = await MessageBox.ShowInfoHostAsync(
                        ProofMateTasks.InsufficientPointsTitle,
                        string.Format(ProofMateTasks.InsufficientPointsMessage, Math.Abs(points)),
                        Controls.MessageBox.MessageBoxButton.OKCancel);

                    if (result != Controls.MessageBox.MessageBoxResult.OK)
                    {
                        return new TaskMsg(false, true, null);
                    }

                    await Host.RunBuyAsync();

                    int pageAmount = await GetImportPointCostCoreAsync(pageCount);
                    if (pageAmount < 0)
                    {
                        return new TaskMsg(false, true, null);
                    }

                    Controls.MessageBox.MessageBoxResult pointResult = await MessageBox.ShowQuestionHostAsync(
                        "导入确认", "积分已更新，是否继续导入？", Controls.MessageBox.MessageBoxButton.OKCancel);

                    return new TaskMsg(pointResult == Controls.MessageBox.MessageBoxResult.OK, false, null);
                });

                // Throwing OperationCanceledException routes the outcome through the callers'
                // cancellation handling and ReportTaskStateAsync, with the original shortfall
                // appended to the message.
                if (taskMsg is not null && !taskMsg.IsContinue && taskMsg.ShowMsg)
                {
                    throw new OperationCanceledException(TaskMsg.ContinueErrorMsg + Math.Abs(points));
                }

                if (!taskMsg.IsContinue)
                {
                    throw new OperationCanceledException(MessageConstants.ImportCanceled);
                }
            }

            // The bar total is the pending count, so the index i below runs from 1 to pageCount.
            info.InitProgress(pageCount, "开始OCR识别...");

            int failedCount = 0;
            for (int i = 1; i <= pageCount; i++)
            {
                // Cancellation is checked once per image, before it starts, so an image being
                // recognized finishes first; saving before throwing keeps the results and IsOcr
                // flags of images already done.
                if (info.CancellationTokenSource.IsCancellationRequested)
                {
                    await SaveProjectAsync();
                    throw new OperationCanceledException(MessageConstants.TaskCancelled);
                }

                FileDataInfo file = imageFilesForOcr[i - 1];
                info.UpdateProgress(i, "OCR识别: " + file.FileName);

                OcrStepResult ocrResult = await RecognizeImageAsync(file);
                // A break from the engine stops the batch with its message; failed images keep no
                // result and are picked up again by the next scan.
                if (ocrResult.IsBreak)
                {
                    throw new OperationCanceledException(ocrResult.Message);
                }

                if (!ocrResult.IsSuccess)
                {
                    failedCount++;
                }
            }
            timer.Mark($"{TimerConstants.ContinueOcrAllPrefix}{pageCount}张");

            // 持久化保存
            await SaveProjectAsync();
            timer.Mark(TimerConstants.ContinueRebuildWorkflows);

            // The progress value ends at pageCount either way; the text adds the failure count, so
            // 2 failures show "OCR识别完成，失败 2 张".
            info.UpdateProgress(pageCount, failedCount <= 0
                ? "OCR识别完成"
                : $"OCR识别完成，失败 {failedCount} 张");
        }

        private async Task RunFolderOcrAsync(string folderName, BackgroundTaskInfo info)
        {
            using var timer = StageTimer.Start(string.Concat("文件夹 OCR: ", folderName));

            try
            {
                // Read after picOcr has opened the project, so the task info holds the folder
                // actually in use.
                info.FolderPath = Host.Files.CurrentFolderPath;
                await ProcessImageFolderAsync(info);
                timer.Mark(TimerConstants.OcrRecognition);

                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await Host.AutoOpenFileAfterOcrAsync();
                    toastService.ShowSuccess("OCR 完成：" + folderName, null, true, true);
                });
                timer.Mark("自动打开文件");
            }
            catch (OperationCanceledException ex)
            {
                await ReportTaskStateAsync(info, ex.Message);
            }
            catch (Exception ex)
            {
                // Other errors are logged and shown on the UI thread; no save or auto-open happens
                // on this path.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    AvaloniaLogExt.Error(ex);
                    toastService.ShowError("读取失败：" + ex.Message, null, true, true);
                });
            }
        }

        // 任务被取消时：暂停只提示暂停；否则先保存项目状态再提示原因。
        private async Task ReportTaskStateAsync(BackgroundTaskInfo info, string message)
        {
            // A pause shows only a toast and leaves the project open, so the paused task can
            // continue on it.
            if (info.IsPaused)
            {
                await Dispatcher.UIThread.InvokeAsync(ShowPausedToast);
                return;
            }

            // For a real stop, pending writes are flushed and a file is auto-opened before the
            // warning.
            await CheckAndOpenAutoOpenFile();
            await ShowTaskStoppedToastAsync(message);
        }

        /// <summary>
        /// Both paths are expanded with Path.GetFullPath and stripped of trailing separators, then
        /// compared ignoring case; a blank argument returns false before GetFullPath sees it.
        /// Relative paths resolve against the process working directory.
        /// </summary>
        private static bool IsFileNameInSameDirectory(string name1, string name2)
        {
            if (string.IsNullOrWhiteSpace(name1) || string.IsNullOrWhiteSpace(name2))
            {
                return false;
            }

            static string Normalize(string s) => Path.GetFullPath(s).TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

            return string.Equals(Normalize(name1), Normalize(name2), StringComparison.OrdinalIgnoreCase);
        }

        // 继续任务时，如果该文件夹的项目已经打开且影像齐全，直接在已打开项目上继续 OCR。
        private async Task<bool> TryResumeOpenedProjectAsync(BackgroundTaskInfo info, string folderPath, int? expectedCount = null)
        {
            // Continuing in place requires all of: a resume request, the host's current folder
            // matching folderPath, an open project with at least one file, and, when given, at
            // least expectedCount files.
            if (!info.ResumeRequested)
            {
                return false;
            }

            if (!IsFileNameInSameDirectory(Host.Files.CurrentFolderPath, folderPath))
            {
                return false;
            }

            if (!projectStorage.IsPrfProjectOpen || Host.Files.FileList.Count == 0)
            {
                return false;
            }

            if (expectedCount.HasValue && Host.Files.FileList.Count < expectedCount.Value)
            {
                return false;
            }

            try
            {
                await ProcessImageFolderAsync(info);
            }
            catch (OperationCanceledException ex)
            {
                await ReportTaskStateAsync(info, ex.Message);
            }

            // True is returned even after a cancellation was reported, so the caller stops instead
            // of resetting and reopening the project.
            return true;
        }

        // 保存当前项目的待写入数据，然后尝试自动打开文件；未打开时清理文档状态。
        private async Task CheckAndOpenAutoOpenFile()
        {
            // Passing null clears the stored last-opened image, and the flush makes pending writes
            // durable before auto-open inspects the project.
            if (projectStorage.IsPrfProjectOpen)
            {
                await projectStorage.SaveLastOpenedImageBizIdAsync(null);
                await projectStorage.FlushPendingChangesAsync();
            }

            // AutoOpenFileAfterOcrAsync runs on the UI thread; when it reports that nothing
            // opened, the open document state is cleared.
            if (!await Dispatcher.UIThread.InvokeAsync(Host.AutoOpenFileAfterOcrAsync))
            {
                await Host.ClearOpenDocumentStateAsync();
            }
        }

        private async Task ShowTaskStoppedToastAsync(string message)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Only messages containing the subscription sentinel are shown as they are; every
                // other reason, including declined points and import cancellation, is replaced by
                // the generic cancelled text.
                if (!string.IsNullOrEmpty(message)
                    && message.Contains(MessageConstants.AccountSubscriptionRequiredSentinel, StringComparison.Ordinal))
                {
                    toastService.ShowWarning(message, TimeSpan.Zero, true, true);
                    return;
                }

                toastService.ShowWarning(MessageConstants.TaskCancelled, TimeSpan.Zero, true, true);
            });
        }

        // 判断是否已OCR：已标记的直接跳过；项目已打开时读取数据库中的 OCR 文档，
        // 否则读取影像旁的 OCR 文件。
        private async Task<bool> IsOcredAsync(FileDataInfo file)
        {
            try
            {
                if (file.IsOcr)
                {
                    return true;
                }

                // For project images a stored OCR document counts only if it has at least one
                // word; an empty document leaves the image pending.
                if (file.ImageId > 0 && projectStorage.IsPrfProjectOpen)
                {
                    var document = await projectStorage.LoadOcrDocumentAsync(file.ImageId);
                    return document is not null && document.Words.Any();
                }

                // Outside a project the sidecar file must exist first; its data is then loaded
                // through the host and must contain words.
                string ocrFilePath = Path.ChangeExtension(file.FilePath, ProjectConstants.OcrFileExtension);
                if (!File.Exists(ocrFilePath))
                {
                    return false;
                }

                var ocrData = await Host.GetOcrDataAsync(file.FilePath);

                return ocrData is not null && ocrData.Words.Any();
            }
            catch (Exception ex)
            {
                // A read error is logged and treated as not recognized, so the image is queued and
                // recognized again.
                AvaloniaLogExt.Error($"{ErrorMessageConstants.OcrDataReadError}{ex.Message}");

                return false;
            }
        }

        // 遍历当前文件列表，收集所有尚未 OCR 的可处理影像；已 OCR 的影像只做标记。
        private async Task<List<FileDataInfo>> ScanImageFilesForOcrAsync()
        {
            var fileList = new List<FileDataInfo>();

            foreach (var file in Host.Files.FileList)
            {
                // Uses the same filter as the toast count in ProcessImageFolderAsync, which
                // depends on whether a project is open.
                if (!ProjectImageHelper.IsProcessableImage(file, projectStorage.IsPrfProjectOpen))
                {
                    continue;
                }

                bool isOcred = await IsOcredAsync(file);
                if (!isOcred)
                {
                    fileList.Add(file);
                }
                else
                {
                    // Flagging found results lets later scans return early in IsOcredAsync.
                    file.IsOcr = true;
                }
            }

            return fileList;
        }

        private static IProgress<ImageImportProgress> CreateImportProgress(BackgroundTaskInfo info)
        {
            // The flag is captured by the callback: the first report sets the bar's range to the
            // reported total, at least 1 so a zero total still gives a valid range, and every
            // report then updates the position and text.
            bool initialized = false;
            return new Progress<ImageImportProgress>(progress =>
            {
                if (!initialized)
                {
                    info.InitProgress(Math.Max(progress.Total, 1), "正在导入影像...");
                    initialized = true;
                }

                info.UpdateProgress(progress.Current, $"导入影像 {progress.Current}/{progress.Total}: {progress.FileName}");
            });
        }

        /// <summary>
        /// 打开当前文件夹对应的项目，初始化日志与最近文件夹，并关闭文件面板。
        /// </summary>
        private async Task picOcr(StageTimer? timer = null, IProgress<ImageImportProgress>? importProgress = null)
        {
            // The user context is set before any project is closed or opened.
            projectStorage.SetUserContext(Host.Config.IdStr, Host.Config.UserName);

            // Any open project is closed first, so opening the same folder again starts from a
            // fresh open.
            if (projectStorage.IsPrfProjectOpen)
            {
                await projectStorage.CloseProjectAsync();
                timer?.Mark(TimerConstants.OcrStorageCloseCurrentProject);
            }

            // Opens the project at Host.Files.CurrentFolderPath, so callers must set that path
            // beforehand; importProgress, when given, receives the image import steps.
            await Host.OpenStorageProjectAsync(Host.Files.CurrentFolderPath, importProgress);
            timer?.Mark(TimerConstants.OcrStorageOpenProject);

            // The log and the recent-folder list use the same folder, after the project is open.
            logService.Initialize(Host.Files.CurrentFolderPath, Host.Shell.IsReviewMode);
            logService.LogTime(Host.Files.CurrentFolderPath, null);
            timer?.Mark(TimerConstants.OcrStorageInitializeLog);

            // 添加最近文件夹
            configService.AddRecentFolder(Host.Files.CurrentFolderPath);
            timer?.Mark(TimerConstants.OcrStorageAddRecentFolder);

            // Panel changes are marshalled to the UI thread.
            await Dispatcher.UIThread.InvokeAsync(RequestOpenDocumentUi);

            timer?.Mark(TimerConstants.OcrStorageSyncCurrentProject);
        }

        // 项目已打开时同步工作流；否则把文件列表以 JSON 保存到当前文件夹。
        private async Task SaveProjectAsync()
        {
            // With an open project, saving means syncing workflows through the host; no JSON file
            // is written.
            if (projectStorage.IsPrfProjectOpen)
            {
                await Host.SyncWorkflowsAsync();
                return;
            }

            // Without a project the whole file list, including IsOcr flags, is serialized as JSON
            // into the current folder under the name returned by TextTable.GetEntry301.
            await File.WriteAllTextAsync(
                Path.Combine(Host.Files.CurrentFolderPath, TextTable.GetEntry301()),
                JsonSerializer.Serialize(Host.Files.FileList));
        }

        private void ShowPausedToast()
        {
            toastService.ShowInfo("任务已暂停，可稍后继续", TimeSpan.FromSeconds(3), true, true);
        }

        // 关闭文件面板并刷新面板状态。
        private void RequestOpenDocumentUi()
        {
            // Called on the UI thread at the end of picOcr; the panel is closed before its status
            // is refreshed.
            Host.Files.IsPaneOpen = false;
            Host.Files.SetPanelStatus();
        }
    }
}
