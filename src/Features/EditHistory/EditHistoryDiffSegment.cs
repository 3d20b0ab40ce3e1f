/*
 * One piece of a line's diff: its kind, equal, insert or delete, and the text it covers.
 */
namespace Peltebex.ProofMate.Features.EditHistory;

/// <summary>
/// 一行内的一个差异片段：相同、插入或删除的文本。
/// </summary>
public sealed class EditHistoryDiffSegment
{
    public EditHistoryDiffSegmentKind Kind { get; init; }

    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// 未改动的行整体作为一个相同片段；空文本不生成片段。
    /// </summary>
    public static IReadOnlyList<EditHistoryDiffSegment> FromText(string text)
    {
        // An empty line gives no segments, so per-segment colouring such as SegmentColorizer
        // leaves it untouched.
        return string.IsNullOrEmpty(text)
            ? []
            : [new EditHistoryDiffSegment { Kind = EditHistoryDiffSegmentKind.Equal, Text = text }];
    }
}
