/*
 * Turns a document's saved revision history into a unified, line-by-line diff view in which every
 * row is identified by a Guid. BuildDiffResult first picks an old and a new snapshot (text plus
 * line IDs) from the baseline, the revisions, the current text, the compare mode and an optional
 * selected revision. RowChangeBuilder then classifies the rows, and removed rows are interleaved
 * with the new snapshot's lines in old-document order. Finally, each line gets change entries for
 * the revisions that touched it. Line IDs and split text lines are paired by position, so each
 * snapshot's ID list must describe the same rows as its text.
 */
using Peltebex.ProofMate.Features.EditHistory;
using Peltebex.ProofMate.Storage.Models;
using Peltebex.ProofMate.Storage.Services;

namespace Bindings;

/// <summary>
/// Holds no fields, so calls share no state; everything flows through arguments and return values.
/// </summary>
internal static class DiffBuilder
{
    /// <summary>
    /// A selectedRevisionIndex outside 0..revisions.Count-1, including the default -1, means no
    /// revision is selected, and the compare mode alone decides what is compared.
    /// </summary>
    public static EditHistoryDiffResult BuildDiffResult(
        string? baselineText,
        string currentText,
        IReadOnlyList<Guid> baselineLineIds,
        IReadOnlyList<Guid> currentLineIds,
        IReadOnlyList<EditTextRevisionRecord> revisions,
        IReadOnlyList<IReadOnlyList<EditTextLineChangeRecord>> lineChangesPerRevision,
        EditHistoryCompareMode compareMode,
        int selectedRevisionIndex = -1)
    {
        // The order of steps matters: row changes depend on the resolved snapshots, and
        // AttachEditMetadata finds lines by ID, so it must run after the lines exist.
        var (oldText, newText, oldIds, newIds) = ResolveCompareSnapshots(
            baselineText,
            currentText,
            baselineLineIds,
            currentLineIds,
            revisions,
            compareMode,
            selectedRevisionIndex);

        var changeSet = ResolveEditSegmentsByLine(oldIds, oldText, newIds, newText);
        var lines = BuildUnifiedLines(oldIds, oldText, newIds, newText, changeSet);
        AttachEditMetadata(lines, revisions, lineChangesPerRevision, compareMode, selectedRevisionIndex);

        // Receives the untouched baseline alongside the resolved old and new texts, which can
        // differ from it when a revision or PreviousSave mode is in play.
        var changeEntries = EditHistoryDiffBuilder.BuildChangeEntries(revisions, lines, baselineText, oldText, newText, compareMode, selectedRevisionIndex);
        // The text has one row per entry in lines, deleted rows included, so when rows were
        // removed it matches neither snapshot; rows are always joined with '\n'.
        var text = lines.Count == 0
            ? string.Empty
            : string.Join('\n', lines.Select(static l => l.Text));

        return new EditHistoryDiffResult
        {
            DocumentText = text,
            Lines = lines,
            ChangeEntries = changeEntries,
            Revisions = revisions,
            LineChangesPerRevision = lineChangesPerRevision,
            CompareMode = compareMode,
            SelectedRevisionIndex = selectedRevisionIndex,
            BaselineText = baselineText,
            CurrentText = currentText,
            BaselineLineIds = baselineLineIds,
            CurrentLineIds = currentLineIds,
        };
    }

