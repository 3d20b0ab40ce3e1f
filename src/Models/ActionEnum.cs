/*
 * Eight actions, covering folder and file opening, paging, saving, clearing and shutdown.
 */
namespace Peltebex.ProofMate.Models;

/// <summary>
/// 操作日志的动作类型枚举
/// </summary>
public enum ActionEnum
{
    OpenFolder,
    OpenFile,
    PageUp,
    PageDown,
    SaveFile,
    SaveAndPageDown,
    ClearAll,
    Shutdown,
}
