/*
 * Thin wrapper used by the file list to load, invalidate and clear thumbnails for the current
 * project. Every call goes straight to the project storage facade.
 */
using Avalonia.Media.Imaging;
using Peltebex.ProofMate.Storage.Services;

namespace Peltebex.ProofMate.Features.Files;

/// <summary>文件列表的缩略图：从当前 .prf 按需读取，缓存由存储层负责。</summary>
public sealed class FilePaneThumbnailService
{
    private readonly ProjectStorageFacade _storage;

    public FilePaneThumbnailService(ProjectStorageFacade storage)
    {
        _storage = storage;
    }

    /// <summary>
    /// Loading and caching are both handled by the storage facade. The token is passed through
    /// unchanged.
    /// </summary>
    public Task<Bitmap?> GetAsync(int imageId, CancellationToken cancellationToken = default)
        => _storage.LoadThumbnailAsync(imageId, cancellationToken);

    /// <summary>
    /// Call after a page's image changes, so its next thumbnail is read from the project again.
    /// </summary>
    public void Invalidate(int imageId) => _storage.InvalidateImageCache(imageId);

    public void Clear() => _storage.ClearThumbnailCache();
}
