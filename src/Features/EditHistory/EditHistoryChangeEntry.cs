/*
 * Immutable record of one change shown in the edit history, with helpers that build its display
 * text. EditorTimeText joins the editor name with the local edit time. FormatDetailText builds the
 * "change i of n, line L" detail. FormatLineTooltip lists a line's edits one per row and uses
 * ResolveLineOrdinal to mark the preferred entry.
 */
namespace Peltebex.ProofMate.Features.EditHistory;

/// <summary>
/// 一条修改记录：所在显示行、涉及的行、修改类型以及编辑者和编辑时间。
/// </summary>
public sealed class EditHistoryChangeEntry
{
    public int EntryIndex { get; init; }

    /// <summary>
    /// 1 起的显示行号。
    /// </summary>
    public int DisplayLineNumber { get; init; }

    public IReadOnlyList<int> AffectedDisplayLines { get; init; } = [];

    public EditHistoryChangeKind ChangeKind { get; init; }

    /// <summary>
    /// 1 起的列号，与长度一起给出行内要高亮的范围。
    /// </summary>
    public int? HighlightColumnStart { get; init; }

    public int? HighlightLength { get; init; }

    public string? Editor { get; init; }

    public DateTimeOffset? EditTime { get; init; }

    /// <summary>
    /// 修订序号；0 及以下表示未归属到任何保存。
    /// </summary>
    public int RevisionSeq { get; init; }

    public int LineEditIndex { get; init; }

    public int LineEditCount { get; init; }

    /// <summary>
    /// 编辑者与编辑时间，例如“张三 2024-05-01 10:20”；两者都没有时为空。
    /// </summary>
    public string EditorTimeText
    {
        get
        {
            // The time is converted to the machine's local zone before formatting.
            var time = EditTime?.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            if (string.IsNullOrEmpty(Editor))
                return time ?? string.Empty;

            return time is null ? Editor : $"{Editor} {time}";
        }
    }

    public string FormatDetailText(int indexZeroBased, int count)
    {
        // indexZeroBased is shown 1-based: index 0 with count 3 reads 1/3.
        var text = $"第 {indexZeroBased + 1}/{count} 处修改，第 {DisplayLineNumber} 行";
        return string.IsNullOrEmpty(EditorTimeText) ? text : $"{text}，{EditorTimeText}";
    }

    /// <summary>
    /// 该条修改在所在行全部修改中的序号（1 起）；不在列表中时用它自己的行内序号。
    /// </summary>
    public static int ResolveLineOrdinal(EditHistoryChangeEntry entry, IReadOnlyList<EditHistoryChangeEntry> edits)
    {
        for (var i = 0; i < edits.Count; i++)
        {
            // Matches by reference first, then by equal RevisionSeq and EntryIndex, so an
            // equivalent separate instance is found as well.
            if (ReferenceEquals(edits[i], entry)
                || (edits[i].RevisionSeq == entry.RevisionSeq && edits[i].EntryIndex == entry.EntryIndex))
                return i + 1;
        }

        // Falls back to the entry's own LineEditIndex when nothing in the list matches.
        return entry.LineEditIndex;
    }

    /// <summary>
    /// 一行的全部修改，每条一行；优先条目前加标记。
    /// </summary>
    public static string FormatLineTooltip(IReadOnlyList<EditHistoryChangeEntry> edits, EditHistoryChangeEntry? preferredEntry)
    {
        // Entries with no editor and no time are dropped before numbering, so i counts the kept
        // rows, while ResolveLineOrdinal counts positions in the full edits list.
        var rows = edits
            .Where(static e => !string.IsNullOrEmpty(e.EditorTimeText))
            .Select((e, i) => $"{(preferredEntry is not null && ResolveLineOrdinal(preferredEntry, edits) == i + 1 ? "▶" : " ")} {i + 1}. {e.EditorTimeText}");
        return string.Join('\n', rows);
    }
}
