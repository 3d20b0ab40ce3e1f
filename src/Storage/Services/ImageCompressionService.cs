using Avalonia;
using Avalonia.Media.Imaging;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// 读入图片文件：原文件字节原样入库，另生成列表宽度的 PNG 缩略图。
/// 文件无法解码时抛出异常，导入流程据此跳过该文件。
/// </summary>
public sealed class ImageCompressionService
{
    public Task<(byte[] ImageData, byte[] ThumbData, int Width, int Height)> CompressFromFileAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // The token only prevents the start; a decode already running is not cancelled.
        return Task.Run(() =>
        {
            var imageData = File.ReadAllBytes(filePath);
            using var bitmap = new Bitmap(new MemoryStream(imageData));
            var width = bitmap.PixelSize.Width;
            var height = bitmap.PixelSize.Height;

            // Never upscales; the height keeps the aspect ratio and is at least 1. With a list
            // width of 250, 1000×3000 gives 250×750.
            var thumbWidth = (int)Math.Min(width, ThumbnailLayout.ListWidth);
            var thumbHeight = Math.Max(1, (int)Math.Round((double)height * thumbWidth / width));
            using var thumb = bitmap.CreateScaledBitmap(new PixelSize(thumbWidth, thumbHeight));
            using var thumbStream = new MemoryStream();
            thumb.Save(thumbStream);

            return (imageData, thumbStream.ToArray(), width, height);
        }, cancellationToken);
    }
}
