using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 配置文件存储抽象 — 仅负责把字符串内容搬进 / 搬出磁盘。
/// </summary>
public interface IConfigStore
{
    /// <summary>
    /// 主配置文件的完整路径, 用于显示 / 日志。
    /// </summary>
    string ConfigFilePath { get; }

    /// <summary>
    /// 配置目录 (ConfigFilePath 的父目录)。
    /// </summary>
    string ConfigDirectory { get; }

    /// <summary>
    /// 确保配置目录存在 (首次写入前调用)。
    /// </summary>
    void EnsureDirectoryExists();

    /// <summary>
    /// 主配置文件是否存在; 用于区分"首次启动"(用默认值) 与"正常启动"。
    /// </summary>
    bool Exists();

    /// <summary>
    /// 读取主配置文件全部文本。
    /// </summary>
    string ReadAllText();

    /// <summary>
    /// 写入主配置文件。
    /// </summary>
    void WriteAllText(string content);

    /// <summary>
    /// 异步写入主配置文件。
    /// </summary>
    Task WriteAllTextAsync(string content, CancellationToken cancellationToken = default);

    /// <summary>
    /// 规范化 UserId, 用于拼接文件名 / 目录名。
    /// </summary>
    string SanitizeUserId(string userId);

    /// <summary>
    /// 按规范化后的 userId 拼出用户 Profile 文件的完整路径。
    /// </summary>
    string GetUserProfilePath(string userId);

    /// <summary>
    /// 判定指定 userId 是否已经有保存过的独立配置文件。
    /// </summary>
    bool UserProfileExists(string userId);

    /// <summary>
    /// 读取指定用户的 Profile 配置文件。
    /// </summary>
    string ReadUserProfile(string userId);

    /// <summary>
    /// 写入指定用户的 Profile 配置文件。
    /// </summary>
    void WriteUserProfile(string userId, string content);

    /// <summary>
    /// 异步写入指定用户的 Profile 配置文件。
    /// </summary>
    Task WriteUserProfileAsync(string userId, string content, CancellationToken cancellationToken = default);
}
