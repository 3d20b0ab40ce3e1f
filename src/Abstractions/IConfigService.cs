using Peltebex.ProofMate.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 配置服务接口
/// </summary>
public interface IConfigService
{
    /// <summary>
    /// 当前应用配置
    /// </summary>
    AppConfig Config { get; }

    /// <summary>
    /// 当前用户个人配置
    /// </summary>
    UserConfig UserConfig { get; }

    /// <summary>
    /// 是否可删除日志文件
    /// </summary>
    bool CanDeleteActivityLog { get; }

    /// <summary>
    /// 配置文件路径
    /// </summary>
    string ConfigFilePath { get; }

    /// <summary>
    /// 加载配置（APP + UserProfile）
    /// </summary>
    void LoadConfig();

    /// <summary>
    /// 保存配置（APP + UserProfile）
    /// </summary>
    void SaveConfig();

    /// <summary>
    /// 异步保存配置 APP 部分, 不阻塞 UI 线程。
    /// </summary>
    Task SaveConfigAsync(System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// 异步从 API 加载用户配置
    /// </summary>
    Task<UserConfig?> GetUserConfigAsync(System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// 登录时切换用户（隔离保存 + 加载新用户配置）
    /// </summary>
    Task SwitchUserAsync(string userId, string userName, string token, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// 登出时清空会话（保存当前用户 + 重置登录属性）
    /// </summary>
    Task ClearSessionAsync(System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// 将文件夹添加到最近浏览列表。
    /// </summary>
    void AddRecentFolder(string folderPath);

    /// <summary>
    /// 从最近浏览列表中移除指定路径。
    /// </summary>
    void RemoveRecentFolder(string folderPath);

    /// <summary>
    /// 清空最近浏览列表。
    /// </summary>
    void ClearRecentFolders();
}
