namespace Peltebex.ProofMate.Models;

/// <summary>
/// 后台任务状态
/// </summary>
public enum BackgroundTaskStatus
{
    /// <summary>
    /// Background task states; Paused means not every file was recognized yet.
    /// </summary>
    Running,    // 执行中
    Pending,    // 等待中
    Completed,  // 已完成
    Failed,     // 失败
    Cancelled,  // 已取消
    Paused,     // 已暂停（文件未全部识别完成）
}