    /// <summary>
    /// Precedence is: a valid selected revision first, then PreviousSave with at least one
    /// revision, then baseline versus current for everything else.
    /// </summary>
    private static (string OldText, string NewText, IReadOnlyList<Guid> OldIds, IReadOnlyList<Guid> NewIds) ResolveCompareSnapshots(
        string? baselineText,
        string currentText,
        IReadOnlyList<Guid> baselineLineIds,
        IReadOnlyList<Guid> currentLineIds,
        IReadOnlyList<EditTextRevisionRecord> revisions,
        EditHistoryCompareMode compareMode,
        int selectedRevisionIndex)
    {
        // A selection overrides the compare mode. Index 0 compares the baseline with revisions[0];
        // index 2 compares revisions[1] with revisions[2].
        if (selectedRevisionIndex >= 0 && selectedRevisionIndex < revisions.Count)
        {
            var selected = revisions[selectedRevisionIndex];
            // A null baseline is treated as empty text, paired with the caller's baselineLineIds.
            var oldText = selectedRevisionIndex == 0
                ? baselineText ?? string.Empty
                : revisions[selectedRevisionIndex - 1].SnapshotText;
            var oldIds = selectedRevisionIndex == 0
                ? baselineLineIds
                : LineIdJson.Deserialize(revisions[selectedRevisionIndex - 1].SnapshotLineIds);
            var newIds = LineIdJson.Deserialize(selected.SnapshotLineIds);
            return (oldText, selected.SnapshotText, oldIds, newIds);
        }

        // In PreviousSave mode, the view shows the most recent change: unsaved edits if there are
        // any, otherwise the last save.
        if (compareMode == EditHistoryCompareMode.PreviousSave && revisions.Count > 0)
        {
            // Unsaved edits are detected by comparing text only, so identical text with different
            // line IDs counts as unchanged.
            if (revisions[^1].SnapshotText != currentText)
            {
                var oldIds = LineIdJson.Deserialize(revisions[^1].SnapshotLineIds);
                return (revisions[^1].SnapshotText, currentText, oldIds, currentLineIds);
            }

            // The current text equals the last save, so the last save is compared with the one
            // before it.
            if (revisions.Count >= 2)
            {
                var oldIds = LineIdJson.Deserialize(revisions[^2].SnapshotLineIds);
                var newIds = LineIdJson.Deserialize(revisions[^1].SnapshotLineIds);
                return (revisions[^2].SnapshotText, revisions[^1].SnapshotText, oldIds, newIds);
            }

            // With exactly one revision, the old side is the baseline and the new side's IDs are
            // read from revisions[0].
            var baselineIds = LineIdJson.Deserialize(revisions[0].SnapshotLineIds);
            return (baselineText ?? string.Empty, revisions[0].SnapshotText, baselineLineIds, baselineIds);
        }

        // Covers every other mode, and also PreviousSave when there are no revisions at all.
        return (baselineText ?? string.Empty, currentText, baselineLineIds, currentLineIds);
    }

    /// <summary>
    /// Partitions RowChangeBuilder's output into two parts. The four removed-row kinds go into a
    /// list in the order they were produced. Every other change is keyed by LineId, so a later
    /// change for the same ID replaces an earlier one.
    /// </summary>
    private static LineChangeSet ResolveEditSegmentsByLine(
        IReadOnlyList<Guid> oldIds,
        string oldText,
        IReadOnlyList<Guid> newIds,
        string newText)
    {
        var rowChanges = RowChangeBuilder.Build(oldIds, oldText, newIds, newText);
        var editsById = new Dictionary<Guid, EditTextLineChangeRecord>();
        var standaloneRowChanges = new List<EditTextLineChangeRecord>();
        foreach (var change in rowChanges)
        {
            // Removed rows are rendered as standalone deleted lines, not edit diffs.
            if (IsUnifiedRowOperation(change.OperationKind))
                standaloneRowChanges.Add(change);
            else
                editsById[change.LineId] = change;
        }

        return new LineChangeSet
        {
            LinesById = editsById,
            RemovedChanges = standaloneRowChanges,
        };
    }

