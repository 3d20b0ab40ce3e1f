namespace Peltebex.ProofMate.Storage.Services
{
    /// <summary>
    /// .prf 导出包类型。
    /// </summary>
    public enum PrfExportPackageKind
    {
        /// <summary>
        /// 审查包标记。
        /// </summary>
        Review = 0,

        /// <summary>
        /// 项目包标记。
        /// </summary>
        Project = 1
    }

    /// <summary>
    /// 合并冲突自动解决策略。
    ///   LockBased    — 按 IsLock 状态决定是否自动接受他人版本（默认）。
    ///   AutoMergeAll — 忽略锁定状态，自动接受他人版本。
    /// </summary>
    public enum MergeConflictPolicy
    {
        /// <summary>
        /// Default policy: locked images keep the local text, and unlocked images take the imported
        /// version.
        /// </summary>
        LockBased,
        /// <summary>
        /// Ignores IsLock and always takes the imported version, so local edits on locked images
        /// can be overwritten.
        /// </summary>
        AutoMergeAll
    }

    /// <summary>
    /// 单个冲突行的用户决议结果。
    /// </summary>
    public enum MergeConflictResolution
    {
        /// <summary>
        /// Replaces the local line with the line from the imported package.
        /// </summary>
        AdoptImport,
        KeepCurrent
    }

    /// <summary>
    /// 合并中处理的冲突种类，供最终汇总日志归类使用。
    /// </summary>
    public enum MergeConflictKind
    {
        /// <summary>本地不存在的插入行，自动追加</summary>
        AutoInsert,
        /// <summary>自动采纳导入</summary>
        AutoReplaceImport,
        /// <summary>需用户手动处理的冲突</summary>
        ManualConflict,
        /// <summary>自动保留本地</summary>
        AutoKeepCurrent
    }

    /// <summary>
    /// 图片操作锁定检查目标。
    /// </summary>
    public enum ImageLockOperation
    {
        /// <summary>
        /// Each value names one operation that is checked against the image IsLock flag before it
        /// runs, so a new editing path needs its own value.
        /// </summary>
        Save,
        ManualLocate,
        ReOcr,
        Rename,
        UpdateImage,
        Reorder,
        Delete,
        /// <summary>
        /// Text editing is checked separately from Save, so typing and persisting can be allowed or
        /// blocked independently.
        /// </summary>
        EditText
    }
}
