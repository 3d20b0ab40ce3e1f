/*
 * Compares two snapshots of the same text, in which every line has a Guid id, and produces an
 * ordered list of row change records for edit history. Each snapshot's text is split into lines
 * that pair one-to-one with its id list. Lines are classified by id as added, removed or modified,
 * and two adjustment steps then handle ids replaced at the same position and lines that only slid
 * up. Four emission passes run in a fixed order: merges of a line with removed lines below it,
 * whole-line paste replacements under a moved id, runs of consecutive changed current lines
 * (possibly read as a split with inserted rows), and leftover removals. The passes share one
 * consumed set, so a line handled by an earlier pass is skipped by later ones, and one counter
 * numbers the records in the order they are added.
 */
using Bindings;
using Peltebex.ProofMate.Features.EditHistory;
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// Stateless: each call to Build creates its own maps, sets and record list, so no state is shared
/// between calls.
/// </summary>
public static class RowChangeBuilder
{
    /// <summary>
    /// Builds row-level changes between two history snapshots.
    /// </summary>
    public static IReadOnlyList<EditTextLineChangeRecord> Build(
        IReadOnlyList<Guid> previousLineIds,
        string previousText,
        IReadOnlyList<Guid> currentLineIds,
        string currentText)
    {
        // Each snapshot's text is split into lines that must line up with its id list; the id at
        // position i names the line at position i.
        string[] previousLines = TextLineMap.SplitLines(previousText);
        string[] currentLines = TextLineMap.SplitLines(currentText);

        // Throws InvalidOperationException when either id list and its split lines differ in
        // length, before any map is built, since every later lookup relies on that pairing.
        ValidateLineCounts(previousLineIds, previousLines, currentLineIds, currentLines);

        // Id-to-text lookups for each snapshot; if an id appeared twice in a list, the text at its
        // later position would win.
        Dictionary<Guid, string> previousMap = BuildLineMap(previousLineIds, previousLines);
        Dictionary<Guid, string> currentMap = BuildLineMap(currentLineIds, currentLines);

        HashSet<Guid> previousSet = previousLineIds.ToHashSet();
        HashSet<Guid> currentSet = currentLineIds.ToHashSet();

        // For each id, the id just above it in that snapshot, or null for the first line; lines
        // still present take their neighbour from the current order, and removed lines take it
        // from the previous order.
        Dictionary<Guid, Guid?> currentPrevLineIdByLine = BuildPrevLineMap(currentLineIds);
        Dictionary<Guid, Guid?> previousPrevLineIdByLine = BuildPrevLineMap(previousLineIds);

        // One classified change per affected id; ids whose text is unchanged get no entry and
        // never produce a record.
        Dictionary<Guid, RawChange> rawByLine = BuildRawChangesInternal(
            previousLineIds,
            currentLineIds,
            previousMap,
            currentMap,
            previousSet,
            currentSet);

        // Shared by all four passes below: an id added here by one pass is skipped by the passes
        // after it.
        HashSet<Guid> consumed = [];
        List<EditTextLineChangeRecord> records = [];
        // Threaded through each pass and returned, so ChangeIndex numbers the records 0, 1, 2… in
        // the order they are added.
        int changeIndex = 0;

        // The order matters: merges and paste replacements claim their lines first, the run pass
        // then groups whatever changed current lines remain, and the last pass picks up removed
        // lines that no merge took.
        changeIndex = EmitMergeGroups(
            records,
            changeIndex,
            previousLineIds,
            previousMap,
            currentSet,
            rawByLine,
            currentPrevLineIdByLine,
            previousPrevLineIdByLine,
            consumed);

        changeIndex = EmitReusedLineIdPasteReplacements(
            records,
            changeIndex,
            previousLineIds,
            currentLineIds,
            rawByLine,
            currentPrevLineIdByLine,
            consumed);

        changeIndex = EmitCurrentRuns(
            records,
            changeIndex,
            currentLineIds,
            currentLines,
            previousMap,
            rawByLine,
            currentPrevLineIdByLine,
            consumed);

        changeIndex = EmitRemainingRemoved(
            records,
            changeIndex,
            previousLineIds,
            rawByLine,
            previousPrevLineIdByLine,
            consumed);

        return records;
    }

