/*
 * Holds the output of TextDiffer.Build. The left and right line lists always have the same length,
 * because every change pads the shorter side with blank lines.
 */
using Peltebex.ProofMate.Features.EditHistory;

namespace Bindings;

/// <summary>
/// 合并冲突对比的左右两栏：两边按行对齐，缺少的一侧以空行占位。
/// </summary>
internal sealed class MergeTextDiffResult
{
    public string LeftDocumentText { get; init; } = string.Empty;

    public string RightDocumentText { get; init; } = string.Empty;

    public IReadOnlyList<EditHistoryLineInfo> LeftLines { get; init; } = [];

    public IReadOnlyList<EditHistoryLineInfo> RightLines { get; init; } = [];

    /// <summary>
    /// 每处改动起始的显示行号（1 起）。
    /// </summary>
    public IReadOnlyList<int> ChangeLineNumbers { get; init; } = [];

    /// <summary>
    /// One entry per change block, so this counts blocks rather than changed lines.
    /// </summary>
    public int ChangeCount => ChangeLineNumbers.Count;

    public string StatsText { get; init; } = string.Empty;
}
