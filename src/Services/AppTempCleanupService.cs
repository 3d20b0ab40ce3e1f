using Peltebex.ProofMate.Abstractions;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 清理临时目录（系统临时目录下 ProofMate/session-*，见 AppTempPathHelper）
/// </summary>
public sealed class AppTempCleanupService : IAppTempCleanupService
{
    private static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "ProofMate");
    private static readonly string CurrentSessionSuffix = $"-{Environment.ProcessId}";

    /// <summary>启动时删除以前运行留下的会话目录</summary>
    public AppTempCleanupResult CleanupStaleOnStartup() => Cleanup(includeCurrent: false);

    public Task CleanupOnShutdownAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => Cleanup(includeCurrent: true), cancellationToken);

    /// <summary>设置中手动清理：本次会话与以前留下的全部临时文件</summary>
    public AppTempCleanupResult CleanupSessionAndLegacy() => Cleanup(includeCurrent: true);

    private static AppTempCleanupResult Cleanup(bool includeCurrent)
    {
        int files = 0, directories = 0, failed = 0;
        if (!Directory.Exists(TempRoot)) return new AppTempCleanupResult(0, 0, 0);

        foreach (var directory in Directory.GetDirectories(TempRoot))
        {
            if (!includeCurrent && directory.EndsWith(CurrentSessionSuffix, StringComparison.Ordinal)) continue;
            try
            {
                files += Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Length;
                Directory.Delete(directory, true);
                directories++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
            }
        }

        return new AppTempCleanupResult(files, directories, failed);
    }
}
