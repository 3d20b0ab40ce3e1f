/*
 * Turns PDF and Word selections into OCR background tasks and writes PDF results out as Word
 * documents, alongside folder opening, an extension check and theme cycling for the main window.
 * OpenPdfAtOCR keeps the picked PDFs, asks for confirmation and hands each one to PdfOcrRun, which
 * builds an _OCR.docx path beside the PDF and queues RunPdfOcrAsync as a background task.
 * RunPdfOcrAsync calls the OCR service, parses its JSON with AIProcessHandleService, builds a docx
 * in memory from the metadata and result lines, then saves it either to the given path or to a
 * temporary file that is opened in the editor. OpenDocAtOCR instead combines all selected Word
 * files into one task keyed by CalculateFilesHash. OpenPath sets the current folder, reloads
 * FileList and drops OCR cache keys that the service no longer reports as ready.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

using CommunityToolkit.Mvvm.Input;

using Material.Icons;

using Peltebex.ProofMate.Models;

using Tibetan.Utils.OCR;
using Http;
using Avalonia.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Peltebex.ProofMate.Extensions;
using Peltebex.ProofMate.Controls;
using TabelHelper;
using TabelHelper.Word;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Localization;
using Peltebex.ProofMate.Utils;
using Microsoft.VisualBasic;
using Peltebex.ProofMate.Config;
using Peltebex.ProofMate.Messaging;
using System.Diagnostics.CodeAnalysis;
using DocumentFormat.OpenXml.Packaging;
using Peltebex.ProofMate.Messaging.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia.Platform.Storage.FileIO;
using System.Text;
using K4os.Hash.xxHash;
using System.Net.Http.Json;
using System.Text.Json;


namespace Peltebex.ProofMate.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    #region OCR 和壓縮檔

    /// <summary>
    /// 計算檔案列表的 XXH64 雜湊值
    /// </summary>
    /// <param name="files">檔案列表</param>
    /// <returns>雜湊值字串</returns>
    private string CalculateFilesHash(IReadOnlyList<IStorageFile> files)
    {
        // 將檔案路徑排序後串接成字串
        var pathsConcat = string.Join("|", files.Select(f => f.Path.LocalPath).OrderDescending());

        // 計算 XXH64 雜湊值
        var pathBytes = Encoding.UTF8.GetBytes(pathsConcat);
        // DigestOf returns a 64-bit value for the UTF-8 bytes of the joined paths, and the same
        // set of paths picked in a different order gives the same key because of the sort. For
        // example, a.docx and b.docx in one folder always join as "…b.docx|…a.docx".
        var hashBytes = XXH64.DigestOf(pathBytes);
        // Formats the 64-bit value as uppercase hexadecimal with at least two digits.
        var hash = hashBytes.ToString("X2");

        // OpenDocAtOCR uses the returned string both in the background task name and as the key
        // passed to RunWordOcrByCaptionAsync.
        return "//OCR" + hash; // 透過 OCR 產生的檔案都會有此開頭
    }

    #region PDF OCR 處理 ===========================================================
    /// <summary>
    /// 執行 PDF OCR 轉文字
    /// </summary>
    /// <param name="pdfPath">PDF 路徑</param>
    /// <param name="fileName">結果檔名</param>
    /// <param name="saveResultPath">結果儲存路徑</param>
    /// <param name="task">背景工作</param>
    /// <returns></returns>
    private async Task RunPdfOcrAsync(string pdfPath, string fileName, string? saveResultPath, BackgroundTaskInfo task)
    {
        // The lookup is by PDF path. If the task is gone or the PDF no longer exists when the job
        // runs, the else branch at the end completes the task, when found, and skips OCR.
        var existingTask = BackgroundTaskManager.Instance.FindTask(pdfPath); // 重新確認該任務存在才進行
        if (existingTask != null && File.Exists(pdfPath))
        {
            // Parallel is set on TibetAPI immediately before the call, so the current
            // PdfOcrParallel value applies to this run.
            TibetAPI.Parallel = PdfOcrParallel; // 使用的執行緒數量
            var pdfResult = await TibetAPI.PdfTextOcr(pdfPath); // 執行 PDF OCR
            // A failed OCR call and a JSON result that cannot be converted both end with the same
            // status message and write no document.
            if (!pdfResult.IsSuccess)
            {
                StatusText = (string)I18NExtension.Translate("Info.PdfOcrMsg4");
                return;
            }
            // The OCR message is turned into a string and parsed into an object whose meta and
            // results are read below. A null result counts as failure.
            var rsp = Singleton<AIProcessHandleService>.Instance.ConvertJsonResult(pdfResult.Message.ToString());
            if (rsp == null)
            {
                StatusText = (string)I18NExtension.Translate("Info.PdfOcrMsg4");
                return;
            }

            using MemoryStream wordStream = new();
            // The using block disposes the package before wordStream is read, so ToArray below
            // sees the complete document.
            using (WordprocessingDocument wordDocument = WordprocessingDocument.Create(wordStream, WordprocessingDocumentType.Document))
            {
                MainDocumentPart mainPart = wordDocument.AddMainDocumentPart();
                mainPart.Document = new Document();
                Body body = mainPart.Document.AppendChild(new Body());
                // Metadata lines are written only when meta is present. They are followed by an
                // empty paragraph that separates them from the results.
                if (rsp.meta != null)
                {
                    AppendParagraph(body, $"Title：{rsp.meta.title}");
                    AppendParagraph(body, $"Language：{rsp.meta.language}");
                    AppendParagraph(body, $"Volume：{rsp.meta.volume}");
                    AppendParagraph(body, ""); // 簡單空行
                }
                
                // Each result item becomes one paragraph through its ToString. A null results list
                // leaves only the metadata, or an empty body.
                var res = rsp.results;
                if (res != null)
                {
                    foreach (var item in res) AppendParagraph(body, item.ToString());
                }
            }

            // PdfOcrRun always passes a path here. A null path takes the temporary-file branch
            // instead.
            if (saveResultPath is not null)
            {
                // 儲存到指定路徑
                await File.WriteAllBytesAsync(saveResultPath, wordStream.ToArray());

                // 更新檔案列表
                _ = RefreshFileListAsync();

                // The toast shows the background task's name rather than the output path, which
                // goes to StatusText.
                Singleton<WindowToastManager>.Instance.Show(
                       new Toast((string)I18NExtension.Translate("Info.PdfOcrMsg3") + existingTask.Name),
                       new ToastOptions()
                       {
                           Type = ToastType.Successfully,
                           ToastMargin = new Thickness(16),
                           ToastHorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                           ShowCloseButton = false
                       }
                   );

                StatusText = (string)I18NExtension.Translate("Info.PdfOcrMsg1") + saveResultPath;
            }
            else
            {
                // 來自原始的編輯指令沒設定
                // 儲存在暫存位置
                var fileName2 = GetPdfOcrPath(TempDir) + ".docx";
                // The temporary docx is placed under TempDir through GetPdfOcrPath, then opened in
                // the text editor before SaveCurrent is called.
                await File.WriteAllBytesAsync(fileName2, wordStream.ToArray());

                Singleton<WindowToastManager>.Instance.Show(
                       new Toast((string)I18NExtension.Translate("Info.PdfOcrMsg3") + existingTask.Name),
                       new ToastOptions()
                       {
                           Type = ToastType.Successfully,
                           ToastMargin = new Thickness(16),
                           ToastHorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                           ShowCloseButton = false
                       }
                   );

                StatusText = (string)I18NExtension.Translate("Info.PdfOcrMsg1") + fileName2;
                OpenFileInTextEditor(fileName2);
               
                SaveCurrent(); // 保留

            }
        }
        else
        {
            // 工作查不到、檔案不存在都不執行
            if (existingTask != null)
                BackgroundTaskManager.Instance.CompleteTask(existingTask.Id);
        }
    }

    /// <summary>
    /// OCR 轉換指令 - PDF 
    /// </summary>
    /// <param name="file"></param>
    private void PdfOcrRun(IStorageFile file)
    {
        // 產生檔名，使用原檔名加上 _OCR.docx
        var baseFileName = Path.GetFileNameWithoutExtension(file.Path.LocalPath); // PDF 原始名稱
        // The directory is taken with the null-forgiving operator below, so the output always sits
        // next to the source PDF. For example, D:\docs\report.pdf leads to
        // D:\docs\report_OCR.docx.
        var directory = Path.GetDirectoryName(file.Path.LocalPath);
        var newFileName = baseFileName + "_OCR.docx";
        // Only the file name is sanitized, before it is combined with the directory, so the
        // directory part is never altered.
        newFileName = StringExtensions.SanitizeFileName(newFileName);
        var newFilePath = Path.Combine(directory!, newFileName);

        // 背景執行
        Singleton<BackgroundTaskManager>.Instance.AddTask(FileOCRing + newFileName, async task =>
        {
            // Passing the full output path makes RunPdfOcrAsync save beside the PDF instead of to
            // the temporary location.
            await RunPdfOcrAsync(file.Path.LocalPath, newFileName, newFilePath, task);
        }, BackgroundTaskType.PdfOcr);

        // This info toast appears as soon as the task is queued, before any OCR has run, and stays
        // for three seconds.
        Singleton<WindowToastManager>.Instance.ShowInfo(
               (string)I18NExtension.Translate("Info.PdfOcrMsg5") + newFileName +(string)I18NExtension.Translate("Info.PdfOcrMsg6"),
               TimeSpan.FromSeconds(3)
           );
    }

    /// <summary>
    /// Each call adds exactly one paragraph holding one run with the whole string, so an empty
    /// string gives a blank line.
    /// </summary>
    private void AppendParagraph(Body body, string text)
    {
        var para = new Paragraph();
        var run = new Run();
        run.AppendChild(new Text(text));
        para.AppendChild(run);
        body.AppendChild(para);
    }


    #endregion

    #endregion

    #region 開啟檔案列表 ===========================================================
    /// <summary>
    /// 選擇檔案，可以直接把檔案轉為可校稿，比方選擇 word 轉校稿檔
    /// </summary>
    /// <param name="window"></param>
    [RelayCommand]
    private async Task OpenDocAtOCR(Window window)
    {
        // 選擇檔案夾
        var storageProvider = window.StorageProvider;
        // The dialog allows multiple selection and limits the choices to .doc and .docx patterns.
        var options = new FilePickerOpenOptions
        {
            Title = (string)I18NExtension.Translate("Info.PickWordTibetFiles"),
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Word") { Patterns = ["*.doc", "*.docx"] },
            ]
        };
        var files = await storageProvider.OpenFilePickerAsync(options);
        if (files.Count > 0)
        {
            // 讀取檔案內容
            List<IStorageFile> needOCRFiles = [];
            foreach (var file in files)
            {
                // Only files whose lower-cased extension matches FileTypeCheck.Doc or
                // FileTypeCheck.Docx are kept for OCR.
                var extName = Path.GetExtension(file.Path.LocalPath).ToLower();
                if (extName is FileTypeCheck.Doc ||
                        extName is FileTypeCheck.Docx
                    ) needOCRFiles.Add(file);
            }

            // 提示
            if (needOCRFiles.Count > 0)
            {
                // Nothing is queued unless the user answers Yes.
                var msgChoose = await MessageBoxManager
                    .GetMessageBoxStandard((string)I18NExtension.Translate("Title.Tips"),
                    (string)I18NExtension.Translate("Info.WordOcrNeedsMessage"),
                    ButtonEnum.YesNo)
                    .ShowWindowDialogAsync(window);
                if (msgChoose == ButtonResult.Yes)
                {
                    // 進行 word 讀取，使用單一檔名
                    var filesHash = CalculateFilesHash(needOCRFiles);
                    var imagePath = needOCRFiles[0].Path.LocalPath;
                    var task = BackgroundTaskManager.Instance.AddTask(FileOCRing + filesHash, async task =>
                    {
                        await RunWordOcrByCaptionAsync(imagePath, filesHash);
                    }, BackgroundTaskType.OcrByWordTable);
                }
            }
        }
    }


    /// <summary>
    /// 選擇 PDF 檔案並進行 OCR
    /// </summary>
    /// <param name="window"></param>
    [RelayCommand]
    private async Task OpenPdfAtOCR(Window window)
    {
        // 選擇檔案夾
        var storageProvider = window.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = (string)I18NExtension.Translate("Info.PickPdfTibetFiles"),
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("PDF") { Patterns = ["*.pdf"] },
            ]
        };
        var files = await storageProvider.OpenFilePickerAsync(options);
        if (files.Count > 0)
        {
            // 讀取檔案內容
            List<IStorageFile> needOCRFiles = [];
            foreach (var file in files)
            {
                var extName = Path.GetExtension(file.Path.LocalPath).ToLower();
                // Only entries matching FileTypeCheck.PDF after lower-casing are kept.
                if (extName is FileTypeCheck.PDF) needOCRFiles.Add(file);
            }

            // 提示
            if (needOCRFiles.Count > 0)
            {
                var msgChoose = await MessageBoxManager
                    .GetMessageBoxStandard((string)I18NExtension.Translate("Title.Tips"),
                    (string)I18NExtension.Translate("Info.PdfOcrNeedsMessage"),
                    ButtonEnum.YesNo)
                    .ShowWindowDialogAsync(window);
                if (msgChoose == ButtonResult.Yes)
                {
                    // Each confirmed PDF gets its own background task and its own output file.
                    foreach (var file in needOCRFiles)
                    {
                        PdfOcrRun(file);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 開啟檔目錄並讀取/寫入設定
    /// </summary>
    /// <param name="window"></param>
    [RelayCommand]
    private async Task OpenPath(Window window)
    {
        // 選擇檔案夾
        var storageProvider = window.StorageProvider;
        var options = new FolderPickerOpenOptions
        {
            Title = (string)I18NExtension.Translate("Info.PickTibetFilesFolder"),
            AllowMultiple = false,

        };
        var files = await storageProvider.OpenFolderPickerAsync(options);
        if (files.Count > 0)
        {
            // Only the first returned folder is used, which matches the single-select option
            // above.
            CurrentFolderPath = files[0].Path.LocalPath;

            // 讀取檔案內容
            await RefreshFileListAsync();

            if (FileList is not null)
                foreach (var file in FileList)
                {
                    if (file.LastOCRAt == null) continue;
                    // The keys are copied to a list first so entries can be removed from LastOCRAt
                    // inside the loop.
                    var ocrKeys = file.LastOCRAt.Keys.ToList();
                    foreach (var key in ocrKeys)
                    {
                        // A key whose stored OCR cache is not ready is removed, so the file stops
                        // listing that OCR result.
                        if (!Singleton<AIProcessHandleService>.Instance.IsReadyStoredOCRCache(key))
                        {
                            file.LastOCRAt.Remove(key); // 移除不存在的快取
                        }
                    }
                }
        }
    }

    /// <summary>
    /// 檢查檔案副檔名是否在支援清單中
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    private bool IsSupportedExtension(string filePath)
    {
        // The comparison ignores case through ToLowerInvariant, and Path.GetExtension includes the
        // leading dot, so the list entries must be written in that form.
        var extName = Path.GetExtension(filePath).ToLowerInvariant();
        string[] extensions =
        [
            "EXT_PLACEHOLDER_1",
            "EXT_PLACEHOLDER_2",
            "EXT_PLACEHOLDER_3",
            "EXT_PLACEHOLDER_4",
            "EXT_PLACEHOLDER_5",
            "EXT_PLACEHOLDER_6",
            "EXT_PLACEHOLDER_7",
        ];
        return extensions.Contains(extName);
    }
    #endregion

    #region 右上角選單 ===========================================================
    /// <summary>
    /// 切換主題模式：自動 → 淺色 → 深色 → 自動
    /// </summary>
    [RelayCommand]
    private void ToggleTheme()
    {
        // Any value other than Auto or Light, Dark included, maps back to Auto, which closes the
        // cycle.
        Config.ThemeMode = Config.ThemeMode switch
        {
            ThemeModeEnum.Auto => ThemeModeEnum.Light,
            ThemeModeEnum.Light => ThemeModeEnum.Dark,
            _ => ThemeModeEnum.Auto
        };
    }
    #endregion
}