    /// <summary>
    /// Finds a previous line that still exists but was modified and is directly followed, in the
    /// previous order, by removed lines, and records this as those lines being merged into it. For
    /// A 'Hello wor' followed by removed B 'ld!', with A now 'Hello world!', A gets
    /// MergeMiddlePrefix and B gets MergeMiddleRemoved, provided the endpoint diff succeeds.
    /// </summary>
    private static int EmitMergeGroups(
        List<EditTextLineChangeRecord> records,
        int changeIndex,
        IReadOnlyList<Guid> previousLineIds,
        Dictionary<Guid, string> previousMap,
        HashSet<Guid> currentSet,
        Dictionary<Guid, RawChange> rawByLine,
        Dictionary<Guid, Guid?> prevLineIdByLine,
        Dictionary<Guid, Guid?> previousPrevLineIdByLine,
        HashSet<Guid> consumed)
    {
        for (int i = 0; i < previousLineIds.Count; i++)
        {
            Guid anchorId = previousLineIds[i];
            if (consumed.Contains(anchorId))
            {
                continue;
            }

            // Only a Modified line can anchor a merge; removed, added and unchanged lines are
            // passed over.
            if (!rawByLine.TryGetValue(anchorId, out RawChange? anchorRaw) ||
                anchorRaw.Kind != RawKind.Modified)
            {
                continue;
            }

            List<Guid> removedGroup = [];
            int j = i + 1;
            // The group stops at the first following line that is still in the current snapshot or
            // is not a removal, so it covers one contiguous block of removed lines.
            while (j < previousLineIds.Count)
            {
                Guid candidateId = previousLineIds[j];
                if (currentSet.Contains(candidateId))
                {
                    break;
                }

                if (!rawByLine.TryGetValue(candidateId, out RawChange? candidateRaw) ||
                    candidateRaw.Kind != RawKind.Removed)
                {
                    break;
                }

                removedGroup.Add(candidateId);
                j++;
            }

            // A modified line with no removed line directly below it is left for the later passes.
            if (removedGroup.Count == 0)
            {
                continue;
            }

            string startText = previousMap[anchorId];
            string endText = previousMap[removedGroup[^1]];
            // The anchor's old text and the last removed line's old text are diffed against the
            // anchor's new text; if TextDiffer2 gives no result, nothing is recorded and all these
            // lines fall through to later passes.
            if (!TextDiffer2.TryGetRangeDiffSegmentsFromEndpoints(startText, endText, anchorRaw.CurrentText, out IReadOnlyList<EditHistoryDiffSegment>? mergeSegments))
            {
                continue;
            }

            // Deleted and inserted text are whatever follows the shared start of the anchor's old
            // and new text, ignoring the removed lines; in the example above the shared start is
            // 'Hello wor', so deleted is empty and inserted is 'ld!'.
            string commonPrefix = LongestCommonPrefix(startText, anchorRaw.CurrentText);
            string deletedText = startText[commonPrefix.Length..];
            string insertedText = anchorRaw.CurrentText[commonPrefix.Length..];

            // The anchor is still in the current snapshot, so its neighbour comes from the current
            // order and the direct indexer finds it.
            records.Add(CreateRecord(
                changeIndex++,
                anchorId,
                prevLineIdByLine[anchorId],
                RowChangeOperationKind.MergeMiddlePrefix,
                anchorRaw.PreviousText,
                anchorRaw.CurrentText,
                insertedText,
                deletedText,
                mergeSegments));

            consumed.Add(anchorId);

            // Removed lines are no longer in the current snapshot, so their neighbour comes from
            // the previous order; each one gets a delete segment holding its full old text.
            foreach (Guid removedId in removedGroup)
            {
                RawChange removedRaw = rawByLine[removedId];
                // Only the last removed line of the group repeats the anchor's inserted text as
                // its current and inserted text; earlier lines carry empty strings.
                bool isLast = removedId == removedGroup[^1];
                IReadOnlyList<EditHistoryDiffSegment> removedSegments = BuildDeleteSegments(removedRaw.PreviousText);

                records.Add(CreateRecord(
                    changeIndex++,
                    removedId,
                    previousPrevLineIdByLine.GetValueOrDefault(removedId),
                    RowChangeOperationKind.MergeMiddleRemoved,
                    removedRaw.PreviousText,
                    currentText: isLast ? insertedText : string.Empty,
                    insertedText: isLast ? insertedText : string.Empty,
                    deletedText: removedRaw.PreviousText,
                    removedSegments));

                consumed.Add(removedId);
            }
        }

        return changeIndex;
    }

    /// <summary>
    /// Walks the current order and cuts it into maximal runs of consecutive lines that have a
    /// change entry and are not yet consumed; an unchanged or consumed line ends a run. Each run is
    /// passed to EmitRun together with its texts.
    /// </summary>
    private static int EmitCurrentRuns(
        List<EditTextLineChangeRecord> records,
        int changeIndex,
        IReadOnlyList<Guid> currentLineIds,
        string[] currentLines,
        Dictionary<Guid, string> previousMap,
        Dictionary<Guid, RawChange> rawByLine,
        Dictionary<Guid, Guid?> prevLineIdByLine,
        HashSet<Guid> consumed)
    {
        int start = 0;
        while (start < currentLineIds.Count)
        {
            Guid lineId = currentLineIds[start];
            if (consumed.Contains(lineId) || !rawByLine.ContainsKey(lineId))
            {
                start++;
                continue;
            }

            // The scan starts at start, which has already passed the test above, so every run has
            // at least one line.
            int endExclusive = start;
            while (endExclusive < currentLineIds.Count &&
                   rawByLine.ContainsKey(currentLineIds[endExclusive]) &&
                   !consumed.Contains(currentLineIds[endExclusive]))
            {
                endExclusive++;
            }

            List<Guid> runIds = currentLineIds.Skip(start).Take(endExclusive - start).ToList();
            // Texts come from the same positions in the current split, so runTexts[k] stays
            // aligned with runIds[k].
            string[] runTexts = runIds.Select((_, i) => currentLines[start + i]).ToArray();

            changeIndex = EmitRun(
                records,
                changeIndex,
                runIds,
                runTexts,
                previousMap,
                rawByLine,
                prevLineIdByLine,
                consumed);

            start = endExclusive;
        }

        return changeIndex;
    }

