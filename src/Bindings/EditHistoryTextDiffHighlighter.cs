/*
 * Serves the inline highlighting of one edited line by passing both texts straight to
 * TextDiffer2.Compute.
 */
using Peltebex.ProofMate.Features.EditHistory;

namespace Bindings;

internal static class EditHistoryTextDiffHighlighter
{
    /// <summary>
    /// 编辑行的行内高亮片段：删除的文本与插入的文本都保留在显示文本里。
    /// </summary>
    public static IReadOnlyList<EditHistoryDiffSegment> Diff(string oldText, string newText) =>
        TextDiffer2.Compute(oldText, newText);
}
