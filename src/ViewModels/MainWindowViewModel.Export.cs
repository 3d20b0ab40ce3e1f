/*
 * Holds the export and PDF-conversion steps of the main window view model. RunAfterSaveCheckAsync
 * runs an action behind a save prompt when the OCR document is modified, and records the outcome
 * in _saveBeforeAction and _saveFailed. ExportFolderAsync collects matching files under the
 * current folder and asks for a target path. It writes a temporary file in a fresh temp directory,
 * then hands everything to BuildExportPackage on a worker thread while a progress dialog is shown.
 * ConvertPdfToImagesAsync renders each PDF page to an image file, skips pages already on disk, and
 * reports progress and cancellation through a BackgroundTaskInfo.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DialogHostAvalonia;
using DocumentFormat.OpenXml.Packaging;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using Material.Icons;
using Material.Icons.Avalonia;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Views;
using Peltebex.ProofMate.NewCode;
using static Peltebex.ProofMate.MauiResx.Resx;

namespace Peltebex.ProofMate.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// 文档有修改时先询问是否保存，再执行操作
    /// </summary>
    private async Task RunAfterSaveCheckAsync(Func<Task> action)
    {
        // An unmodified document skips the prompt and runs the action directly.
        if (OcrDocument.IsModified)
        {
            var result = await MessageBox.ShowQuestionHostAsync(a.nf.kcp(), a.nf.kcq(), MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                _saveBeforeAction = true;
                await SaveOcrDocumentAsync();
                // The action runs only if the save really succeeded; otherwise _saveFailed is set
                // and the action is not run.
                if (IsOcrDocumentSaved())
                {
                    await action();
                }
                else
                {
                    _saveFailed = true;
                }
            }
            else
            {
                // Answering No runs the action without saving first.
                await action();
            }
        }
        else
        {
            await action();
        }
    }

    /// <summary>
    /// 导出当前文件夹
    /// </summary>
    private async Task ExportFolderAsync(Window window)
    {
        // Stops early when no folder is open or the folder no longer exists on disk.
        if (string.IsNullOrEmpty(CurrentFolderPath) || !Directory.Exists(CurrentFolderPath))
        {
            await MessageBox.ShowErrorHostAsync(a.nf.guj(), a.nf.kcr(), MessageBoxButton.OK);
            return;
        }

        try
        {
            // Searches subfolders too; an empty result aborts before any file picker is shown.
            var files = Directory.GetFiles(CurrentFolderPath, a.nf.kcs(), SearchOption.AllDirectories);
            if (files.Length == 0)
            {
                await MessageBox.ShowErrorHostAsync(a.nf.guj(), a.nf.kct(), MessageBoxButton.OK);
                return;
            }

            var storageProvider = window.StorageProvider;
            // Trailing separators are trimmed so GetFileName returns the folder name, e.g.
            // "C:\Docs\" gives "Docs".
            var suggestedFileName = Path.GetFileName(CurrentFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) + a.nf.kcu();
            var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = a.nf.kcv(),
                SuggestedFileName = suggestedFileName,
                DefaultExtension = a.nf.kcw(),
                FileTypeChoices = [new FilePickerFileType(a.nf.kcx()) { Patterns = [a.nf.kcy()] }]
            });
            // A null result means the picker was cancelled, so nothing is exported.
            if (file == null)
            {
                return;
            }

            var progressDialog = new ProgressBarDialogView(false);
            progressDialog.Show(window);
            var outputPath = file.Path.LocalPath;
            // Any existing file at the chosen path is removed before the package is built.
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }

            // A randomly named temp directory keeps separate exports apart; the finally block
            // deletes it with all its contents.
            var tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDir);
            var tempFile = Path.Combine(tempDir, a.nf.gir());
            await File.WriteAllTextAsync(tempFile, a.nf.gix());
            try
            {
                // The build runs off the UI thread, and the dialog is passed in so the build can
                // report progress to it.
                await Task.Run(() => BuildExportPackage(files, tempDir, tempFile, outputPath, progressDialog));
                progressDialog.Complete();
                await MessageBox.ShowSuccessAsync(a.nf.kcz(), a.nf.kda(), MessageBoxButton.OK);
                OpenInExplorer(outputPath);
            }
            finally
            {
                // Complete is called here as well so the dialog is finished even when the build
                // throws; on success it runs a second time.
                progressDialog.Complete();
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures in listing, picking, deleting or building are logged and then shown
            // together with the exception message.
            ex.Error();
            await MessageBox.ShowErrorHostAsync(a.nf.guj(), a.nf.kdb() + ex.Message, MessageBoxButton.OK);
        }
    }

    /// <summary>
    /// 将PDF逐页转换为图片
    /// </summary>
    private async Task<PdfToImageResult> ConvertPdfToImagesAsync(string pdfPath, string outputDir, BackgroundTaskInfo taskInfo)
    {
        // The reader is created with 1080 by 1920 page dimensions and is disposed when the method
        // returns.
        using var docReader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(1080, 1920));
        var pageCount = docReader.GetPageCount();
        var allowedPages = await CheckPageLimitAsync(pageCount);
        // A negative count means the limit is exceeded, and its absolute value goes into the
        // message, e.g. -5 shows 5. Conversion stops only if the answer is not to continue and the
        // message is to be shown; otherwise every page is converted.
        if (allowedPages < 0)
        {
            var taskMsg = await Dispatcher.UIThread.InvokeAsync(() => ShowPageLimitMessageAsync(pageCount, allowedPages));
            if (taskMsg != null && !taskMsg.IsContinue && taskMsg.ShowMsg)
            {
                return new PdfToImageResult(false, false, $"{a.nf.kdc()}{Math.Abs(allowedPages)}{a.nf.kcj()}", true);
            }
        }

        // Valid images already in the folder are collected so a rerun into the same directory
        // resumes instead of rendering those pages again.
        var existingImages = Directory.GetFiles(outputDir, a.nf.iyi()).Where(IsValidImageFile).ToHashSet();
        taskInfo.InitProgress(pageCount, a.nf.kdd());
        for (var page = 1; page <= pageCount; page++)
        {
            // Cancellation is checked only at the start of each page, so a page already being
            // rendered is finished first.
            if (taskInfo.CancellationTokenSource.IsCancellationRequested)
            {
                return new PdfToImageResult(false, true, a.nf.kde(), false);
            }

            // The path is built the same way on every run, so it matches the entries gathered in
            // existingImages.
            var imagePath = Path.Combine(outputDir, $"{a.nf.kdf()}{page.ToString(a.nf.kdg())}{a.nf.gkm()}");
            if (existingImages.Contains(imagePath))
            {
                taskInfo.UpdateProgress(page, $"{a.nf.kdh()}{page}{a.nf.kdi()}");
                continue;
            }

            // The reader's page indices start at zero, hence page - 1.
            using (var pageReader = docReader.GetPageReader(page - 1))
            {
                var rawBytes = pageReader.GetImage();
                var width = pageReader.GetPageWidth();
                var height = pageReader.GetPageHeight();
                // Each row of rawBytes is passed to ConvertPixelRow in parallel before the buffer
                // is copied into the bitmap.
                Parallel.For(0, height, row => ConvertPixelRow(rawBytes, width, row));
                using var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(300d, 300d), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
                using (var frameBuffer = bitmap.Lock())
                {
                    // The whole buffer is copied in one block, which relies on its length matching
                    // width times height in the Bgra8888 layout.
                    Marshal.Copy(rawBytes, 0, frameBuffer.Address, rawBytes.Length);
                }

                // FileMode.Create overwrites any file already at this path.
                await using (var stream = new FileStream(imagePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                {
                    bitmap.Save(stream);
                }

                taskInfo.UpdateProgress(page, $"{a.nf.kdj()}{page}{a.nf.kdi()}");
            }
        }

        // A successful result carries no message.
        return new PdfToImageResult(true, false, null, false);
    }
}