    /// <summary>
    /// Decides how a run of consecutive changed current lines is recorded. A single line, or a run
    /// that cannot be read as one modified line split around inserted rows, is recorded line by
    /// line through EmitSingle. Otherwise the single modified line becomes the anchor, and the
    /// split pattern chooses the emitter. A run with several modified lines may first be cut in
    /// two, and each part is handled recursively.
    /// </summary>
    private static int EmitRun(
        List<EditTextLineChangeRecord> records,
        int changeIndex,
        IReadOnlyList<Guid> runIds,
        string[] runTexts,
        Dictionary<Guid, string> previousMap,
        Dictionary<Guid, RawChange> rawByLine,
        Dictionary<Guid, Guid?> prevLineIdByLine,
        HashSet<Guid> consumed)
    {
        if (runIds.Count == 1)
        {
            Guid onlyId = runIds[0];
            RawChange raw = rawByLine[onlyId];
            consumed.Add(onlyId);
            return EmitSingle(records, changeIndex, onlyId, raw, prevLineIdByLine[onlyId]);
        }

        // Keeps each modified line together with its position in the run, because the split
        // emitters need the anchor's index into runTexts.
        List<(Guid Id, int Index, RawChange Raw)> modified = runIds
            .Select((id, index) => (Id: id, Index: index, Raw: rawByLine[id]))
            .Where(x => x.Raw.Kind == RawKind.Modified)
            .ToList();

        if (modified.Count > 1)
        {
            // Returns the length of the shortest leading part that ends at a modified line and
            // reads as a split, or 0; the cut is taken only if at least one line remains after it.
            int splitLen = TryFindSplitGroupLength(runIds, runTexts, rawByLine, previousMap);
            if (splitLen > 1 && splitLen < runIds.Count)
            {
                changeIndex = EmitRun(records, changeIndex, runIds.Take(splitLen).ToList(), runTexts[..splitLen], previousMap, rawByLine, prevLineIdByLine, consumed);
                changeIndex = EmitRun(records, changeIndex, runIds.Skip(splitLen).ToList(), runTexts[splitLen..], previousMap, rawByLine, prevLineIdByLine, consumed);
                return changeIndex;
            }
        }

        // With no modified line (only inserts), or with several modified lines that could not be
        // cut, no split reading applies, so each line is recorded on its own.
        if (modified.Count != 1)
        {
            foreach (Guid id in runIds)
            {
                consumed.Add(id);
                changeIndex = EmitSingle(records, changeIndex, id, rawByLine[id], prevLineIdByLine[id]);
            }

            return changeIndex;
        }

        (Guid anchorId, int anchorIndex, RawChange anchorRaw) = modified[0];
        string previousText = anchorRaw.PreviousText;
        // A Modified entry for an id that did not exist before comes from
        // CoalesceSamePositionReplacements; such a line never becomes a split anchor.
        if (!previousMap.TryGetValue(anchorId, out _))
        {
            foreach (Guid id in runIds)
            {
                consumed.Add(id);
                changeIndex = EmitSingle(records, changeIndex, id, rawByLine[id], prevLineIdByLine[id]);
            }

            return changeIndex;
        }

        // If the anchor's edit is fully covered by its kept start and end, or the anchor sits last
        // below an unrelated row, the inserted rows and the anchor's edit are recorded separately.
        if (IsIndependentInsertAndEdit(previousText, anchorRaw.CurrentText, runTexts, anchorIndex))
        {
            foreach (Guid id in runIds)
            {
                consumed.Add(id);
                changeIndex = EmitSingle(records, changeIndex, id, rawByLine[id], prevLineIdByLine[id]);
            }

            return changeIndex;
        }

        // Null when the run matches no split shape for this anchor; every line is then recorded on
        // its own.
        SplitPattern? pattern = ClassifySplitPattern(previousText, runTexts, anchorIndex);
        if (pattern is null)
        {
            foreach (Guid id in runIds)
            {
                consumed.Add(id);
                changeIndex = EmitSingle(records, changeIndex, id, rawByLine[id], prevLineIdByLine[id]);
            }

            return changeIndex;
        }

        // The default branch is not reached, because each SplitPattern value has its own case.
        switch (pattern.Value)
        {
            case SplitPattern.AfterInsert:
                return EmitAfterInsertRun(records, changeIndex, runIds, runTexts, previousText, anchorId, anchorIndex, prevLineIdByLine, consumed);
            case SplitPattern.BeforeInsert:
                return EmitBeforeInsertRun(records, changeIndex, runIds, runTexts, previousText, anchorId, anchorIndex, prevLineIdByLine, consumed);
            case SplitPattern.Middle:
                return EmitMiddleSplitRun(records, changeIndex, runIds, runTexts, previousText, anchorId, anchorIndex, prevLineIdByLine, consumed);
            default:
                return changeIndex;
        }
    }

    /// <summary>
    /// Records a modified first line that kept its old start, with new rows after it. For old 'abc'
    /// now 'abcd' followed by a row 'new', the anchor gets AfterInsertRow with inserted 'd' and
    /// deleted '', and 'new' gets InsertRow with its whole text.
    /// </summary>
    private static int EmitAfterInsertRun(
        List<EditTextLineChangeRecord> records,
        int changeIndex,
        IReadOnlyList<Guid> runIds,
        string[] runTexts,
        string baseline,
        Guid anchorId,
        int anchorIndex,
        Dictionary<Guid, Guid?> prevLineIdByLine,
        HashSet<Guid> consumed)
    {
        string common = LongestCommonPrefix(baseline, runTexts[anchorIndex]);
        string inserted = runTexts[anchorIndex][common.Length..];
        string deleted = baseline[common.Length..];
        // If nothing of the old text was lost after the shared start, segments are built from the
        // kept start and the appended tail; otherwise a full character diff of the old and new
        // anchor text is used.
        IReadOnlyList<EditHistoryDiffSegment> anchorSegments = deleted.Length == 0
            ? TextDiffer2.BuildRangeInsertAndDeleteSegments(common, inserted)
            : TextDiffer2.BuildDiffSegments(baseline, runTexts[anchorIndex]);

        records.Add(CreateRecord(
            changeIndex++,
            anchorId,
            prevLineIdByLine[anchorId],
            RowChangeOperationKind.AfterInsertRow,
            previousText: baseline,
            currentText: runTexts[anchorIndex],
            insertedText: inserted,
            deletedText: deleted,
            anchorSegments));

        consumed.Add(anchorId);

        // Every other row of the run is new text, recorded as a full insertion after the anchor's
        // record, in run order.
        for (int i = 0; i < runIds.Count; i++)
        {
            if (i == anchorIndex)
            {
                continue;
            }

            Guid lineId = runIds[i];
            consumed.Add(lineId);
            records.Add(CreateRecord(
                changeIndex++,
                lineId,
                prevLineIdByLine[lineId],
                RowChangeOperationKind.InsertRow,
                previousText: string.Empty,
                currentText: runTexts[i],
                insertedText: runTexts[i],
                deletedText: string.Empty,
                TextDiffer2.CreateInsertSegments(runTexts[i])));
        }

        return changeIndex;
    }

