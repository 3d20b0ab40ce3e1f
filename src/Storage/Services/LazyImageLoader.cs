using Avalonia.Media.Imaging;
using Peltebex.ProofMate.Storage.Abstractions;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// 按需从 .prf 读取图片并解码；缩略图字节经 <see cref="IThumbnailCache"/> 缓存。
/// 图片没有数据时返回 null。
/// </summary>
public sealed class LazyImageLoader
{
    private readonly IOcrRepository _repository;
    private readonly IThumbnailCache _thumbnailCache;

    public LazyImageLoader(IOcrRepository repository, IThumbnailCache thumbnailCache)
    {
        _repository = repository;
        _thumbnailCache = thumbnailCache;
    }

    public async Task<Bitmap?> LoadThumbnailAsync(int imageId, CancellationToken cancellationToken = default)
    {
        // The cache holds bytes, not bitmaps, so every call decodes a new Bitmap that the caller
        // owns.
        var bytes = await _thumbnailCache
            .GetOrLoadAsync(imageId, () => _repository.GetThumbnailAsync(imageId, cancellationToken), cancellationToken)
            .ConfigureAwait(false);
        return Decode(bytes);
    }

    public async Task<Bitmap?> LoadFullImageAsync(int imageId, CancellationToken cancellationToken = default)
    {
        // Full images bypass the cache and are read from the repository each time.
        var bytes = await _repository.GetImageDataAsync(imageId, cancellationToken).ConfigureAwait(false);
        return Decode(bytes);
    }

    public void InvalidateThumbnail(int imageId) => _thumbnailCache.Invalidate(imageId);

    public void ClearThumbnails() => _thumbnailCache.Clear();

    private static Bitmap? Decode(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0)
            return null;

        // Undecodable data throws here; only missing or empty data gives null.
        return new Bitmap(new MemoryStream(bytes));
    }
}
