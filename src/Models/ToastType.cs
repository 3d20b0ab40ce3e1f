namespace Peltebex.ProofMate.Models;

/// <summary>
/// Toast 显示风格 (与 IMessage.Type / NotificationType 语义对齐, 作为业务层 API 中立枚举)
/// </summary>
public enum ToastType
{
    /// <summary>
    /// Business-level toast styles, independent of the notification library.
    /// </summary>
    Info,
    Success,
    Warning,
    Error
}
