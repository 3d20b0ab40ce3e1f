/*
 * Result of one edit-history comparison: the text to display with per-line info and change
 * entries, together with the revisions, per-revision line changes, compare mode, selected
 * revision, baseline and current texts and line ids it was computed from.
 */
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Features.EditHistory;

/// <summary>
/// 一次编辑历史比较的结果，连同重建比较所需的全部输入。
/// </summary>
public sealed class EditHistoryDiffResult
{
    public string DocumentText { get; init; } = string.Empty;

    public IReadOnlyList<EditHistoryLineInfo> Lines { get; init; } = [];

    public IReadOnlyList<EditHistoryChangeEntry> ChangeEntries { get; init; } = [];

    public int ChangeCount => ChangeEntries.Count;

    public IReadOnlyList<EditTextRevisionRecord> Revisions { get; init; } = [];

    /// <summary>
    /// One inner list per revision, alongside Revisions.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<EditTextLineChangeRecord>> LineChangesPerRevision { get; init; } = [];

    public EditHistoryCompareMode CompareMode { get; init; }

    /// <summary>
    /// Defaults to -1, which lies outside any list index.
    /// </summary>
    public int SelectedRevisionIndex { get; init; } = -1;

    public string? BaselineText { get; init; }

    public string CurrentText { get; init; } = string.Empty;

    public IReadOnlyList<Guid> BaselineLineIds { get; init; } = [];

    public IReadOnlyList<Guid> CurrentLineIds { get; init; } = [];
}
