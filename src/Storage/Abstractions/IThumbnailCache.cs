using System;
using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Storage.Abstractions
{
    /// <summary>
    /// 缩略图缓存接口。
    /// </summary>
    public interface IThumbnailCache
    {
        /// <summary>
        /// 获取缩略图数据，优先从缓存，未命中时通过 loader 加载。
        /// </summary>
        /// <param name="imageId">图片 ID。</param>
        /// <param name="loader">数据加载函数。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        Task<byte[]> GetOrLoadAsync(int imageId, Func<Task<byte[]>> loader, CancellationToken cancellationToken = default);

        /// <summary>
        /// 使指定图片的缓存失效。
        /// </summary>
        void Invalidate(int imageId);

        /// <summary>
        /// 清空整个缓存。
        /// </summary>
        void Clear();
    }
}