    /// <summary>
    /// Walks the new snapshot in order. Before each new line, it emits the pending removed rows
    /// whose old index lies below that line's old anchor. Example: old [A,B,C], new [A,C], B
    /// removed. At A (anchor 0), B's index 1 is not below 0, so nothing is emitted. At C (anchor
    /// 2), B is emitted with line number 2, giving A, B (deleted), C.
    /// </summary>
    private static List<EditHistoryLineInfo> BuildUnifiedLines(
        IReadOnlyList<Guid> oldIds,
        string oldText,
        IReadOnlyList<Guid> newIds,
        string newText,
        LineChangeSet changeSet)
    {
        var lines = new List<EditHistoryLineInfo>();
        // newLines is indexed by newIndex, so SplitLines must yield at least newIds.Count lines or
        // the loop throws.
        var oldLines = TextLineMap.SplitLines(oldText);
        var newLines = TextLineMap.SplitLines(newText);
        // Values are 0-based old positions. ToDictionary throws if an ID repeats in oldIds.
        var oldIndexById = oldIds.Select(static (id, i) => (id, i)).ToDictionary(static x => x.id, static x => x.i);
        // Zip stops at the shorter sequence, so IDs beyond the old text's line count get no text
        // entry and their text lookups fail.
        var oldTextById = oldIds.Zip(oldLines).ToDictionary(static x => x.First, static x => x.Second);
        var newIdSet = newIds.ToHashSet();

        // Removed rows that no longer exist in the new snapshot, ordered by their old position.
        var pendingRows = changeSet.RemovedChanges
            .Where(c => !newIdSet.Contains(c.LineId))
            .OrderBy(c => oldIndexById.GetValueOrDefault(c.LineId, int.MaxValue))
            .ToList();
        // pendingRows is sorted by old index, so this cursor only moves forward and each removed
        // row is emitted at most once.
        int pendingIdx = 0;
        // Old line IDs already consumed by a merged edit line
        var emittedPendingLines = new HashSet<Guid>();

        for (var newIndex = 0; newIndex < newIds.Count; newIndex++)
        {
            var lineId = newIds[newIndex];
            var newLineNumber = newIndex + 1;
            var newTextLine = newLines[newIndex];
            // Holds a 0-based old index, not a 1-based number; the drain below compares it against
            // 0-based old positions.
            var oldLineNumber = ResolveOldLineNumber(
                newIndex,
                lineId,
                newTextLine,
                oldIds,
                newIds,
                oldIndexById,
                oldTextById,
                oldIds.Count);

            // Emit pending removed rows that should appear BEFORE the current new line.
            while (pendingIdx < pendingRows.Count)
            {
                var pending = pendingRows[pendingIdx];
                // Rows whose old line was already consumed by a merged edit line are skipped
                // rather than shown again as deleted.
                if (emittedPendingLines.Contains(pending.LineId))
                {
                    pendingIdx++;
                    continue;
                }

                // Rows with no old position get int.MaxValue, which always hits the break, so the
                // +1 below never overflows; such rows wait for the tail loop.
                var insertAfterLineNumber = oldIndexById.GetValueOrDefault(pending.LineId, int.MaxValue);
                if (insertAfterLineNumber >= oldLineNumber)
                    break; // anchor is at or after current line — stop draining

                // Old index + 1 gives the row's 1-based position in the old snapshot.
                lines.Add(BuildStandaloneRowLine(pending, insertAfterLineNumber + 1));
                pendingIdx++;
            }

            // Becomes the 1-based old position when the line is found in the old snapshot by ID or
            // by exact text, otherwise the new line number. Example: a new line whose text matches
            // old line index 4 gets 5.
            var sourceLineNumber = ResolveInsertLineNumber(
                lineId,
                newTextLine,
                oldIds,
                oldIndexById,
                oldTextById,
                newLineNumber);

            if (changeSet.LinesById.TryGetValue(lineId, out var editRecord))
            {
                // Text from the old snapshot wins over the record's stored PreviousText when the
                // ID is present there.
                var previousText = oldTextById.GetValueOrDefault(lineId, editRecord.PreviousText);
                lines.Add(BuildEditedLine(lineId, newTextLine, sourceLineNumber, newLineNumber, editRecord, previousText));
                continue;
            }

            if (TryMergeInsertedLineIntoOldEdit(newIndex, lineId, newTextLine, oldIds, newIds, oldTextById, changeSet.LinesById, emittedPendingLines, out var mergedLine))
            {
                lines.Add(mergedLine);
                continue;
            }

            // A line with no change record is shown as unchanged, with segments built from its
            // plain text.
            lines.Add(new EditHistoryLineInfo
            {
                LineId = lineId,
                Text = newTextLine,
                SourceLineNumber = sourceLineNumber,
                CompareNewLineNumber = newLineNumber,
                LineKind = EditHistoryChangeKind.None,
                Segments = EditHistoryDiffSegment.FromText(newTextLine),
            });
        }

        // Emit remaining pending removed rows that weren't anchored before processing all new lines.
        while (pendingIdx < pendingRows.Count)
        {
            var pending = pendingRows[pendingIdx];
            if (emittedPendingLines.Contains(pending.LineId))
            {
                pendingIdx++;
                continue;
            }

            pendingIdx++;
            // Here a missing old position defaults to oldIds.Count, placing the row at
            // oldIds.Count + 1, just past the last old line.
            var insertAfterLineNumber = oldIndexById.GetValueOrDefault(pending.LineId, oldIds.Count);
            lines.Add(BuildStandaloneRowLine(pending, insertAfterLineNumber + 1));
        }

        return lines;
    }