    /// <summary>
    /// Records new rows typed above a line whose old ending survives on the anchor. For old 'end'
    /// and rows '', 'new', 'xend' with the anchor last, the kept ending is 'end' and the anchor's
    /// new prefix is 'x'. Row 0 gets InsertRow, row 1 BeforeInsertRow, and row 2 SplitAfterRow
    /// inserting 'x'.
    /// </summary>
    private static int EmitBeforeInsertRun(
        List<EditTextLineChangeRecord> records,
        int changeIndex,
        IReadOnlyList<Guid> runIds,
        string[] runTexts,
        string baseline,
        Guid anchorId,
        int anchorIndex,
        Dictionary<Guid, Guid?> prevLineIdByLine,
        HashSet<Guid> consumed)
    {
        string suffix = LongestCommonSuffix(baseline, runTexts[anchorIndex]);
        string anchorCurrent = runTexts[anchorIndex];
        // The anchor's inserted text is everything before the kept ending; its deleted text is
        // recorded as empty even when old text before that ending is gone.
        string anchorPrefix = suffix.Length > 0 && anchorCurrent.EndsWith(suffix, StringComparison.Ordinal)
            ? anchorCurrent[..^suffix.Length]
            : anchorCurrent;

        // Finds the first non-empty row above the anchor; if every row above is empty, or the
        // anchor is row 0, this stops at the anchor and no row is marked BeforeInsertRow.
        int firstNonEmpty = 0;
        while (firstNonEmpty < anchorIndex && string.IsNullOrEmpty(runTexts[firstNonEmpty]))
        {
            firstNonEmpty++;
        }

        // Every row is consumed here, the anchor included, and records follow run order.
        for (int i = 0; i < runIds.Count; i++)
        {
            Guid lineId = runIds[i];
            consumed.Add(lineId);

            if (i == anchorIndex)
            {
                records.Add(CreateRecord(
                    changeIndex++,
                    lineId,
                    prevLineIdByLine[lineId],
                    RowChangeOperationKind.SplitAfterRow,
                    previousText: baseline,
                    currentText: anchorCurrent,
                    insertedText: anchorPrefix,
                    deletedText: string.Empty,
                    TextDiffer2.BuildInsertAndKeepSuffixSegments(anchorPrefix, suffix)));
                continue;
            }

            if (i == firstNonEmpty)
            {
                records.Add(CreateRecord(
                    changeIndex++,
                    lineId,
                    prevLineIdByLine[lineId],
                    RowChangeOperationKind.BeforeInsertRow,
                    previousText: string.Empty,
                    currentText: runTexts[i],
                    insertedText: runTexts[i],
                    deletedText: string.Empty,
                    TextDiffer2.CreateInsertSegments(runTexts[i])));
            }
            else
            {
                records.Add(CreateRecord(
                    changeIndex++,
                    lineId,
                    prevLineIdByLine[lineId],
                    RowChangeOperationKind.InsertRow,
                    previousText: string.Empty,
                    currentText: runTexts[i],
                    insertedText: runTexts[i],
                    deletedText: string.Empty,
                    TextDiffer2.CreateInsertSegments(runTexts[i])));
            }
        }

        return changeIndex;
    }

    /// <summary>
    /// Records one old line split into a first and a last row, with optional rows between: the
    /// first row keeps the old start and the last keeps the old end. For old 'hello world' with
    /// rows 'hello!', 'big', 'world', the kept start is 'hello' and the kept end is 'world'. The
    /// anchor gets SplitBeforeRow inserting '!', 'big' gets InsertRow, and the last row gets
    /// SplitAfterRow inserting ''.
    /// </summary>
    private static int EmitMiddleSplitRun(
        List<EditTextLineChangeRecord> records,
        int changeIndex,
        IReadOnlyList<Guid> runIds,
        string[] runTexts,
        string baseline,
        Guid anchorId,
        int anchorIndex,
        Dictionary<Guid, Guid?> prevLineIdByLine,
        HashSet<Guid> consumed)
    {
        // The start is matched against the first row and the end against the last row; the anchor
        // is the first row here, because ClassifySplitPattern returns Middle only for anchorIndex
        // 0.
        string commonPrefix = LongestCommonPrefix(baseline, runTexts[0]);
        string commonSuffix = LongestCommonSuffix(baseline, runTexts[^1]);

        string anchorInsert = runTexts[0][commonPrefix.Length..];
        string lastCurrent = runTexts[^1];
        string lastPrefix = commonSuffix.Length > 0 && lastCurrent.EndsWith(commonSuffix, StringComparison.Ordinal)
            ? lastCurrent[..^commonSuffix.Length]
            : lastCurrent;

        records.Add(CreateRecord(
            changeIndex++,
            anchorId,
            prevLineIdByLine[anchorId],
            RowChangeOperationKind.SplitBeforeRow,
            previousText: baseline,
            currentText: runTexts[anchorIndex],
            insertedText: anchorInsert,
            deletedText: string.Empty,
            TextDiffer2.BuildRangeInsertAndDeleteSegments(commonPrefix, anchorInsert)));

        consumed.Add(anchorId);

        for (int i = 0; i < runIds.Count; i++)
        {
            // The anchor and the last row get their own records; only the rows between them are
            // plain insertions.
            if (i == anchorIndex || i == runIds.Count - 1)
            {
                continue;
            }

            Guid lineId = runIds[i];
            consumed.Add(lineId);
            records.Add(CreateRecord(
                changeIndex++,
                lineId,
                prevLineIdByLine[lineId],
                RowChangeOperationKind.InsertRow,
                string.Empty,
                runTexts[i],
                runTexts[i],
                string.Empty,
                TextDiffer2.CreateInsertSegments(runTexts[i])));
        }

        // ClassifySplitPattern requires at least two rows, so for a Middle run the last row is
        // never the anchor; it is recorded with an empty previous text and only the part before
        // the kept ending as inserted text.
        if (runIds.Count > 1)
        {
            Guid lastId = runIds[^1];
            if (!consumed.Contains(lastId))
            {
                consumed.Add(lastId);
                records.Add(CreateRecord(
                    changeIndex++,
                    lastId,
                    prevLineIdByLine[lastId],
                    RowChangeOperationKind.SplitAfterRow,
                    previousText: string.Empty,
                    currentText: lastCurrent,
                    insertedText: lastPrefix,
                    deletedText: string.Empty,
                    TextDiffer2.BuildInsertAndKeepSuffixSegments(lastPrefix, commonSuffix)));
            }
        }

        return changeIndex;
    }

