/*
 * States Normal, Edit and Miss, plus Manual and the undetermined NotSet.
 */
namespace Peltebex.ProofMate.Models;

public enum LocationStatusEnum
{
    Normal,
    Edit,
    Miss,
    /// <summary>手动添加的定位，用户确认可用</summary>
    Manual,
    /// <summary>尚未判定，首次读取时再定</summary>
    NotSet,
}
