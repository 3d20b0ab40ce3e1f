using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;
using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// PDF 逐页渲染为 PNG（白底）并作为新页追加到项目末尾。
/// </summary>
public sealed class PdfImportService : IPdfImportService
{
    /// <summary>渲染倍率：PDF 的 72 dpi × 3 ≈ 216 dpi，足够 OCR 使用。</summary>
    private const double RenderScaling = 3.0;

    /// <summary>Docnet 的 DocLib 单例不是线程安全的。</summary>
    private static readonly object DocLibGate = new();

    private readonly ImageCompressionService _compression;

    public PdfImportService(ImageCompressionService compression)
    {
        _compression = compression;
    }

    public int GetPageCount(string pdfPath)
    {
        // Counting pages renders nothing, so a scaling of 1.0 is enough.
        lock (DocLibGate)
        {
            using var reader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(1.0));
            return reader.GetPageCount();
        }
    }

    public async Task<int> ImportPdfAsync(
        string pdfPath,
        IOcrRepository repository,
        IProgress<(int current, int total, string description)> progress = null,
        CancellationToken cancellationToken = default)
    {
        var existing = await repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        // New pages go after the highest PageIndex, not after the count, so existing gaps stay
        // untouched.
        var firstPageIndex = existing.Count == 0 ? 0 : existing.Max(i => i.PageIndex) + 1;
        var total = GetPageCount(pdfPath);
        var pdfName = Path.GetFileNameWithoutExtension(pdfPath);
        // One temp file is reused for every page and is deleted in finally, also on cancel or
        // failure.
        var pngPath = AppTempPathHelper.NewSessionFile("pdf-page", ".png");

        try
        {
            for (var page = 0; page < total; page++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Run(() => RenderPageToPng(pdfPath, page, pngPath), cancellationToken).ConfigureAwait(false);
                var (imageData, thumbData, width, height) = await _compression
                    .CompressFromFileAsync(pngPath, cancellationToken).ConfigureAwait(false);

                var fileName = $"{pdfName}_{ImageFileNameHelper.GetPageFileName(page)}";
                // Each page is inserted on its own, so a cancel or failure keeps the pages already
                // inserted.
                await repository.InsertImageAsync(new ProjectImageRecord
                {
                    FileName = fileName,
                    LocalFilePath = pdfPath,
                    PageIndex = firstPageIndex + page,
                    Width = width,
                    Height = height,
                    ImageData = imageData,
                    ThumbData = thumbData,
                    CreatedAt = DateTime.UtcNow.ToString("O"),
                }, cancellationToken).ConfigureAwait(false);

                progress?.Report((page + 1, total, fileName));
            }
        }
        finally
        {
            File.Delete(pngPath);
        }

        return total;
    }

    private static void RenderPageToPng(string pdfPath, int pageIndex, string pngPath)
    {
        byte[] bgra;
        int width;
        int height;
        // Only the Docnet calls are under the lock; the bitmap is built outside it.
        lock (DocLibGate)
        {
            using var reader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(RenderScaling));
            using var page = reader.GetPageReader(pageIndex);
            width = page.GetPageWidth();
            height = page.GetPageHeight();
            // Transparent areas are composited onto white, which gives the white background.
            bgra = page.GetImage(new NaiveTransparencyRemover(255, 255, 255));
        }

        using var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var buffer = bitmap.Lock())
        {
            for (var y = 0; y < height; y++)
            {
                // Copied row by row because Docnet's buffer is packed at width×4 bytes, while a
                // bitmap row may be wider (RowBytes).
                System.Runtime.InteropServices.Marshal.Copy(bgra, y * width * 4, buffer.Address + y * buffer.RowBytes, width * 4);
            }
        }

        bitmap.Save(pngPath);
    }
}
