namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// 合并时按两侧锁定状态判定单页的处理方式。拆分后子项目只解锁本子项目的页，
/// 所以导入侧未锁定的页就是该子项目负责编辑的页。AutoMergeAll 也按此判断，
/// 否则后一个子项目里未编辑的副本会覆盖前一个子项目的修改。
/// </summary>
public static class MergeConflictDetector
{
    /// <summary>
    /// The checks run in a fixed order. A missing target wins over both lock flags, and an import
    /// lock wins over a target lock, so a page locked on both sides keeps the current version.
    /// </summary>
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

        // 两侧都可编辑：新建的合并目标直接采用导入版本，已有工程交给用户决定
        return policy == MergeConflictPolicy.AutoMergeAll
            ? MergeConflictKind.AutoReplaceImport
            : MergeConflictKind.ManualConflict;
    }
}
