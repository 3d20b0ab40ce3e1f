using Peltebex.ProofMate.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 更新服务接口（仅桌面平台支持）
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// 是否支持更新功能（是否为桌面平台）
    /// </summary>
    bool IsUpdateSupported { get; }

    /// <summary>
    /// 检查更新
    /// </summary>
    /// <param name="force">是否强制检查（忽略 TTL）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>检查结果</returns>
    Task<UpdateCheckResult> CheckAsync(bool force = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// 下载更新包（带进度回调）
    /// </summary>
    /// <param name="progress">进度回调（0.0 - 1.0）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>下载任务</returns>
    Task DownloadAsync(IProgress<double>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 应用更新并重启
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>应用任务</returns>
    Task ApplyAndRestartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 跳过当前版本
    /// </summary>
    /// <param name="version">要跳过的版本</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>操作任务</returns>
    Task SkipVersionAsync(string version, CancellationToken cancellationToken = default);

    /// <summary>
    /// 清除跳过版本（用户手动检查时调用，确保能检测到之前跳过的版本）
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>操作任务</returns>
    Task ClearSkippedVersionAsync(CancellationToken cancellationToken = default);
}
