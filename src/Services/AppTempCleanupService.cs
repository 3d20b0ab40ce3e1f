/*
 * Deletes session-* folders under a ProofMate folder in the system temp path, and counts the
 * files, deleted folders and failures. Three entry points choose which folders go: this process's
 * own session, stale ones from other runs, or both. A folder whose name ends in a hyphen plus this
 * process id is the current one. Any other folder is stale unless the number after its last hyphen
 * names a running process.
 */
using System.Diagnostics;
using Peltebex.ProofMate.Abstractions;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 清理临时目录（系统临时目录下 ProofMate/session-*，见 AppTempPathHelper）
/// </summary>
public sealed class AppTempCleanupService : IAppTempCleanupService
{
    private static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "ProofMate");
    /// <summary>
    /// The hyphen is part of the suffix, so for process 12 the folder session-a-12 is current but
    /// session-a-112 is not.
    /// </summary>
    private static readonly string CurrentSessionSuffix = $"-{Environment.ProcessId}";

    /// <summary>启动时删除已结束的运行留下的会话目录</summary>
    public AppTempCleanupResult CleanupStaleOnStartup() => Cleanup(includeCurrent: false, includeStale: true);

    /// <summary>
    /// The same sweep runs on a thread-pool thread. The token only prevents it from starting; it
    /// cannot stop a sweep already under way.
    /// </summary>
    public Task CleanupOnShutdownAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => Cleanup(includeCurrent: true, includeStale: false), cancellationToken);

    /// <summary>设置中手动清理：本次会话与已结束的运行留下的全部临时文件</summary>
    public AppTempCleanupResult CleanupSessionAndLegacy() => Cleanup(includeCurrent: true, includeStale: true);

    private static AppTempCleanupResult Cleanup(bool includeCurrent, bool includeStale)
    {
        int files = 0, directories = 0, failed = 0;
        // A missing root means there is nothing to clean, so all counts are zero.
        if (!Directory.Exists(TempRoot)) return new AppTempCleanupResult(0, 0, 0);

        foreach (var directory in Directory.GetDirectories(TempRoot, "session-*"))
        {
            var isCurrent = directory.EndsWith(CurrentSessionSuffix, StringComparison.Ordinal);
            // The conditional binds loosest, so a current folder is skipped unless includeCurrent
            // is set. Any other folder is skipped unless includeStale is set and its process has
            // ended.
            if (isCurrent ? !includeCurrent : !includeStale || IsProcessRunning(directory)) continue;
            try
            {
                // Files are counted before the delete, so a folder whose delete fails still adds
                // its files here while being tallied in failed rather than directories.
                files += Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Length;
                Directory.Delete(directory, true);
                directories++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are absorbed; any other exception ends the sweep and
                // propagates.
                failed++;
            }
        }

        return new AppTempCleanupResult(files, directories, failed);
    }

    /// <summary>会话目录名以进程号结尾（session-时间-进程号）；该进程仍在运行时目录还在用</summary>
    private static bool IsProcessRunning(string directory)
    {
        // The text after the last hyphen is read, for example 4321 from session-x-4321. A tail
        // that is not a number counts as not running, so that folder is deleted when stale folders
        // are included.
        if (!int.TryParse(directory[(directory.LastIndexOf('-') + 1)..], out var processId)) return false;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id. The Process is
            // disposed at once because only its existence matters.
            using var process = Process.GetProcessById(processId);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
