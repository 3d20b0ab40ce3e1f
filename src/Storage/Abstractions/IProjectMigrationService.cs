using System;
using System.Threading;
using System.Threading.Tasks;
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Storage.Abstractions
{
    /// <summary>
    /// 旧版文件夹项目 → .prf 迁移服务接口。
    /// </summary>
    public interface IProjectMigrationService
    {
        /// <summary>
        /// 判断目录是否为旧版文件夹项目。
        /// </summary>
        bool IsLegacyProject(string path);

        /// <summary>
        /// 扫描旧版项目图片数量。
        /// </summary>
        /// <param name="folderPath">旧版项目根目录。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        Task<int> ScanLegacyProjectAsync(string folderPath, CancellationToken cancellationToken = default);

        /// <summary>
        /// 执行迁移。
        /// </summary>
        /// <param name="sourceFolder">旧版文件夹项目根目录。</param>
        /// <param name="targetPrfPath">目标 .prf 项目路径。</param>
        /// <param name="userId">创建者 User.Id。</param>
        /// <param name="userName">创建者用户名（可选）。</param>
        /// <param name="progress">进度报告。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        Task<MigrationProgress> MigrateAsync(
            string sourceFolder,
            string targetPrfPath,
            string userId,
            string userName = null,
            IProgress<MigrationProgress> progress = null,
            CancellationToken cancellationToken = default);
    }
}