    /// <summary>
    /// Returns a 0-based old index, trying three sources in order: the line's own ID, then exact
    /// text, then the first later new line that exists in the old snapshot. Example: old [A,B,C],
    /// new [A,X,C], X with unmatched text: the scan reaches C and returns 2. If nothing matches,
    /// the fallback is used.
    /// </summary>
    private static int ResolveOldLineNumber(
        int newIndex,
        Guid lineId,
        string newTextLine,
        IReadOnlyList<Guid> oldIds,
        IReadOnlyList<Guid> newIds,
        IReadOnlyDictionary<Guid, int> oldIndexById,
        IReadOnlyDictionary<Guid, string> oldTextById,
        int fallback)
    {
        if (oldIndexById.TryGetValue(lineId, out var oldIndex))
            return oldIndex;

        if (TryResolveOldIndexByText(newTextLine, oldIds, oldTextById, oldIndexById, out var textMatchedIndex))
            return textMatchedIndex;

        for (var i = newIndex; i < newIds.Count; i++)
            if (oldIndexById.TryGetValue(newIds[i], out var anchoredLine))
                return anchoredLine;

        return fallback;
    }

    /// <summary>
    /// Same lookup as ResolveOldLineNumber but 1-based, without the forward scan. The caller passes
    /// the old IDs as currentIds.
    /// </summary>
    private static int ResolveInsertLineNumber(
        Guid lineId,
        string currentText,
        IReadOnlyList<Guid> currentIds,
        IReadOnlyDictionary<Guid, int> oldIndexById,
        IReadOnlyDictionary<Guid, string> oldTextById,
        int fallback)
    {
        if (oldIndexById.TryGetValue(lineId, out var oldIndex))
            return oldIndex + 1;

        if (!TryResolveOldIndexByText(currentText, currentIds, oldTextById, oldIndexById, out var textMatchedIndex))
            return fallback;

        return textMatchedIndex + 1;
    }