    /// <summary>
    /// Records one change without any grouping and returns the advanced index: additions become
    /// InsertRow, removals become DeleteRow, and modifications become EditRow unless one side is
    /// empty.
    /// </summary>
    private static int EmitSingle(
        List<EditTextLineChangeRecord> records,
        int changeIndex,
        Guid lineId,
        RawChange raw,
        Guid? prevLineId)
    {
        switch (raw.Kind)
        {
            case RawKind.Added:
                records.Add(CreateRecord(
                    changeIndex++,
                    lineId,
                    prevLineId,
                    RowChangeOperationKind.InsertRow,
                    raw.PreviousText,
                    raw.CurrentText,
                    raw.CurrentText,
                    string.Empty,
                    TextDiffer2.CreateInsertSegments(raw.CurrentText)));
                break;
            case RawKind.Removed:
                records.Add(CreateRecord(
                    changeIndex++,
                    lineId,
                    prevLineId,
                    RowChangeOperationKind.DeleteRow,
                    raw.PreviousText,
                    string.Empty,
                    string.Empty,
                    raw.PreviousText,
                    BuildDeleteSegments(raw.PreviousText)));
                break;
            case RawKind.Modified:
                // A line cleared to empty is recorded with InsertRow kind, its old text as deleted
                // text and an empty insert segment; a line that was empty before and now has text
                // is recorded as a plain insertion of the new text.
                if (string.IsNullOrEmpty(raw.CurrentText))
                {
                    records.Add(CreateRecord(
                        changeIndex++,
                        lineId,
                        prevLineId,
                        RowChangeOperationKind.InsertRow,
                        raw.PreviousText,
                        string.Empty,
                        string.Empty,
                        raw.PreviousText,
                        TextDiffer2.CreateInsertSegments(string.Empty)));
                }
                else if (string.IsNullOrEmpty(raw.PreviousText))
                {
                    records.Add(CreateRecord(
                        changeIndex++,
                        lineId,
                        prevLineId,
                        RowChangeOperationKind.InsertRow,
                        raw.PreviousText,
                        raw.CurrentText,
                        raw.CurrentText,
                        string.Empty,
                        TextDiffer2.CreateInsertSegments(raw.CurrentText)));
                }
                else
                {
                    // When both sides are non-empty, the character diff supplies the segments, and
                    // the inserted and deleted text are joined from all of its insert and delete
                    // pieces.
                    IReadOnlyList<EditHistoryDiffSegment> segments = TextDiffer2.BuildDiffSegments(raw.PreviousText, raw.CurrentText);
                    (string? insertedText, string? deletedText) = ExtractInsertedDeleted(segments);
                    records.Add(CreateRecord(
                        changeIndex++,
                        lineId,
                        prevLineId,
                        RowChangeOperationKind.EditRow,
                        raw.PreviousText,
                        raw.CurrentText,
                        insertedText,
                        deletedText,
                        segments));
                }

                break;
        }

        return changeIndex;
    }

    /// <summary>
    /// Finds a line id that moved to a later position while a new non-empty line took its old
    /// position, and whose text was wholly replaced. Such a line is recorded as a DeleteRow of its
    /// old text followed by an InsertRow of its new text, both under the same id and with the
    /// current neighbour. The new line at the old position is left for EmitCurrentRuns.
    /// </summary>
    private static int EmitReusedLineIdPasteReplacements(
        List<EditTextLineChangeRecord> records,
        int changeIndex,
        IReadOnlyList<Guid> previousLineIds,
        IReadOnlyList<Guid> currentLineIds,
        Dictionary<Guid, RawChange> rawByLine,
        Dictionary<Guid, Guid?> prevLineIdByLine,
        HashSet<Guid> consumed)
    {
        for (int i = 0; i < currentLineIds.Count; i++)
        {
            Guid lineId = currentLineIds[i];
            if (consumed.Contains(lineId))
            {
                continue;
            }

            if (!rawByLine.TryGetValue(lineId, out RawChange? raw) ||
                raw.Kind != RawKind.Modified)
            {
                continue;
            }

            // For previous A 'foo' and current N 'bar', A 'xyz', A moved from position 0 to 1 and
            // N was added at 0, so A qualifies if the diff of 'foo' and 'xyz' keeps no equal text.
            if (!IsLineIdReplacedByPasteAtSameIndex(lineId, i, previousLineIds, currentLineIds, rawByLine))
            {
                continue;
            }

            if (!IsWholeLinePasteReplacement(raw.PreviousText, raw.CurrentText))
            {
                continue;
            }

            consumed.Add(lineId);

            records.Add(CreateRecord(
                changeIndex++,
                lineId,
                prevLineIdByLine[lineId],
                RowChangeOperationKind.DeleteRow,
                raw.PreviousText,
                string.Empty,
                string.Empty,
                raw.PreviousText,
                BuildDeleteSegments(raw.PreviousText)));

            records.Add(CreateRecord(
                changeIndex++,
                lineId,
                prevLineIdByLine[lineId],
                RowChangeOperationKind.InsertRow,
                string.Empty,
                raw.CurrentText,
                raw.CurrentText,
                string.Empty,
                TextDiffer2.CreateInsertSegments(raw.CurrentText)));
        }

        return changeIndex;
    }

    /// <summary>
    /// True only when the id's first position in the previous list also exists in the current list,
    /// the id now sits further down, and the line now at its old position is a different, newly
    /// added, non-empty line.
    /// </summary>
    private static bool IsLineIdReplacedByPasteAtSameIndex(
        Guid lineId,
        int currentIndex,
        IReadOnlyList<Guid> previousLineIds,
        IReadOnlyList<Guid> currentLineIds,
        Dictionary<Guid, RawChange> rawByLine)
    {
        int previousIndex = IndexOfLineId(previousLineIds, lineId);
        if (previousIndex < 0 ||
            previousIndex >= currentLineIds.Count ||
            previousLineIds[previousIndex] != lineId ||
            currentIndex <= previousIndex)
        {
            return false;
        }

        // The id now at the old position must have an Added entry; a line that was only reordered,
        // or a new id rewritten to Modified by the coalescing step, does not qualify.
        Guid currentOccupant = currentLineIds[previousIndex];
        if (currentOccupant == lineId)
        {
            return false;
        }

        return rawByLine.TryGetValue(currentOccupant, out RawChange? raw) &&
               raw.Kind == RawKind.Added &&
               !string.IsNullOrEmpty(raw.CurrentText);
    }

    /// <summary>
    /// True when both texts are non-empty, they differ, and their character diff contains no
    /// non-empty Equal segment, so no stretch of the old text is kept in the new one.
    /// </summary>
    private static bool IsWholeLinePasteReplacement(string previous, string current)
    {
        if (string.IsNullOrEmpty(previous) || string.IsNullOrEmpty(current) || previous == current)
        {
            return false;
        }

        return !TextDiffer2.BuildDiffSegments(previous, current)
            .Any(segment => segment.Kind == EditHistoryDiffSegmentKind.Equal && segment.Text.Length > 0);
    }

