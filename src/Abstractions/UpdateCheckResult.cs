namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 检查更新结果。
/// </summary>
/// <param name="HasUpdate">是否有新版本（已跳过的版本不算）。</param>
/// <param name="ReadyToApply">新版本的更新包是否已下载。</param>
/// <param name="CurrentVersion">当前版本。</param>
/// <param name="LatestVersion">更新源上的最新版本。</param>
/// <param name="ReleaseNotes">更新说明。</param>
/// <param name="CheckFailureReason">检查失败时的原因。</param>
public sealed record UpdateCheckResult(
    bool HasUpdate,
    bool ReadyToApply,
    string CurrentVersion,
    string? LatestVersion = null,
    string? ReleaseNotes = null,
    string? CheckFailureReason = null
);