    /// <summary>
    /// Returns the first ID, in list order, whose old text equals currentText exactly. Example: old
    /// texts ["x","","y","x"] with "x" yield 0. Empty text never matches, so blank lines are not
    /// tied to the first blank old line.
    /// </summary>
    private static bool TryResolveOldIndexByText(
        string currentText,
        IReadOnlyList<Guid> currentIds,
        IReadOnlyDictionary<Guid, string> oldTextById,
        IReadOnlyDictionary<Guid, int> oldIndexById,
        out int oldIndex)
    {
        oldIndex = 0;
        if (string.IsNullOrEmpty(currentText))
            return false;

        for (var i = 0; i < currentIds.Count; i++)
        {
            var id = currentIds[i];
            if (oldTextById.TryGetValue(id, out var text)
                && text == currentText
                && oldIndexById.TryGetValue(id, out oldIndex))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Succeeds only when all of these hold: the old row at the same position was removed from the
    /// new snapshot; the current row has an InsertRow or BeforeInsertRow record; and both texts are
    /// non-empty. In that case the removed row and the inserted row are shown as one edited line.
    /// </summary>
    private static bool TryMergeInsertedLineIntoOldEdit(
        int newIndex,
        Guid currentLineId,
        string currentText,
        IReadOnlyList<Guid> oldIds,
        IReadOnlyList<Guid> newIds,
        Dictionary<Guid, string> oldTextById,
        Dictionary<Guid, EditTextLineChangeRecord> editsById,
        HashSet<Guid> emittedPendingLines,
        out EditHistoryLineInfo mergedLine)
    {
        mergedLine = default!;
        // An insertion past the old snapshot's end has no old row at that position to pair with.
        if (newIndex >= oldIds.Count)
            return false;

        var previousLineId = oldIds[newIndex];
        if (previousLineId == currentLineId)
            return false;

        if (newIds.ToHashSet().Contains(previousLineId))
            return false;

        if (string.IsNullOrEmpty(currentText))
            return false;

        if (!editsById.TryGetValue(currentLineId, out var currentRow)
            || currentRow.OperationKind is not (RowChangeOperationKind.InsertRow or RowChangeOperationKind.BeforeInsertRow))
        {
            return false;
        }

        if (!oldTextById.TryGetValue(previousLineId, out var previousOldText) || string.IsNullOrEmpty(previousOldText))
            return false;

        // Diffs the removed row's old text against the inserted text. Its ID is then recorded so
        // the pending-row drain skips its standalone deleted row.
        var segments = TextDiffer2.Compute(previousOldText, currentText);
        emittedPendingLines.Add(previousLineId);

        mergedLine = new EditHistoryLineInfo
        {
            LineId = currentLineId,
            Text = TextFromSegments(segments, currentText),
            SourceLineNumber = newIndex + 1,
            CompareNewLineNumber = newIndex + 1,
            LineKind = EditHistoryChangeKind.Edit,
            Segments = segments,
        };
        return true;
    }

    /// <summary>
    /// Stored segments are used as-is. A diff is recomputed only for EditRow records with no stored
    /// segments; other kinds with none keep an empty list, and their Text falls back to
    /// currentText.
    /// </summary>
    private static EditHistoryLineInfo BuildEditedLine(
        Guid lineId,
        string currentText,
        int? sourceLineNumber,
        int? compareNewLineNumber,
        EditTextLineChangeRecord editRecord,
        string previousText)
    {
        var segments = LineChangeSegmentsJson.Deserialize(editRecord.SegmentsJson);
        if (segments.Count == 0 && editRecord.OperationKind == RowChangeOperationKind.EditRow)
            segments = TextDiffer2.Compute(previousText, currentText);

        return new EditHistoryLineInfo
        {
            LineId = lineId,
            Text = TextFromSegments(segments, currentText),
            SourceLineNumber = sourceLineNumber,
            CompareNewLineNumber = compareNewLineNumber,
            LineKind = ChangeKindFromOperation(editRecord.OperationKind),
            Segments = segments,
        };
    }

    /// <summary>
    /// Always yields a Delete line with no CompareNewLineNumber, because the row has no place in
    /// the new snapshot. Without stored segments, it gets a single Delete segment holding the
    /// previous text.
    /// </summary>
    private static EditHistoryLineInfo BuildStandaloneRowLine(EditTextLineChangeRecord change, int? lineNumber)
    {
        var segments = LineChangeSegmentsJson.Deserialize(change.SegmentsJson);
        if (segments.Count == 0)
            segments = new SingleItemList<EditHistoryDiffSegment>(new EditHistoryDiffSegment { Kind = EditHistoryDiffSegmentKind.Delete, Text = change.PreviousText });

        return new EditHistoryLineInfo
        {
            LineId = change.LineId,
            Text = TextFromSegments(segments, change.PreviousText),
            SourceLineNumber = lineNumber,
            LineKind = EditHistoryChangeKind.Delete,
            Segments = segments,
        };
    }

    /// <summary>
    /// EditRow, BeforeInsertRow and any kind not listed fall through to Edit.
    /// </summary>
    private static EditHistoryChangeKind ChangeKindFromOperation(RowChangeOperationKind kind)
    {
        return kind switch
        {
            RowChangeOperationKind.InsertRow or RowChangeOperationKind.SplitAfterRow => EditHistoryChangeKind.Insert,
            RowChangeOperationKind.DeleteRow or RowChangeOperationKind.MergeHeadRemoved or RowChangeOperationKind.MergeTailRemoved or RowChangeOperationKind.MergeMiddleRemoved => EditHistoryChangeKind.Delete,
            _ => EditHistoryChangeKind.Edit,
        };
    }

    /// <summary>
    /// These are the same four kinds that ChangeKindFromOperation maps to Delete; they are rendered
    /// as standalone rows instead of being keyed by ID.
    /// </summary>
    private static bool IsUnifiedRowOperation(RowChangeOperationKind kind)
    {
        return kind is RowChangeOperationKind.DeleteRow
            or RowChangeOperationKind.MergeHeadRemoved
            or RowChangeOperationKind.MergeTailRemoved
            or RowChangeOperationKind.MergeMiddleRemoved;
    }

    /// <summary>
    /// Concatenates every segment whatever its kind, so Delete-segment text is included in the
    /// line's Text.
    /// </summary>
    private static string TextFromSegments(IReadOnlyList<EditHistoryDiffSegment> segments, string fallbackText)
    {
        if (segments.Count > 0)
            return string.Concat(segments.Select(static s => s.Text));

        return fallbackText;
    }

    /// <summary>
    /// For each chosen revision, every change whose ID is on a displayed line becomes an entry on
    /// that line. Each entry lists all the display lines that revision touched. Entries accumulate
    /// across revisions, and lines with several entries are retargeted at the end.
    /// </summary>
    private static void AttachEditMetadata(
        List<EditHistoryLineInfo> lines,
        IReadOnlyList<EditTextRevisionRecord> revisions,
        IReadOnlyList<IReadOnlyList<EditTextLineChangeRecord>> lineChangesPerRevision,
        EditHistoryCompareMode compareMode,
        int selectedRevisionIndex)
    {
        // With no revisions or no change lists, the lines keep whatever Edits they already have.
        if (revisions.Count == 0 || lineChangesPerRevision.Count == 0)
            return;

        // Lines with Guid.Empty cannot receive entries; if an ID appears twice, the later line
        // wins.
        var lineIndexById = new Dictionary<Guid, int>();
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].LineId != Guid.Empty)
                lineIndexById[lines[i].LineId] = i;
        }

