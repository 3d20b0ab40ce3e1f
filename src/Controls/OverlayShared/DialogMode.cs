/*
 * Visual mode of an overlay dialog, including None and Success.
 */
namespace Peltebex.ProofMate.Controls.OverlayShared;

/// <summary>
/// 图标类型
/// </summary>
public enum DialogMode
{
    Info,
    Warning,
    Error,
    Question,
    None,
    Success
}
