namespace Peltebex.ProofMate.Models;

/// <summary>
/// 文件列表显示模式
/// </summary>
public enum FileListViewMode
{
    /// <summary>
    /// 文本排序模式
    /// </summary>
    List,
    
    /// <summary>
    /// 缩略图模式
    /// </summary>
    Thumbnail
}
