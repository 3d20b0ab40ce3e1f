/*
 * Icon kinds a message box can show, including None and a Success entry.
 */
namespace Peltebex.ProofMate.Controls.MessageBox;

/// <summary>
/// 图标类型
/// </summary>
public enum MessageBoxIcon
{
    Asterisk,
    Error,
    Exclamation,
    Hand,
    Information,
    None,
    Question,
    Stop,
    Warning,
    Success,
}
