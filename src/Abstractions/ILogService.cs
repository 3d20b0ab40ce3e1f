using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 日志服务接口
/// </summary>
public interface ILogService
{
    /// <summary>
    /// 初始化日志服务（启动时调用一次）
    /// </summary>
    void Initialize(string logDirectory, bool isReviewMode);

    /// <summary>
    /// 关闭当前文件的计时并把队列写入仍打开的项目（项目关闭或切换前调用）
    /// </summary>
    Task CloseAsync();
    
    /// <summary>
    /// 记录操作日志（使用枚举）
    /// </summary>
    /// <param name="action">操作类型</param>
    /// <param name="file">文件信息，为 null 时自动使用当前文件</param>
    void LogOperation(ActionEnum action, FileDataInfo? file = null);
    
    /// <summary>
    /// 记录操作日志（使用字符串）
    /// </summary>
    /// <param name="operation">操作名称</param>
    /// <param name="details">详细信息</param>
    /// <param name="file">文件信息，为 null 时自动使用当前文件</param>
    void LogOperation(string operation, string? details = null, FileDataInfo? file = null);

    /// <summary>
    /// 记录操作时间日志（使用枚举）
    /// </summary>
    /// <param name="action">操作类型</param>
    /// <param name="file">文件信息，为 null 时自动使用当前文件</param>
    void LogTime(ActionEnum action, FileDataInfo? file = null);

    /// <summary>
    /// 记录操作时间日志（使用操作名称字符串）
    /// </summary>
    /// <param name="operation">操作名称（对应 ActionEnum 枚举名，如 "OpenFile"、"SaveFile"）</param>
    /// <param name="file">文件信息，为 null 时自动使用当前文件</param>
    void LogTime(string operation, FileDataInfo? file = null);
}