        // Only PreviousSave with a valid selection narrows this to one revision; otherwise every
        // revision that also has a change list is used.
        var revisionIndexes = compareMode == EditHistoryCompareMode.PreviousSave
            && selectedRevisionIndex >= 0
            && selectedRevisionIndex < revisions.Count
                ? new[] { selectedRevisionIndex }
                : Enumerable.Range(0, Math.Min(revisions.Count, lineChangesPerRevision.Count));

        foreach (var revisionIndex in revisionIndexes)
        {
            var revision = revisions[revisionIndex];
            var changes = lineChangesPerRevision[revisionIndex];
            var entriesByLine = lines.Select(static _ => new List<EditHistoryChangeEntry>()).ToList();

            foreach (var change in changes)
            {
                // Changes to rows that are not in the displayed lines are dropped.
                if (!lineIndexById.TryGetValue(change.LineId, out var lineIndex))
                    continue;

                // This first pass leaves occurrenceNumbers empty because the full set of touched
                // lines is only known after all changes are placed.
                var entry = BuildLegacyEntry(
                    entryIndex: revisionIndex,
                    displayLineNumber: lineIndex + 1,
                    revision,
                    ChangeKindFromOperation(change.OperationKind),
                    occurrenceNumbers: []);
                entriesByLine[lineIndex].Add(entry);
            }

            // Sorted 1-based line numbers that got at least one entry from this revision.
            var affectedLines = entriesByLine
                .Select(static (entries, i) => (entries, i))
                .Where(static pair => pair.entries.Count > 0)
                .Select(static pair => pair.i + 1)
                .OrderBy(static lineNumber => lineNumber)
                .ToList();

            for (var i = 0; i < entriesByLine.Count; i++)
            {
                for (var j = 0; j < entriesByLine[i].Count; j++)
                {
                    var entry = entriesByLine[i][j];
                    entriesByLine[i][j] = BuildLegacyEntry(
                        entry.EntryIndex,
                        entry.DisplayLineNumber,
                        revision,
                        entry.ChangeKind,
                        affectedLines);
                }
            }

            for (var i = 0; i < lines.Count; i++)
            {
                if (entriesByLine[i].Count == 0)
                    continue;

                // Appends rather than replaces, so a line's entries run in revision order.
                var edits = lines[i].Edits.ToList();
                edits.AddRange(entriesByLine[i]);
                lines[i] = WithEdits(lines[i], edits);
            }
        }

        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].Edits.Count <= 1)
                continue;

            // The line's 1-based display position is passed so that its entries can be retargeted
            // to it.
            lines[i] = WithEdits(lines[i], EditHistoryDiffBuilder.RetargetEntries(lines[i].Edits, i + 1));
        }
    }

    /// <summary>
    /// Lines are replaced with a fresh instance that copies the listed properties and swaps in the
    /// new Edits, rather than being mutated.
    /// </summary>
    private static EditHistoryLineInfo WithEdits(EditHistoryLineInfo line, IReadOnlyList<EditHistoryChangeEntry> edits)
    {
        return new EditHistoryLineInfo
        {
            LineId = line.LineId,
            Text = line.Text,
            SourceLineNumber = line.SourceLineNumber,
            CompareNewLineNumber = line.CompareNewLineNumber,
            LineKind = line.LineKind,
            Segments = line.Segments,
            Edits = edits,
        };
    }

    /// <summary>
    /// With an empty occurrence list, AffectedDisplayLines falls back to the entry's own line
    /// alone.
    /// </summary>
    private static EditHistoryChangeEntry BuildLegacyEntry(
        int entryIndex,
        int displayLineNumber,
        EditTextRevisionRecord revision,
        EditHistoryChangeKind changeKind,
        IReadOnlyList<int> occurrenceNumbers)
    {
        return new EditHistoryChangeEntry
        {
            EntryIndex = entryIndex,
            DisplayLineNumber = displayLineNumber,
            AffectedDisplayLines = occurrenceNumbers.Count > 0
                ? occurrenceNumbers
                : new SingleItemList<int>(displayLineNumber),
            ChangeKind = changeKind,
            Editor = revision.User,
            EditTime = ParseInstant(revision.SavedAt),
            RevisionSeq = revision.Seq,
            LineEditIndex = revision.Seq,
            LineEditCount = revision.Seq,
        };
    }

    /// <summary>
    /// Uses the overload that parses with the current culture; text it cannot parse yields null
    /// instead of throwing.
    /// </summary>
    private static DateTimeOffset? ParseInstant(string value)
    {
        return DateTimeOffset.TryParse(value, out var time) ? time : null;
    }

    /// <summary>
    /// LinesById holds non-removed changes keyed by line ID; RemovedChanges holds deleted and
    /// merged-away rows in the order RowChangeBuilder produced them.
    /// </summary>
    private sealed class LineChangeSet
    {
        public required Dictionary<Guid, EditTextLineChangeRecord> LinesById { get; init; }

        public required List<EditTextLineChangeRecord> RemovedChanges { get; init; }
    }
}
