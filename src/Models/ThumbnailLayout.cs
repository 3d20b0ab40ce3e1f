/*
 * Sizes list thumbnails from an image's aspect ratio at a fixed width.
 */
namespace Peltebex.ProofMate.Models;

/// <summary>文件列表中缩略图框的尺寸。</summary>
public static class ThumbnailLayout
{
    public const double ListWidth = 210;

    /// <summary>按图片宽高比算出列表中缩略图的显示高度；尺寸未知时为正方形。</summary>
    public static double CalculateDisplayHeightInList(int imageWidth, int imageHeight)
    {
        if (imageWidth <= 0 || imageHeight <= 0)
            return ListWidth;

        // Keeps the aspect ratio: a 1000×1500 image gives 210 × 1500 / 1000 = 315.
        return ListWidth * imageHeight / imageWidth;
    }
}
