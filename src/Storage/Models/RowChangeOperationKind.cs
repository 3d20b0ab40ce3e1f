/*
 * Lists the sub-kinds of a row-level change: single-row edits, inserts and deletes, the two rows a
 * split yields, and the head, tail and middle pieces a merge yields.
 */
namespace Peltebex.ProofMate.Storage.Models
{
    /// <summary>
    /// 行级变更的细分操作种类。
    /// </summary>
    public enum RowChangeOperationKind
    {
        /// <summary>
        /// As the zero value, None is what an unset field of this type holds by default.
        /// </summary>
        None = 0,

        // 单行操作
        EditRow = 1,
        InsertRow = 2,
        DeleteRow = 3,
        BeforeInsertRow = 4,
        AfterInsertRow = 5,

        // 分割产生的子行
        SplitBeforeRow = 6,
        SplitAfterRow = 7,

        // 合并产生的子行
        MergeHeadAnchor = 8,
        MergeHeadRemoved = 9,
        MergeTailAnchor = 10,
        MergeTailRemoved = 11,
        MergeMiddlePrefix = 12,
        MergeMiddleRemoved = 13,
        MergeMiddleSuffix = 14
    }
}
