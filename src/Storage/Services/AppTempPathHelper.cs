namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// 本次运行的临时目录：系统临时目录下 ProofMate/session-*，每次调用给出不重复的路径。
/// </summary>
public static class AppTempPathHelper
{
    private static readonly string SessionRoot = Path.Combine(
        Path.GetTempPath(), "ProofMate", $"session-{DateTime.Now:yyyyMMddHHmmss}-{Environment.ProcessId}");

    /// <summary>新建并返回一个空目录。</summary>
    public static string NewSessionDirectory(string prefix)
    {
        var path = Path.Combine(SessionRoot, $"{prefix}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>返回一个尚不存在的文件路径（目录已创建）。</summary>
    public static string NewSessionFile(string prefix, string extension)
    {
        Directory.CreateDirectory(SessionRoot);
        return Path.Combine(SessionRoot, $"{prefix}-{Guid.NewGuid():N}{extension}");
    }
}
