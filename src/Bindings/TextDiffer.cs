/*
 * Builds a side-by-side line comparison of two texts. Lines are aligned with TextDiffer2.Align.
 * Runs of deleted and inserted lines are buffered and flushed at the next equal line or at the
 * end. In a flush they are paired in order: pairs become edited rows with inline segments, and the
 * leftovers become delete or insert rows opposite a blank placeholder. Equal lines go to both
 * columns, and the result also records where each block starts and a summary count.
 */
using Peltebex.ProofMate.Features.EditHistory;

namespace Bindings;

/// <summary>
/// 两份文本的并排行级对比，成对的修改行再做行内差异。
/// </summary>
internal static class TextDiffer
{
    public static MergeTextDiffResult Build(string? leftText, string? rightText)
    {
        var leftSource = TextLineMap.SplitLines(leftText);
        var rightSource = TextLineMap.SplitLines(rightText);
        var left = new List<EditHistoryLineInfo>();
        var right = new List<EditHistoryLineInfo>();
        var changeLines = new List<int>();
        var deleted = new List<int>();
        var inserted = new List<int>();
        int edits = 0, deletes = 0, inserts = 0;

        void FlushBlock()
        {
            if (deleted.Count == 0 && inserted.Count == 0)
                return;

            // Every earlier step added exactly one row to left, so left.Count + 1 is this block's
            // first display row; after two equal lines the block starts at row 3.
            changeLines.Add(left.Count + 1);
            // A block of 2 deletes and 3 inserts gives rows 1–2 as edits and row 3 as an insert
            // opposite a blank, so edits grows by 2 and inserts by 1.
            for (var k = 0; k < Math.Max(deleted.Count, inserted.Count); k++)
            {
                int? oldIndex = k < deleted.Count ? deleted[k] : null;
                int? newIndex = k < inserted.Count ? inserted[k] : null;
                if (oldIndex is int o && newIndex is int n)
                {
                    // 成对的行做行内差异：左栏只留相同与删除，右栏只留相同与插入。
                    var segments = TextDiffer2.Compute(leftSource[o], rightSource[n]);
                    left.Add(Line(leftSource[o], o, n, EditHistoryChangeKind.Edit, segments.Where(static s => s.Kind != EditHistoryDiffSegmentKind.Insert).ToList()));
                    right.Add(Line(rightSource[n], o, n, EditHistoryChangeKind.Edit, segments.Where(static s => s.Kind != EditHistoryDiffSegmentKind.Delete).ToList()));
                    edits++;
                }
                else if (oldIndex is int onlyOld)
                {
                    // The whole removed line becomes a single Delete segment.
                    left.Add(Line(leftSource[onlyOld], onlyOld, null, EditHistoryChangeKind.Delete, [new EditHistoryDiffSegment { Kind = EditHistoryDiffSegmentKind.Delete, Text = leftSource[onlyOld] }]));
                    right.Add(new EditHistoryLineInfo { Text = string.Empty });
                    deletes++;
                }
                else if (newIndex is int onlyNew)
                {
                    left.Add(new EditHistoryLineInfo { Text = string.Empty });
                    right.Add(Line(rightSource[onlyNew], null, onlyNew, EditHistoryChangeKind.Insert, [new EditHistoryDiffSegment { Kind = EditHistoryDiffSegmentKind.Insert, Text = rightSource[onlyNew] }]));
                    inserts++;
                }
            }

            deleted.Clear();
            inserted.Clear();
        }

        foreach (var (kind, oldIndex, newIndex) in TextDiffer2.Align(leftSource, rightSource))
        {
            if (kind == EditHistoryDiffSegmentKind.Delete)
            {
                deleted.Add(oldIndex);
                continue;
            }

            if (kind == EditHistoryDiffSegmentKind.Insert)
            {
                inserted.Add(newIndex);
                continue;
            }

            // Flushing before the equal line makes the pending block's rows come first.
            FlushBlock();
            // The text is the same on both sides, so one segment list is shared by both rows.
            var segments = EditHistoryDiffSegment.FromText(leftSource[oldIndex]);
            left.Add(Line(leftSource[oldIndex], oldIndex, newIndex, EditHistoryChangeKind.None, segments));
            right.Add(Line(rightSource[newIndex], oldIndex, newIndex, EditHistoryChangeKind.None, segments));
        }

        // Writes out a change block that runs to the end of either text.
        FlushBlock();

        return new MergeTextDiffResult
        {
            LeftLines = left,
            RightLines = right,
            LeftDocumentText = string.Join('\n', left.Select(static l => l.Text)),
            RightDocumentText = string.Join('\n', right.Select(static l => l.Text)),
            ChangeLineNumbers = changeLines,
            StatsText = $"共 {changeLines.Count} 处差异：修改 {edits} 行，删除 {deletes} 行，新增 {inserts} 行",
        };
    }

    private static EditHistoryLineInfo Line(string text, int? oldIndex, int? newIndex, EditHistoryChangeKind kind, IReadOnlyList<EditHistoryDiffSegment> segments)
    {
        return new EditHistoryLineInfo
        {
            Text = text,
            SourceLineNumber = oldIndex + 1,
            CompareNewLineNumber = newIndex + 1,
            LineKind = kind,
            Segments = segments,
        };
    }
}
