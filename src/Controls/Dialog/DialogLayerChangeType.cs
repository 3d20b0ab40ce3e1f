namespace Peltebex.ProofMate.Controls.Dialog;

/// <summary>
/// 层级变化操作类型
/// </summary>
public enum DialogLayerChangeType
{
    /// <summary>
    /// 前移一层
    /// </summary>
    BringForward,
    
    /// <summary>
    /// 后移一层
    /// </summary>
    SendBackward,
    
    /// <summary>
    /// 置顶
    /// </summary>
    BringToFront,
    
    /// <summary>
    /// 置底
    /// </summary>
    SendToBack
}
