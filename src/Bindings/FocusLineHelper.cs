/*
 * Works out which display lines a history entry focuses on and rewrites every other line as
 * unchanged plain text, so only the focused lines keep their change styling. Line numbers are
 * 1-based display positions, matching what ResolveFocusLines returns.
 */
using Peltebex.ProofMate.Features.EditHistory;

namespace Bindings;

internal static class FocusLineHelper
{
    public static IReadOnlyList<int> ResolveFocusLines(DisplayEntry entry)
    {
        if (entry.AffectedLines.Count > 0)
        {
            return entry.AffectedLines;
        }

        // With no affected lines, the entry's own line number alone is the focus, so the result is
        // never empty.
        return new SingleItemList<int>(entry.LineNumber);
    }

    /// <summary>
    /// Lines outside the focused set show their text as a single equal segment.
    /// </summary>
    public static IReadOnlyList<EditHistoryLineInfo> DimUnfocusedLines(
        IReadOnlyList<EditHistoryLineInfo> lines,
        IReadOnlyList<int> focusedDisplayLines)
    {
        // A null or empty focus dims nothing, and the input list itself is returned rather than a
        // copy.
        if (focusedDisplayLines == null || focusedDisplayLines.Count == 0)
        {
            return lines;
        }

        var focused = focusedDisplayLines.ToHashSet();
        var dimmed = new EditHistoryLineInfo[lines.Count];
        for (var index = 0; index < lines.Count; index++)
        {
            // With focus {2}, index 1 keeps its styling while indexes 0 and 2 are dimmed.
            var displayLineNumber = index + 1;
            dimmed[index] = focused.Contains(displayLineNumber)
                ? lines[index]
                : DimLineIncomingContent(lines[index]);
        }

        return dimmed;
    }

    private static EditHistoryLineInfo DimLineIncomingContent(EditHistoryLineInfo line)
    {
        // Empty text gets no segments; any other text becomes one Equal segment covering all of
        // it.
        IReadOnlyList<EditHistoryDiffSegment> segments = string.IsNullOrEmpty(line.Text)
            ? []
            : new SingleItemList<EditHistoryDiffSegment>(
                new EditHistoryDiffSegment { Kind = EditHistoryDiffSegmentKind.Equal, Text = line.Text });

        // Kind None makes IsChanged false, while the id, both line numbers and Edits carry over
        // unchanged.
        return new EditHistoryLineInfo
        {
            LineId = line.LineId,
            Text = line.Text,
            SourceLineNumber = line.SourceLineNumber,
            CompareNewLineNumber = line.CompareNewLineNumber,
            LineKind = EditHistoryChangeKind.None,
            Segments = segments,
            Edits = line.Edits
        };
    }
}
