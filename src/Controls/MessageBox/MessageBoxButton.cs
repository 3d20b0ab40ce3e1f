namespace Peltebex.ProofMate.Controls.MessageBox;

/// <summary>
/// 按钮组合
/// </summary>
public enum MessageBoxButton
{
    /// <summary>
    /// Which buttons the message box shows.
    /// </summary>
    OK,          // 仅"确定"
    OKCancel,    // "确定" + "取消"
    YesNo,       // "是" + "否"
    YesNoCancel  // "是" + "否" + "取消"
}
