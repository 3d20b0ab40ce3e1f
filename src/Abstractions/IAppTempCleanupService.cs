using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 应用缓存目录（收件夹/.temp）运行时管理。
/// </summary>
public interface IAppTempCleanupService
{
    /// <summary>
    /// 启动时清理遗留文件和过期的会话目录
    /// </summary>
    AppTempCleanupResult CleanupStaleOnStartup();

    /// <summary>
    /// 在关机时清理当前会话目录（以及遗留文件），带超时保护
    /// </summary>
    Task CleanupOnShutdownAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 立即清理遗留文件和所有会话目录
    /// </summary>
    AppTempCleanupResult CleanupSessionAndLegacy();
}
