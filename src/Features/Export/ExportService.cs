/*
 * Builds the ordered list of pages to export, each paired with the file base name its output will
 * use. With a .prf project open, pages come from the project's file list and stored OCR documents.
 * Otherwise images in the folder are read through the caller's OCR loader. Pages without an OCR
 * document are left out.
 */
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Storage;
using Peltebex.ProofMate.Storage.Services;

namespace Peltebex.ProofMate.Features.Export;

/// <summary>
/// 收集当前项目中已识别的页面，按页序导出
/// </summary>
public sealed class ExportService
{
    /// <summary>
    /// The caller's loader is used only when no .prf project is open, so it is never called for
    /// project pages.
    /// </summary>
    public async Task<IReadOnlyList<ExportDocumentEntry>> CollectDocumentsAsync(
        ProjectStorageFacade storage,
        IFileSystemService fileSystem,
        string folderPath,
        Func<string, Task<OcrDocument>> getOcrDataAsync)
    {
        var entries = new List<ExportDocumentEntry>();
        // A project branch returns here and never falls through to the folder scan, even if its
        // list is empty.
        if (storage.IsPrfProjectOpen)
        {
            foreach (var file in await storage.LoadFileListAsync().ConfigureAwait(false))
            {
                // Files not yet recognized are skipped, so the export follows project order for
                // recognized pages only.
                if (!file.IsOcr) continue;
                var document = await storage.LoadOcrDocumentAsync(file.ImageId).ConfigureAwait(false);
                // The output name drops the extension, e.g. "p01.jpg" becomes "p01".
                if (document != null)
                    entries.Add(new ExportDocumentEntry(fileSystem.GetFileNameWithoutExtension(file.FileName), document));
            }

            return entries;
        }

        // 未打开 .prf 项目时按文件夹中的图片顺序读取
        foreach (var path in fileSystem.GetFiles(folderPath, "*").Where(ProjectImageHelper.IsImagePath).Order(StringComparer.OrdinalIgnoreCase))
        {
            // Paths were sorted case-insensitively over the full path, e.g. "A.png" before
            // "b.png". A null result skips the image rather than failing the export.
            var document = await getOcrDataAsync(path).ConfigureAwait(false);
            if (document != null)
                entries.Add(new ExportDocumentEntry(fileSystem.GetFileNameWithoutExtension(path), document));
        }

        return entries;
    }
}
