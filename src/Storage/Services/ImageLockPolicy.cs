using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// 锁定的图片（如拆分后交给其他分组的页）不允许任何 <see cref="ImageLockOperation"/>。
/// </summary>
public static class ImageLockPolicy
{
    public static bool IsLocked(FileDataInfo? file) => file?.IsLock == true;

    /// <summary>
    /// Every operation is treated alike; a null file counts as unlocked.
    /// </summary>
    public static bool CanPerform(ImageLockOperation operation, FileDataInfo? file) => !IsLocked(file);
}
