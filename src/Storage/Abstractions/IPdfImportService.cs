using System;
using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Storage.Abstractions
{
    /// <summary>
    /// PDF 导入服务接口。
    /// </summary>
    public interface IPdfImportService
    {
        /// <summary>
        /// 获取 PDF 总页数。
        /// </summary>
        int GetPageCount(string pdfPath);

        /// <summary>
        /// 将 PDF 逐页导入为图片并插入项目。
        /// </summary>
        /// <param name="pdfPath">PDF 文件路径。</param>
        /// <param name="repository">已打开的项目仓储。</param>
        /// <param name="progress">进度报告（页码, 总页数, 描述）。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>成功导入的图片数量。</returns>
        Task<int> ImportPdfAsync(string pdfPath, IOcrRepository repository, IProgress<(int current, int total, string description)> progress = null, CancellationToken cancellationToken = default);
    }
}