    /// <summary>
    /// Last pass: every removed line not already taken by a merge group becomes a DeleteRow, in
    /// previous order, with its neighbour from the previous order; modified and added lines are
    /// ignored here.
    /// </summary>
    private static int EmitRemainingRemoved(
        List<EditTextLineChangeRecord> records,
        int changeIndex,
        IReadOnlyList<Guid> previousLineIds,
        Dictionary<Guid, RawChange> rawByLine,
        Dictionary<Guid, Guid?> previousPrevLineIdByLine,
        HashSet<Guid> consumed)
    {
        foreach (Guid lineId in previousLineIds)
        {
            if (consumed.Contains(lineId))
            {
                continue;
            }

            if (!rawByLine.TryGetValue(lineId, out RawChange? raw) || raw.Kind != RawKind.Removed)
            {
                continue;
            }

            consumed.Add(lineId);
            records.Add(CreateRecord(
                changeIndex++,
                lineId,
                previousPrevLineIdByLine.GetValueOrDefault(lineId),
                RowChangeOperationKind.DeleteRow,
                raw.PreviousText,
                string.Empty,
                string.Empty,
                raw.PreviousText,
                BuildDeleteSegments(raw.PreviousText)));
        }

        return changeIndex;
    }

    /// <summary>
    /// Scans the run for the first modified line that existed before and whose leading part of the
    /// run, ending at that line, classifies as a split; returns that part's length, or 0. With the
    /// line last in its slice, ClassifySplitPattern gives BeforeInsert when its old and new text
    /// share a non-empty ending. Index 0 never qualifies, since a one-row slice is rejected. For
    /// rows 'new', 'xend' with old text 'end', the result is 2.
    /// </summary>
    private static int TryFindSplitGroupLength(
        IReadOnlyList<Guid> runIds,
        string[] runTexts,
        Dictionary<Guid, RawChange> rawByLine,
        Dictionary<Guid, string> previousMap)
    {
        for (int i = 0; i < runIds.Count; i++)
        {
            if (!rawByLine.TryGetValue(runIds[i], out RawChange? raw) || raw.Kind != RawKind.Modified)
            {
                continue;
            }

            if (!previousMap.ContainsKey(runIds[i]))
            {
                continue;
            }

            SplitPattern? pattern = ClassifySplitPattern(raw.PreviousText, runTexts[..(i + 1)], anchorIndex: i);
            if (pattern is not null)
            {
                return i + 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// Chooses how a run can be read around its anchor by comparing the anchor's old text with the
    /// start of the first row and the end of the last row. An anchor in last position with a shared
    /// ending gives BeforeInsert, and any other anchor not in first position gives null. With the
    /// anchor first: a shared ending on the last row that the first row lacks gives Middle,
    /// otherwise a shared start gives AfterInsert, otherwise a shared ending gives BeforeInsert.
    /// </summary>
    private static SplitPattern? ClassifySplitPattern(string baseline, string[] runTexts, int anchorIndex)
    {
        // Fewer than two rows, or an old text that was empty, never counts as a split.
        if (runTexts.Length < 2 || string.IsNullOrEmpty(baseline))
        {
            return null;
        }

        string first = runTexts[0];
        string last = runTexts[^1];
        string commonPrefix = LongestCommonPrefix(baseline, first);
        string commonSuffix = LongestCommonSuffix(baseline, last);

        if (anchorIndex == runTexts.Length - 1 &&
            commonSuffix.Length > 0 &&
            last.EndsWith(commonSuffix, StringComparison.Ordinal))
        {
            return SplitPattern.BeforeInsert;
        }

        if (anchorIndex != 0)
        {
            return null;
        }

        // Old 'hello world' with rows 'hello', 'world' shares the ending 'world' with the last
        // row, and 'hello' does not end with it, so this is Middle; old 'abc' with rows 'abcd',
        // 'new' shares no ending and falls through to AfterInsert.
        if (commonSuffix.Length > 0 &&
            last.EndsWith(commonSuffix, StringComparison.Ordinal) &&
            !first.EndsWith(commonSuffix, StringComparison.Ordinal) &&
            runTexts.Length >= 2)
        {
            return SplitPattern.Middle;
        }

        if (commonPrefix.Length > 0 && first.StartsWith(commonPrefix, StringComparison.Ordinal))
        {
            return SplitPattern.AfterInsert;
        }

        // Reached only when the first row shares no start with the old text and, if an ending is
        // shared, the first row ends with it too.
        if (commonSuffix.Length > 0 &&
            last.EndsWith(commonSuffix, StringComparison.Ordinal))
        {
            return SplitPattern.BeforeInsert;
        }

        return null;
    }

    /// <summary>
    /// Decides whether the anchor's edit should be recorded apart from the surrounding rows instead
    /// of as a split. It returns true when the shared start and end of the old and new anchor text
    /// leave no character of the new text uncovered. It also returns true when the anchor is last,
    /// the row above it shares no ending with the old text, and the anchor kept both a start and an
    /// end.
    /// </summary>
    private static bool IsIndependentInsertAndEdit(
        string baseline,
        string anchorCurrent,
        string[] runTexts,
        int anchorIndex)
    {
        if (string.IsNullOrEmpty(baseline))
        {
            return false;
        }

        string prefix = LongestCommonPrefix(baseline, anchorCurrent);
        string suffix = LongestCommonSuffix(baseline, anchorCurrent);
        // Characters of the new anchor text outside the shared start and end; the two can overlap,
        // which makes this zero or negative. For 'abc' to 'ab' it is 2 - 2 - 0 = 0, a pure
        // deletion, so the result is true; for 'abc' to 'abxc' it is 4 - 2 - 1 = 1.
        int overlap = anchorCurrent.Length - prefix.Length - suffix.Length;
        if (overlap <= 0)
        {
            return true;
        }

        if (anchorIndex != runTexts.Length - 1)
        {
            return false;
        }

        // The anchor is last and the run has at least two rows, so the row above exists; if that
        // row ends with part of the old text, the run looks like a split and false is returned.
        // For old 'abc' with rows 'new', 'abxc', 'new' shares no ending and 'ab' and 'c' are both
        // kept, so the result is true.
        string previousText = runTexts[^2];
        string previousSuffix = LongestCommonSuffix(baseline, previousText);
        if (previousSuffix.Length > 0 && previousText.EndsWith(previousSuffix, StringComparison.Ordinal))
        {
            return false;
        }

        return prefix.Length > 0 && suffix.Length > 0;
    }

    /// <summary>
    /// Classifies each id by comparing the snapshots: ids only in the previous list are Removed,
    /// ids only in the current list are Added, and ids in both with different text are Modified.
    /// Two adjustment steps follow in a fixed order, first same-position replacements and then
    /// slid-up lines, and they may remove or reclassify entries made here.
    /// </summary>
    private static Dictionary<Guid, RawChange> BuildRawChangesInternal(
        IReadOnlyList<Guid> previousLineIds,
        IReadOnlyList<Guid> currentLineIds,
        Dictionary<Guid, string> previousMap,
        Dictionary<Guid, string> currentMap,
        HashSet<Guid> previousSet,
        HashSet<Guid> currentSet)
    {
        Dictionary<Guid, RawChange> rawByLine = new();

        foreach (Guid lineId in previousLineIds)
        {
            if (!currentSet.Contains(lineId))
            {
                string previousText = previousMap[lineId];
                rawByLine[lineId] = new RawChange(
                    lineId,
                    RawKind.Removed,
                    previousText,
                    string.Empty);
            }
        }

        for (int i = 0; i < currentLineIds.Count; i++)
        {
            Guid lineId = currentLineIds[i];
            string currentText = currentMap[lineId];

            if (!previousSet.Contains(lineId))
            {
                rawByLine[lineId] = new RawChange(lineId, RawKind.Added, string.Empty, currentText);
                continue;
            }

            string previousText = previousMap[lineId];
            // Texts are compared ordinally; ids whose text is unchanged get no entry.
            if (previousText != currentText)
            {
                rawByLine[lineId] = new RawChange(lineId, RawKind.Modified, previousText, currentText);
            }
        }

        rawByLine = CoalesceSamePositionReplacements(
            rawByLine,
            previousLineIds,
            currentLineIds,
            previousMap,
            currentSet);

        return ReconcileSlidUpLines(rawByLine, previousLineIds, previousMap, currentSet);
    }

    /// <summary>
    /// Compares the two id lists position by position, up to the shorter length. When a new id now
    /// sits where a different old id was, and that old id is still present but was emptied, the new
    /// id is rewritten as Modified from the old id's former text to its own text. For previous A
    /// 'x' and current N 'y', A '', N becomes Modified 'x' to 'y', and A stays Modified 'x' to ''.
    /// </summary>
    private static Dictionary<Guid, RawChange> CoalesceSamePositionReplacements(
        Dictionary<Guid, RawChange> rawByLine,
        IReadOnlyList<Guid> previousLineIds,
        IReadOnlyList<Guid> currentLineIds,
        Dictionary<Guid, string> previousMap,
        HashSet<Guid> currentSet)
    {
        for (int i = 0; i < currentLineIds.Count && i < previousLineIds.Count; i++)
        {
            Guid currentLineId = currentLineIds[i];
            Guid previousLineId = previousLineIds[i];
            if (currentLineId == previousLineId)
            {
                continue;
            }

            if (!rawByLine.TryGetValue(currentLineId, out RawChange? currentRaw) ||
                currentRaw.Kind != RawKind.Added)
            {
                continue;
            }

            // A new line whose text equals the old text of a line still present is left as Added
            // here; ReconcileSlidUpLines removes it afterwards.
            if (IsSlidUpExistingLine(currentRaw.CurrentText, previousLineIds, previousMap, currentSet))
            {
                continue;
            }

            // Only an old line that had text and is now empty qualifies; its own entry is left
            // unchanged.
            if (!rawByLine.TryGetValue(previousLineId, out RawChange? previousRaw) ||
                previousRaw.Kind != RawKind.Modified ||
                !string.IsNullOrEmpty(previousRaw.CurrentText) ||
                string.IsNullOrEmpty(previousRaw.PreviousText))
            {
                continue;
            }

            rawByLine[currentLineId] = new RawChange(
                currentLineId,
                RawKind.Modified,
                previousRaw.PreviousText,
                currentRaw.CurrentText);
        }

        return rawByLine;
    }

    /// <summary>
    /// Drops Added entries whose text matches the old text of any line that still exists, then
    /// turns each Modified entry whose old text is one of those texts into an Added entry with its
    /// new text. For previous A 'x', B 'y' and current A 'y', C 'x', C is dropped and produces no
    /// record, and A becomes Added 'y'.
    /// </summary>
    private static Dictionary<Guid, RawChange> ReconcileSlidUpLines(
        Dictionary<Guid, RawChange> rawByLine,
        IReadOnlyList<Guid> previousLineIds,
        Dictionary<Guid, string> previousMap,
        HashSet<Guid> currentSet)
    {
        HashSet<string> slidUpTexts = [];
        // Iterates over a copy of the keys, because entries are removed or replaced inside the
        // loop.
        foreach (Guid lineId in rawByLine.Keys.ToList())
        {
            if (!rawByLine.TryGetValue(lineId, out RawChange? raw) ||
                raw.Kind != RawKind.Added ||
                string.IsNullOrEmpty(raw.CurrentText))
            {
                continue;
            }

            if (!IsSlidUpExistingLine(raw.CurrentText, previousLineIds, previousMap, currentSet))
            {
                continue;
            }

            slidUpTexts.Add(raw.CurrentText!);
            rawByLine.Remove(lineId);
        }

        if (slidUpTexts.Count == 0)
        {
            return rawByLine;
        }

        foreach (Guid lineId in rawByLine.Keys.ToList())
        {
            if (!rawByLine.TryGetValue(lineId, out RawChange? raw) ||
                raw.Kind != RawKind.Modified ||
                !slidUpTexts.Contains(raw.PreviousText))
            {
                continue;
            }

            rawByLine[lineId] = new RawChange(
                lineId,
                RawKind.Added,
                string.Empty,
                raw.CurrentText);
        }

        return rawByLine;
    }

    /// <summary>
    /// True when the text is non-empty and equals the old text of any previous line that also
    /// appears in the current list; this is a linear scan of the previous list.
    /// </summary>
    private static bool IsSlidUpExistingLine(
        string? addedText,
        IReadOnlyList<Guid> previousLineIds,
        Dictionary<Guid, string> previousMap,
        HashSet<Guid> currentSet)
    {
        if (string.IsNullOrEmpty(addedText))
        {
            return false;
        }

        foreach (Guid lineId in previousLineIds)
        {
            if (!currentSet.Contains(lineId))
            {
                continue;
            }

            if (previousMap.TryGetValue(lineId, out string? oldText) && oldText == addedText)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps each id to the id one position above it, or null for the first; a repeated id keeps the
    /// neighbour of its last position.
    /// </summary>
    private static Dictionary<Guid, Guid?> BuildPrevLineMap(IReadOnlyList<Guid> currentLineIds)
    {
        Dictionary<Guid, Guid?> map = new(currentLineIds.Count);
        for (int i = 0; i < currentLineIds.Count; i++)
        {
            map[currentLineIds[i]] = i == 0 ? null : currentLineIds[i - 1];
        }

        return map;
    }

    /// <summary>
    /// Builds one record; the diff segments are stored as JSON through LineChangeSegmentsJson
    /// instead of as objects.
    /// </summary>
    private static EditTextLineChangeRecord CreateRecord(
        int changeIndex,
        Guid lineId,
        Guid? prevLineId,
        RowChangeOperationKind operationKind,
        string? previousText,
        string currentText,
        string? insertedText,
        string? deletedText,
        IReadOnlyList<EditHistoryDiffSegment> segments)
    {
        return new EditTextLineChangeRecord
        {
            ChangeIndex = changeIndex,
            LineId = lineId,
            PrevLineId = prevLineId,
            OperationKind = operationKind,
            PreviousText = previousText,
            CurrentText = currentText,
            InsertedText = insertedText,
            DeletedText = deletedText,
            SegmentsJson = LineChangeSegmentsJson.Serialize(segments)
        };
    }

    /// <summary>
    /// A single Delete segment holding the whole old line, used wherever a row is recorded as
    /// removed.
    /// </summary>
    private static IReadOnlyList<EditHistoryDiffSegment> BuildDeleteSegments(string text)
    {
        return
        [
            new EditHistoryDiffSegment
            {
                Kind = EditHistoryDiffSegmentKind.Delete,
                Text = text
            }
        ];
    }

    /// <summary>
    /// Extracts inserted and deleted text from diff segments.
    /// </summary>
    private static (string? InsertedText, string? DeletedText) ExtractInsertedDeleted(IReadOnlyList<EditHistoryDiffSegment> segments)
    {
        // Inserted and deleted pieces are concatenated in segment order, so separate edits in one
        // line collapse into one string each; for insert pieces 'X' and 'Y', the inserted text is
        // 'XY'.
        string inserted = string.Concat(segments.Where(s => s.Kind == EditHistoryDiffSegmentKind.Insert).Select(s => s.Text));
        string deleted = string.Concat(segments.Where(s => s.Kind == EditHistoryDiffSegmentKind.Delete).Select(s => s.Text));
        return (inserted, deleted);
    }

    /// <summary>
    /// Pairs each id with the line at the same index; ValidateLineCounts has already checked that
    /// the lengths match.
    /// </summary>
    private static Dictionary<Guid, string> BuildLineMap(IReadOnlyList<Guid> lineIds, string[] lines)
    {
        Dictionary<Guid, string> map = new(lineIds.Count);
        for (int i = 0; i < lineIds.Count; i++)
        {
            map[lineIds[i]] = lines[i];
        }

        return map;
    }

    private static void ValidateLineCounts(
        IReadOnlyList<Guid> previousLineIds,
        string[] previousLines,
        IReadOnlyList<Guid> currentLineIds,
        string[] currentLines)
    {
        if (previousLineIds.Count != previousLines.Length ||
            currentLineIds.Count != currentLines.Length)
        {
            throw new InvalidOperationException(
                $"LineId count mismatch: previous {previousLineIds.Count}/{previousLines.Length}, " +
                $"current {currentLineIds.Count}/{currentLines.Length}");
        }
    }

    /// <summary>
    /// Linear search that returns the first position of the id, or -1 when it is absent.
    /// </summary>
    private static int IndexOfLineId(IReadOnlyList<Guid> lineIds, Guid lineId)
    {
        for (int i = 0; i < lineIds.Count; i++)
        {
            if (lineIds[i] == lineId)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Compares characters ordinally from the start and returns the shared start as a slice of
    /// left; for 'abcd' and 'abxy' it returns 'ab', and it returns an empty string if either side
    /// is empty.
    /// </summary>
    private static string LongestCommonPrefix(string left, string right)
    {
        int length = Math.Min(left.Length, right.Length);
        int i = 0;
        while (i < length && left[i] == right[i])
        {
            i++;
        }

        return left[..i];
    }

    /// <summary>
    /// Walks both strings backwards while characters match and returns the shared end as a slice of
    /// left; for 'hello world' and 'world' it returns 'world'. Prefix and suffix are computed
    /// separately and can overlap in short strings, which IsIndependentInsertAndEdit accounts for.
    /// </summary>
    private static string LongestCommonSuffix(string left, string right)
    {
        int leftIndex = left.Length - 1;
        int rightIndex = right.Length - 1;
        while (leftIndex >= 0 && rightIndex >= 0 && left[leftIndex] == right[rightIndex])
        {
            leftIndex--;
            rightIndex--;
        }

        return left[(leftIndex + 1)..];
    }

    /// <summary>
    /// Added: the id is only in the current list and has an empty previous text. Removed: the id is
    /// only in the previous list and has an empty current text. Modified: the text differs between
    /// snapshots, or a new id was given an old line's text by CoalesceSamePositionReplacements.
    /// </summary>
    private enum RawKind
    {
        Added,
        Modified,
        Removed
    }

    /// <summary>
    /// Shapes of a run with one modified anchor: BeforeInsert keeps the old ending on the last row,
    /// AfterInsert keeps the old start on the first row with new rows after it, and Middle cuts the
    /// old text between a first row keeping its start and a last row keeping its end.
    /// </summary>
    private enum SplitPattern
    {
        BeforeInsert,
        AfterInsert,
        Middle
    }

    /// <summary>
    /// One classified change per id, built in BuildRawChangesInternal and read by every emission
    /// pass.
    /// </summary>
    private sealed record RawChange(Guid LineId, RawKind Kind, string PreviousText, string? CurrentText);
}
