using System.Collections.Concurrent;
using Peltebex.ProofMate.Storage.Abstractions;

namespace Peltebex.ProofMate.Storage.Caching;

/// <summary>
/// 按图片 ID 缓存缩略图字节；同一图片并发请求只加载一次。
/// </summary>
public sealed class ThumbnailCache : IThumbnailCache
{
    private readonly ConcurrentDictionary<int, Lazy<Task<byte[]>>> _entries = new();

    public async Task<byte[]> GetOrLoadAsync(int imageId, Func<Task<byte[]>> loader, CancellationToken cancellationToken = default)
    {
        var entry = _entries.GetOrAdd(imageId, _ => new Lazy<Task<byte[]>>(loader));
        try
        {
            return await entry.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // 加载失败的结果不留在缓存里，下次重新加载。
            _entries.TryRemove(new KeyValuePair<int, Lazy<Task<byte[]>>>(imageId, entry));
            throw;
        }
    }

    public void Invalidate(int imageId) => _entries.TryRemove(imageId, out _);

    public void Clear() => _entries.Clear();
}
