namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// 合并时按两侧锁定状态判定单页的处理方式。拆分后子项目只解锁本子项目的页，
/// 所以导入侧未锁定的页就是该子项目负责编辑的页。
/// </summary>
public static class MergeConflictDetector
{
    public static MergeConflictKind Classify(
        MergeConflictPolicy policy,
        bool targetExists,
        bool targetLocked,
        bool importLocked)
    {
        // 目标工程没有这一页，直接追加
        if (!targetExists)
        {
            return MergeConflictKind.AutoInsert;
        }

        // 导入侧锁定：子项目没有编辑这一页，保留目标工程的版本
        if (importLocked)
        {
            return MergeConflictKind.AutoKeepCurrent;
        }

        // 只有导入侧可编辑，采用导入版本
        if (targetLocked)
        {
            return MergeConflictKind.AutoReplaceImport;
        }

        // 两侧都可编辑：直接合并时采用导入版本，否则交给用户决定
        return policy == MergeConflictPolicy.LockBased
            ? MergeConflictKind.AutoReplaceImport
            : MergeConflictKind.ManualConflict;
    }
}
