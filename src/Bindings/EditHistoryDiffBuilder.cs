/*
 * Builds a line-by-line comparison of two versions of a text and ties each changed line to the
 * saved revisions that changed it. BuildDiffResult picks the pair of texts to compare, splits both
 * into lines, and runs a backward LCS walk that prefers to pair similar lines as edits. It then
 * turns each operation into a display line; edited lines get character-level segments.
 * ApplyRevisionEdits and BuildChangeEntries then diff every consecutive pair in the chain baseline
 * → snapshot 1 → snapshot 2 …. They map each revision's changed line numbers into display-line
 * numbers through line-number maps, and attach the editor and save time. Every method is static
 * and works only on its arguments; display-line records are replaced with copies, not mutated.
 */
using Peltebex.ProofMate.Features.EditHistory;
using Peltebex.ProofMate.Storage.Models;
using EditHistoryStrings;

namespace Bindings;

/// <summary>
/// 编辑历史 diff 构建器。
/// 基于 LCS（最长公共子序列）计算行级差异，Edit 行内再进行字符级差异高亮，
/// 并将差异行归因到具体的修订记录（编辑者、编辑时间）。
/// </summary>
internal static class EditHistoryDiffBuilder
{
    /// <summary>
    /// 执行 Diff 比较。
    /// 根据比较模式选择基准文本和当前文本，生成完整的 Diff 结果。
    /// </summary>
    /// <param name="baselineText">基准文本。</param>
    /// <param name="currentDisplayText">当前显示文本。</param>
    /// <param name="revisions">修订记录列表。</param>
    /// <param name="compareMode">比较模式。</param>
    /// <param name="selectedRevisionIndex">选中的修订记录索引。</param>
    /// <returns>Diff 比较结果。</returns>
    public static EditHistoryDiffResult BuildDiffResult(
        string baselineText,
        string currentDisplayText,
        IReadOnlyList<EditTextRevisionRecord> revisions,
        EditHistoryCompareMode compareMode,
        int selectedRevisionIndex = -1)
    {
        // A valid selected revision or the compare mode can swap in other texts here. The raw
        // baselineText and currentDisplayText are still passed on, because attribution replays the
        // revision chain from the real baseline.
        var (effectiveBaseline, effectiveCurrent) = ResolveEffectiveTexts(
            baselineText,
            currentDisplayText,
            revisions,
            compareMode,
            selectedRevisionIndex);

        var baselineLines = SplitLines(effectiveBaseline);
        var currentLines = SplitLines(effectiveCurrent);
        // Operations come back in top-to-bottom order. SourceLine and NewLine are 1-based numbers
        // in the old and new text; an insert has no SourceLine and a delete has no NewLine.
        var operations = BuildLineDiffOperations(baselineLines, currentLines);

        var lines = new List<EditHistoryLineInfo>();

        foreach (var operation in operations)
        {
            switch (operation.Kind)
            {
                case DiffOperationKind.Equal:
                    // Equal operations only come from exact string matches, so OldText and NewText
                    // hold the same line here.
                    lines.Add(new EditHistoryLineInfo
                    {
                        Text = operation.NewText ?? operation.OldText ?? string.Empty,
                        SourceLineNumber = operation.SourceLine,
                        CompareNewLineNumber = operation.NewLine,
                        LineKind = EditHistoryChangeKind.None,
                        Segments = EditHistoryDiffSegment.FromText(operation.NewText ?? operation.OldText ?? string.Empty),
                    });
                    break;

                case DiffOperationKind.Insert:
                    // An inserted line has no old-text position, so both number fields hold its
                    // new-text line number.
                    lines.Add(new EditHistoryLineInfo
                    {
                        Text = operation.NewText ?? string.Empty,
                        SourceLineNumber = operation.NewLine,
                        CompareNewLineNumber = operation.NewLine,
                        LineKind = EditHistoryChangeKind.Insert,
                        Segments =
                        [
                            new EditHistoryDiffSegment
                            {
                                Kind = EditHistoryDiffSegmentKind.Insert,
                                Text = operation.NewText ?? string.Empty,
                            },
                        ],
                    });
                    break;

                case DiffOperationKind.Delete:
                    // A deleted line has no CompareNewLineNumber, so
                    // ResolveBaselineDisplayLineNumber falls back to its old-text number for it.
                    lines.Add(new EditHistoryLineInfo
                    {
                        Text = operation.OldText ?? string.Empty,
                        SourceLineNumber = operation.SourceLine,
                        LineKind = EditHistoryChangeKind.Delete,
                        Segments =
                        [
                            new EditHistoryDiffSegment
                            {
                                Kind = EditHistoryDiffSegmentKind.Delete,
                                Text = operation.OldText ?? string.Empty,
                            },
                        ],
                    });
                    break;

                case DiffOperationKind.Edit:
                    // The character-level segments decide what the row shows. Text is the
                    // concatenation of all segment texts, not NewText.
                    var segments = EditHistoryTextDiffHighlighter.Diff(operation.OldText ?? string.Empty, operation.NewText ?? string.Empty);
                    lines.Add(new EditHistoryLineInfo
                    {
                        Text = BuildPreviewText(segments),
                        SourceLineNumber = operation.SourceLine,
                        CompareNewLineNumber = operation.NewLine,
                        LineKind = EditHistoryChangeKind.Edit,
                        Segments = segments,
                    });
                    break;
            }
        }

        // Must run after every row exists. It replaces changed rows with copies that carry Edits,
        // and in OcrOriginal mode BuildChangeEntries reads those Edits.
        ApplyRevisionEdits(lines, baselineText, revisions, currentDisplayText, effectiveBaseline, effectiveCurrent);
        var changeEntries = BuildChangeEntries(
            revisions,
            lines,
            baselineText,
            effectiveBaseline,
            effectiveCurrent,
            compareMode,
            selectedRevisionIndex);
        // Deleted rows are included too, so line k of DocumentText is display line k, the 1-based
        // row position used by every change entry.
        var documentText = lines.Count == 0
            ? string.Empty
            : string.Join('\n', lines.Select(static line => line.Text));

        return new EditHistoryDiffResult
        {
            DocumentText = documentText,
            Lines = lines,
            ChangeEntries = changeEntries,
            Revisions = revisions,
            CompareMode = compareMode,
            SelectedRevisionIndex = selectedRevisionIndex,
            BaselineText = baselineText,
            CurrentText = currentDisplayText,
        };
    }

    /// <summary>
    /// Example with three revisions. Index 1 compares snapshot 1 with snapshot 2, and index 0
    /// compares the baseline with snapshot 1. An index of -1 or one at least revisions.Count
    /// ignores the selection and falls through to the compare mode.
    /// </summary>
    private static (string EffectiveBaseline, string EffectiveCurrent) ResolveEffectiveTexts(
        string baselineText,
        string currentDisplayText,
        IReadOnlyList<EditTextRevisionRecord> revisions,
        EditHistoryCompareMode compareMode,
        int selectedRevisionIndex)
    {
        if (selectedRevisionIndex >= 0 && selectedRevisionIndex < revisions.Count)
        {
            var previous = selectedRevisionIndex == 0
                ? baselineText
                : revisions[selectedRevisionIndex - 1].SnapshotText;
            // A selected revision shows exactly what that one save changed, whatever compareMode
            // is.
            return (previous, revisions[selectedRevisionIndex].SnapshotText);
        }

        if (compareMode == EditHistoryCompareMode.PreviousSave && revisions.Count > 0)
        {
            var latestSaved = revisions[^1].SnapshotText;
            // Unsaved changes exist, so the latest save is compared with what is on screen.
            if (latestSaved != currentDisplayText)
            {
                return (latestSaved, currentDisplayText);
            }

            // Nothing is unsaved, so the view shows what the last save changed relative to the
            // save before it.
            if (revisions.Count >= 2)
            {
                return (revisions[^2].SnapshotText, revisions[^1].SnapshotText);
            }

            // With a single save, its change is measured from the baseline.
            return (baselineText, revisions[^1].SnapshotText);
        }

        // Any other mode, or PreviousSave with no revisions, compares the baseline with the
        // current text.
        return (baselineText, currentDisplayText);
    }

    internal static List<EditHistoryChangeEntry> BuildChangeEntries(
        IReadOnlyList<EditTextRevisionRecord> revisions,
        IReadOnlyList<EditHistoryLineInfo> lines,
        string baselineText,
        string effectiveBaseline,
        string effectiveCurrent,
        EditHistoryCompareMode compareMode,
        int selectedRevisionIndex = -1)
    {
        // Without revisions, nobody can be credited. At most one placeholder entry is made, for
        // the first changed row, with no editor or time.
        if (revisions.Count == 0)
        {
            // ToList copies the read-only list so FindIndex can be used.
            var changedLineIndex = lines.ToList().FindIndex(static line => line.IsChanged);
            if (changedLineIndex < 0)
            {
                return [];
            }

            // Display line numbers are 1-based row positions in lines.
            var lineNumber = changedLineIndex + 1;
            return
            [
                new EditHistoryChangeEntry
                {
                    EntryIndex = 0,
                    DisplayLineNumber = lineNumber,
                    AffectedDisplayLines = [lineNumber],
                    ChangeKind = EditHistoryChangeKind.Edit,
                    LineEditIndex = 1,
                    LineEditCount = 1,
                },
            ];
        }

        // OcrOriginal produces one entry per changed row; every other mode produces one entry per
        // revision.
        if (compareMode == EditHistoryCompareMode.OcrOriginal)
        {
            return BuildOriginalBaselineChangeEntries(
                lines,
                revisions,
                baselineText,
                effectiveBaseline,
                effectiveCurrent);
        }

        // The full index range is passed, so there is exactly one entry per revision, in revision
        // order, whatever revision is selected.
        return BuildAttributedChangeEntries(
            revisions,
            lines,
            baselineText,
            effectiveBaseline,
            effectiveCurrent,
            Enumerable.Range(0, revisions.Count));
    }

    /// <summary>
    /// Makes one entry per changed display row. The editor and time come from the row's last
    /// attached edit, else from the per-revision entry covering that row. RevisionSeq is always 0
    /// here. LineEditIndex and LineEditCount both equal the row's edit count, or 1 when it has
    /// none.
    /// </summary>
    private static List<EditHistoryChangeEntry> BuildOriginalBaselineChangeEntries(
        IReadOnlyList<EditHistoryLineInfo> lines,
        IReadOnlyList<EditTextRevisionRecord> revisions,
        string baselineText,
        string effectiveBaseline,
        string effectiveCurrent)
    {
        var perRevisionEntries = revisions.Count == 0
            ? new List<EditHistoryChangeEntry>()
            : BuildAttributedChangeEntries(
                revisions,
                lines,
                baselineText,
                effectiveBaseline,
                effectiveCurrent,
                Enumerable.Range(0, revisions.Count));

        // Only groups of two or more rows are recorded. Single-row cases fall through to
        // ResolveAffectedLines below.
        var affectedLinesLookup = BuildAffectedLinesLookup(perRevisionEntries);
        // Entries arrive in revision order and later ones overwrite earlier ones, so each row maps
        // to the latest revision that touched it.
        var entriesByLookup = BuildEntryLookup(perRevisionEntries);
        var linesByRevisionSeq = BuildLinesByRevisionSeq(lines);
        var entries = new List<EditHistoryChangeEntry>();

        for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            var line = lines[lineIndex];
            if (!line.IsChanged)
            {
                continue;
            }

            var displayLineNumber = lineIndex + 1;
            // Edits follow revision order, so the last element is the most recent save that
            // reached this row.
            var latestEdit = line.Edits.Count > 0 ? line.Edits[^1] : null;

            // lookupEntry stays null when no revision maps onto this row; the editor and time are
            // then null unless the row has edits.
            entriesByLookup.TryGetValue(displayLineNumber, out var lookupEntry);

            // EntryIndex counts the entries added so far, so indexes run 0, 1, 2 … over changed
            // rows only.
            entries.Add(new EditHistoryChangeEntry
            {
                EntryIndex = entries.Count,
                DisplayLineNumber = displayLineNumber,
                AffectedDisplayLines = affectedLinesLookup.GetValueOrDefault(displayLineNumber)
                    ?? ResolveAffectedLines(displayLineNumber, latestEdit, linesByRevisionSeq),
                ChangeKind = line.LineKind,
                Editor = latestEdit?.Editor ?? lookupEntry?.Editor,
                EditTime = latestEdit?.EditTime ?? lookupEntry?.EditTime,
                RevisionSeq = 0,
                LineEditIndex = line.Edits.Count > 0 ? line.Edits.Count : 1,
                LineEditCount = line.Edits.Count > 0 ? line.Edits.Count : 1,
            });
        }

        return entries;
    }

    /// <summary>
    /// An entry with an empty AffectedDisplayLines list is still reachable through its own
    /// DisplayLineNumber. When entries overlap, the last one wins.
    /// </summary>
    private static Dictionary<int, EditHistoryChangeEntry> BuildEntryLookup(
        IReadOnlyList<EditHistoryChangeEntry> entries)
    {
        var lookup = new Dictionary<int, EditHistoryChangeEntry>();
        foreach (var entry in entries)
        {
            foreach (var lineNumber in entry.AffectedDisplayLines.Count > 0
                ? entry.AffectedDisplayLines
                : [entry.DisplayLineNumber])
            {
                lookup[lineNumber] = entry;
            }
        }

        return lookup;
    }

    /// <summary>
    /// Each row of a multi-row entry maps to the same shared list, so every row in a group reports
    /// the whole group.
    /// </summary>
    private static Dictionary<int, IReadOnlyList<int>> BuildAffectedLinesLookup(
        IReadOnlyList<EditHistoryChangeEntry> entries)
    {
        var lookup = new Dictionary<int, IReadOnlyList<int>>();
        foreach (var entry in entries)
        {
            if (entry.AffectedDisplayLines.Count <= 1)
            {
                continue;
            }

            foreach (var lineNumber in entry.AffectedDisplayLines)
            {
                lookup[lineNumber] = entry.AffectedDisplayLines;
            }
        }

        return lookup;
    }

    /// <summary>
    /// Collects, for each revision sequence number, the display rows whose attached edits carry it.
    /// Edits with a sequence of 0 or less are skipped, so entries made without a revision never
    /// form a group.
    /// </summary>
    private static Dictionary<int, IReadOnlyList<int>> BuildLinesByRevisionSeq(
        IReadOnlyList<EditHistoryLineInfo> lines)
    {
        var result = new Dictionary<int, List<int>>();
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            foreach (var entry in line.Edits)
            {
                if (entry.RevisionSeq <= 0)
                {
                    continue;
                }

                if (!result.TryGetValue(entry.RevisionSeq, out var lineNumbers))
                {
                    lineNumbers = [];
                    result[entry.RevisionSeq] = lineNumbers;
                }

                var lineNumber = index + 1;
                // Keeps the list free of repeats when one row carries more than one edit with the
                // same sequence.
                if (!lineNumbers.Contains(lineNumber))
                {
                    lineNumbers.Add(lineNumber);
                }
            }
        }

        // The lists are sorted ascending; rows found as 7 then 3 become [3, 7].
        return result.ToDictionary(static pair => pair.Key, static pair => (IReadOnlyList<int>)pair.Value.OrderBy(static n => n).ToList());
    }

    /// <summary>
    /// Tries three sources in order: the latest edit's own multi-row group, then every row tagged
    /// with that edit's revision sequence, then just this row. Example: the edit has seq 2 and
    /// affects only [5], and rows 5 and 6 both carry seq-2 edits, so the result is [5, 6].
    /// </summary>
    internal static IReadOnlyList<int> ResolveAffectedLines(
        int displayLineNumber,
        EditHistoryChangeEntry? latestEdit,
        IReadOnlyDictionary<int, IReadOnlyList<int>> linesByRevisionSeq)
    {
        var existingAffectedLines = latestEdit?.AffectedDisplayLines;
        if (existingAffectedLines is { Count: > 1 })
        {
            return latestEdit!.AffectedDisplayLines;
        }

        if (latestEdit?.RevisionSeq > 0
            && linesByRevisionSeq.TryGetValue(latestEdit.RevisionSeq, out var mergedAffectedLines)
            && mergedAffectedLines.Count > 0)
        {
            return mergedAffectedLines;
        }

        return [displayLineNumber];
    }

    private static List<EditHistoryChangeEntry> BuildAttributedChangeEntries(
        IReadOnlyList<EditTextRevisionRecord> revisions,
        IReadOnlyList<EditHistoryLineInfo> lines,
        string baselineText,
        string effectiveBaseline,
        string effectiveCurrent,
        IEnumerable<int> revisionIndexes)
    {
        var entries = new List<EditHistoryChangeEntry>();
        foreach (var revisionIndex in revisionIndexes)
        {
            var revision = revisions[revisionIndex];
            // Each revision is diffed only against its immediate predecessor, or the baseline for
            // the first one, so its entry reflects that one save.
            var previousText = revisionIndex == 0
                ? baselineText
                : revisions[revisionIndex - 1].SnapshotText;
            var targetLineNumbers = ResolveAffectedDisplayLines(
                AnalyzeDiffRegions(previousText, revision.SnapshotText),
                previousText,
                revision.SnapshotText,
                effectiveBaseline,
                effectiveCurrent,
                lines);
            // When no display row matches, the entry still exists; it points at row 1 with an
            // empty affected list.
            var displayLineNumber = targetLineNumbers.Count > 0 ? targetLineNumbers[0] : 1;

            entries.Add(new EditHistoryChangeEntry
            {
                EntryIndex = entries.Count,
                DisplayLineNumber = displayLineNumber,
                AffectedDisplayLines = targetLineNumbers,
                ChangeKind = EditHistoryChangeKind.Edit,
                Editor = revision.User,
                EditTime = ParseRevisionTime(revision.SavedAt),
                RevisionSeq = revision.Seq,
                LineEditIndex = revision.Seq,
                LineEditCount = revisions.Count,
            });
        }

        return entries;
    }

    private static List<int> ResolveAffectedDisplayLines(
        DiffLineSets regions,
        string previousText,
        string snapshotText,
        string effectiveBaseline,
        string effectiveCurrent,
        IReadOnlyList<EditHistoryLineInfo> lines)
    {
        // When the texts are identical, no map is built and the numbers pass through unchanged.
        var snapshotToEffectiveCurrent = snapshotText == effectiveCurrent
            ? null
            : BuildLineNumberMap(SplitLines(snapshotText), SplitLines(effectiveCurrent));
        var previousToEffectiveBaseline = previousText == effectiveBaseline
            ? null
            : BuildLineNumberMap(SplitLines(previousText), SplitLines(effectiveBaseline));

        var mappedNewLines = new HashSet<int>();
        foreach (var lineNumber in regions.NewLineSet)
        {
            // A number missing from the map, such as a line deleted later, keeps its own value.
            mappedNewLines.Add(snapshotToEffectiveCurrent?.GetValueOrDefault(lineNumber, lineNumber) ?? lineNumber);
        }

        var mappedOldLines = new HashSet<int>();
        foreach (var lineNumber in regions.OldLineSet)
        {
            mappedOldLines.Add(previousToEffectiveBaseline?.GetValueOrDefault(lineNumber, lineNumber) ?? lineNumber);
        }

        var currentLineNumbers = new List<int>();
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (!ShouldAttributeChangeToLine(line, mappedNewLines, mappedOldLines))
            {
                continue;
            }

            currentLineNumbers.Add(index + 1);
        }

        return currentLineNumbers;
    }

    private static bool ShouldAttributeChangeToLine(
        EditHistoryLineInfo line,
        HashSet<int> mappedNewLines,
        HashSet<int> mappedOldLines)
    {
        // Inserted rows match only on new-side numbers and deleted rows only on old-side numbers.
        // Edited rows match on either side, and unchanged rows never match.
        return line.LineKind switch
        {
            EditHistoryChangeKind.Insert =>
                line.CompareNewLineNumber is int newLine && mappedNewLines.Contains(newLine),
            EditHistoryChangeKind.Delete =>
                line.SourceLineNumber is int oldLine && mappedOldLines.Contains(oldLine),
            EditHistoryChangeKind.Edit =>
                (line.CompareNewLineNumber is int changed && mappedNewLines.Contains(changed)) ||
                (line.SourceLineNumber is int original && mappedOldLines.Contains(original)),
            _ => false,
        };
    }

    /// <summary>
    /// Gives a row's position in targetText. The row's new-side number (a position in sourceText)
    /// is translated through a fresh line map. Rows without a new-side number return their old-side
    /// number untranslated, or 0 when they have neither.
    /// </summary>
    private static int ResolveBaselineDisplayLineNumber(
        EditHistoryLineInfo line,
        string sourceText,
        string targetText)
    {
        if (line.CompareNewLineNumber is not int primary)
        {
            return ResolveSourceDisplayLineNumber(line);
        }

        if (sourceText == targetText)
        {
            return primary;
        }

        var sourceLines = SplitLines(sourceText);
        var targetLines = SplitLines(targetText);
        var lineNumberMap = BuildLineNumberMap(sourceLines, targetLines);
        // A number the map does not contain is returned as it is.
        return lineNumberMap.GetValueOrDefault(primary, primary);
    }

    /// <summary>
    /// Maps 1-based old numbers to new numbers for equal and edited lines; deleted old lines get no
    /// key. Inserted lines add their own new number only when that key is free, and a later
    /// old-line entry can still overwrite it. Example: old [a,b,c], new [a,x,b,c] gives Equal a,
    /// Insert x, Equal b, Equal c. That yields 1→1, 2→2 from the insert, then 2→3 overwriting it,
    /// and 3→4.
    /// </summary>
    private static Dictionary<int, int> BuildLineNumberMap(
        IReadOnlyList<string> oldLines,
        IReadOnlyList<string> newLines)
    {
        var operations = BuildLineDiffOperations(oldLines, newLines);
        var map = new Dictionary<int, int>();

        foreach (var operation in operations)
        {
            switch (operation.Kind)
            {
                case DiffOperationKind.Equal:
                case DiffOperationKind.Edit:
                    if (operation.SourceLine is int oldLineNumber && operation.NewLine is int newLineNumber)
                    {
                        // An edited line counts as the same line moved, so it maps like an equal
                        // one.
                        map[oldLineNumber] = newLineNumber;
                    }
                    break;

                case DiffOperationKind.Insert:
                    if (operation.NewLine is int insertedLineNumber)
                    {
                        // The key here is the new line number, not an old one. It never replaces
                        // an old-line key that is already present.
                        map.TryAdd(insertedLineNumber, insertedLineNumber);
                    }
                    break;
            }
        }

        return map;
    }

    /// <summary>
    /// Changes the caller's list by replacing changed rows with copies that carry their edits. It
    /// groups per-revision entries by line number in currentDisplayText. It also maps those numbers
    /// to row positions, then attaches the retargeted entries only to rows marked as changed.
    /// </summary>
    internal static void ApplyRevisionEdits(
        List<EditHistoryLineInfo> lines,
        string baselineText,
        IReadOnlyList<EditTextRevisionRecord> revisions,
        string currentDisplayText,
        string effectiveBaseline,
        string effectiveCurrent)
    {
        if (revisions.Count == 0)
        {
            // With no revisions, only the first changed row gets a placeholder edit with no
            // editor, time or sequence.
            var lineIndex = lines.FindIndex(static line => line.IsChanged);
            if (lineIndex < 0)
            {
                return;
            }

            var lineNumber = lineIndex + 1;
            lines[lineIndex] = WithLineEdits(lines[lineIndex],
            [
                new EditHistoryChangeEntry
                {
                    EntryIndex = 0,
                    DisplayLineNumber = lineNumber,
                    AffectedDisplayLines = [lineNumber],
                    ChangeKind = EditHistoryChangeKind.Edit,
                    LineEditIndex = 1,
                    LineEditCount = 1,
                },
            ]);
            return;
        }

        // The entries line up one-to-one with revisions, which BuildEntriesByDisplayLine relies on
        // when it indexes entries by revision index.
        var entries = BuildAttributedChangeEntries(
            revisions,
            lines,
            baselineText,
            effectiveBaseline,
            effectiveCurrent,
            Enumerable.Range(0, revisions.Count));

        if (entries.Count == 0)
        {
            return;
        }

        // Keys are line numbers in currentDisplayText.
        var entriesByDisplayLine = BuildEntriesByDisplayLine(baselineText, currentDisplayText, revisions, entries);
        // Maps line numbers in currentDisplayText to 1-based row positions, which is why 1 is
        // subtracted below.
        var lineIndexByDisplayLine = BuildLineIndexByDisplayLine(lines, effectiveCurrent, currentDisplayText);

        foreach (var (displayLineNumber, targetLineEntries) in entriesByDisplayLine)
        {
            // A current-text line with no display row is skipped.
            if (!lineIndexByDisplayLine.TryGetValue(displayLineNumber, out var affectedLineIndex))
            {
                continue;
            }

            var arrayIndex = affectedLineIndex - 1;
            // Guards the row index, and keeps edits off unchanged rows even when a number maps
            // onto them.
            if (arrayIndex < 0
                || arrayIndex >= lines.Count
                || !lines[arrayIndex].IsChanged)
            {
                continue;
            }

            // Retargeting sets DisplayLineNumber to the row position; when a row has several
            // entries, it also renumbers LineEditIndex as 1..n.
            lines[arrayIndex] = WithLineEdits(lines[arrayIndex], RetargetEntries(targetLineEntries, affectedLineIndex));
        }
    }

    private static Dictionary<int, List<EditHistoryChangeEntry>> BuildEntriesByDisplayLine(
        string baselineText,
        string currentDisplayText,
        IReadOnlyList<EditTextRevisionRecord> revisions,
        IReadOnlyList<EditHistoryChangeEntry> entries)
    {
        var result = new Dictionary<int, List<EditHistoryChangeEntry>>();
        // The line count sets the valid range for mapped numbers below.
        var currentLineCount = SplitLines(currentDisplayText).Length;

        for (var index = 0; index < revisions.Count; index++)
        {
            // Assumes entries[index] belongs to revisions[index], the order
            // BuildAttributedChangeEntries produces from a full index range.
            var localEntry = entries[index];
            var regions = AnalyzeDiffRegions(index == 0 ? baselineText : revisions[index - 1].SnapshotText, revisions[index].SnapshotText);
            // Maps snapshot numbers into currentDisplayText coordinates, not into effectiveCurrent
            // coordinates.
            var revisionLineMap = BuildLineNumberMap(SplitLines(revisions[index].SnapshotText), SplitLines(currentDisplayText));

            foreach (var snapshotLineNumber in regions.NewLineSet)
            {
                var targetLineNumber = revisionLineMap.GetValueOrDefault(snapshotLineNumber, snapshotLineNumber);
                // Numbers outside 1..currentLineCount are dropped; a number left unmapped can
                // exceed the current length.
                if (targetLineNumber <= 0 || targetLineNumber > currentLineCount)
                {
                    continue;
                }

                if (!result.TryGetValue(targetLineNumber, out var list))
                {
                    list = [];
                    result[targetLineNumber] = list;
                }

                // Several snapshot lines can land on the same current line, so an entry whose
                // EntryIndex is already in the list is not added again.
                if (!list.All(e => e.EntryIndex != localEntry.EntryIndex))
                {
                    continue;
                }

                list.Add(localEntry);
            }
        }

        // The keys are copied first because the loop writes back into the same dictionary.
        foreach (var displayLineNumber in result.Keys.ToList())
        {
            // Here DisplayLineNumber becomes the current-text line number. ApplyRevisionEdits
            // retargets again to the row position.
            result[displayLineNumber] = RetargetEntries(result[displayLineNumber], displayLineNumber).ToList();
        }

        return result;
    }

    private static Dictionary<int, int> BuildLineIndexByDisplayLine(
        IReadOnlyList<EditHistoryLineInfo> lines,
        string sourceText,
        string targetText)
    {
        var lineIndexByDisplayLine = new Dictionary<int, int>();

        for (var i = 0; i < lines.Count; i++)
        {
            var displayLineNumber = ResolveBaselineDisplayLineNumber(lines[i], sourceText, targetText);
            // Rows without any line number resolve to 0 and are left out.
            if (displayLineNumber <= 0)
            {
                continue;
            }

            // TryAdd keeps the first row per number. A deleted row's old-text number can equal
            // another row's current-text number, and the earlier row wins.
            lineIndexByDisplayLine.TryAdd(displayLineNumber, i + 1);
        }

        return lineIndexByDisplayLine;
    }

    internal static IReadOnlyList<EditHistoryChangeEntry> RetargetEntries(
        IReadOnlyList<EditHistoryChangeEntry> entriesForSameLine,
        int targetDisplayLineNumber)
    {
        // An empty list, or one entry already on the target, is returned as it is. A lone entry on
        // another line is copied with only DisplayLineNumber changed, so it keeps its
        // LineEditIndex and LineEditCount.
        if (entriesForSameLine.Count <= 1)
        {
            if (entriesForSameLine.Count == 1 && entriesForSameLine[0].DisplayLineNumber != targetDisplayLineNumber)
            {
                var single = entriesForSameLine[0];
                return
                [
                    new EditHistoryChangeEntry
                    {
                        EntryIndex = single.EntryIndex,
                        DisplayLineNumber = targetDisplayLineNumber,
                        AffectedDisplayLines = single.AffectedDisplayLines,
                        ChangeKind = single.ChangeKind,
                        HighlightColumnStart = single.HighlightColumnStart,
                        HighlightLength = single.HighlightLength,
                        Editor = single.Editor,
                        EditTime = single.EditTime,
                        RevisionSeq = single.RevisionSeq,
                        LineEditIndex = single.LineEditIndex,
                        LineEditCount = single.LineEditCount,
                    },
                ];
            }

            return entriesForSameLine;
        }

        // With several entries, positions are renumbered in list order. Three entries for seqs 2,
        // 5 and 7 become LineEditIndex 1, 2, 3 with LineEditCount 3.
        var result = new EditHistoryChangeEntry[entriesForSameLine.Count];
        for (var i = 0; i < entriesForSameLine.Count; i++)
        {
            var entry = entriesForSameLine[i];
            result[i] = new EditHistoryChangeEntry
            {
                EntryIndex = entry.EntryIndex,
                DisplayLineNumber = targetDisplayLineNumber,
                AffectedDisplayLines = entry.AffectedDisplayLines,
                ChangeKind = entry.ChangeKind,
                HighlightColumnStart = entry.HighlightColumnStart,
                HighlightLength = entry.HighlightLength,
                Editor = entry.Editor,
                EditTime = entry.EditTime,
                RevisionSeq = entry.RevisionSeq,
                LineEditIndex = i + 1,
                LineEditCount = entriesForSameLine.Count,
            };
        }

        return result;
    }

    private static EditHistoryLineInfo WithLineEdits(
        EditHistoryLineInfo line,
        IReadOnlyList<EditHistoryChangeEntry> edits)
    {
        // The passed record is not changed; a new record carries the copied fields plus the new
        // Edits.
        return new EditHistoryLineInfo
        {
            Text = line.Text,
            SourceLineNumber = line.SourceLineNumber,
            CompareNewLineNumber = line.CompareNewLineNumber,
            LineKind = line.LineKind,
            Segments = line.Segments,
            Edits = edits,
        };
    }

    private static int ResolveSourceDisplayLineNumber(EditHistoryLineInfo line)
    {
        // 0 stands for no line number, and callers drop values of 0 or less.
        return line.SourceLineNumber ?? 0;
    }

    /// <summary>
    /// Collects changed line numbers on each side. Edits mark both sides, inserts the new side and
    /// deletes the old side; equal lines are ignored. Null or empty text has zero lines.
    /// </summary>
    private static DiffLineSets AnalyzeDiffRegions(string? oldText, string? newText)
    {
        var oldLines = SplitLines(oldText);
        var newLines = SplitLines(newText);
        var operations = BuildLineDiffOperations(oldLines, newLines);
        var regions = new DiffLineSets();

        foreach (var operation in operations)
        {
            switch (operation.Kind)
            {
                case DiffOperationKind.Edit:
                    // `is > 0` rules out both null and non-positive numbers.
                    if (operation.SourceLine is > 0)
                    {
                        regions.OldLineSet.Add(operation.SourceLine.Value);
                    }

                    if (operation.NewLine is > 0)
                    {
                        regions.NewLineSet.Add(operation.NewLine.Value);
                    }
                    break;

                case DiffOperationKind.Insert:
                    if (operation.NewLine is > 0)
                    {
                        regions.NewLineSet.Add(operation.NewLine.Value);
                    }
                    break;

                case DiffOperationKind.Delete:
                    if (operation.SourceLine is > 0)
                    {
                        regions.OldLineSet.Add(operation.SourceLine.Value);
                    }
                    break;
            }
        }

        return regions;
    }

    /// <summary>
    /// 执行行级 diff 计算。
    /// 使用动态规划（DP）构建 LCS 长度表，通过回溯生成行操作列表。
    /// 相邻的相似 Insert + Delete 行对会被合并为 Edit 操作。
    /// </summary>
    /// <param name="oldLines">原始文本的行数组。</param>
    /// <param name="newLines">新文本的行数组。</param>
    /// <returns>行差异操作列表。</returns>
    private static List<DiffOperation> BuildLineDiffOperations(
        IReadOnlyList<string> oldLines,
        IReadOnlyList<string> newLines)
    {
        // lengths[i, j] is the LCS length of the first i old lines and the first j new lines; row
        // 0 and column 0 stay 0. The table holds (old count + 1) × (new count + 1) ints.
        var oldLength = oldLines.Count + 1;
        var newLength = newLines.Count + 1;
        var lengths = new int[oldLength, newLength];

        for (var oldIndex = 1; oldIndex < oldLength; oldIndex++)
        {
            for (var newIndex = 1; newIndex < newLength; newIndex++)
            {
                // Lines match only when their strings are exactly equal.
                lengths[oldIndex, newIndex] = oldLines[oldIndex - 1] == newLines[newIndex - 1]
                    ? lengths[oldIndex - 1, newIndex - 1] + 1
                    : Math.Max(lengths[oldIndex - 1, newIndex], lengths[oldIndex, newIndex - 1]);
            }
        }

        // Walks back from the end of both texts. Each step tries, in order: a blank-line shift, a
        // dropped line, the nearest exact match, a very similar pair, the LCS choice between
        // insert and delete, and a plain delete. Operations are collected last-first.
        var reversedOperations = new List<DiffOperation>();
        var oldCursor = oldLines.Count;
        var newCursor = newLines.Count;

        while (oldCursor > 0 || newCursor > 0)
        {
            // The new text has a blank line just above a line very similar to the current old
            // line, and the old text has none there. This emits an Edit plus an Insert of the
            // blank line, using one old and two new lines. Example: old "Total 10" against new ""
            // then "Total 12".
            if (oldCursor > 0 &&
                newCursor > 1 &&
                IsBlankLine(newLines[newCursor - 2]) &&
                (oldCursor < 2 || !IsBlankLine(oldLines[oldCursor - 2])) &&
                oldLines[oldCursor - 1] != newLines[newCursor - 1] &&
                LinesAreVerySimilar(oldLines[oldCursor - 1], newLines[newCursor - 1]))
            {
                reversedOperations.Add(new DiffOperation
                {
                    Kind = DiffOperationKind.Edit,
                    OldText = oldLines[oldCursor - 1],
                    NewText = newLines[newCursor - 1],
                    SourceLine = oldCursor,
                    NewLine = newCursor,
                });
                reversedOperations.Add(new DiffOperation
                {
                    Kind = DiffOperationKind.Insert,
                    NewText = newLines[newCursor - 2],
                    NewLine = newCursor - 1,
                });
                oldCursor--;
                newCursor -= 2;
                continue;
            }

            // The old line before the current one resembles the current new line, but the current
            // old line does not. The current old line is deleted and the earlier one is paired
            // with the new line as an Edit, using two old and one new line.
            if (oldCursor > 1 &&
                newCursor > 0 &&
                SimilarLines(oldLines[oldCursor - 2], newLines[newCursor - 1]) &&
                oldLines[oldCursor - 1] != newLines[newCursor - 1] &&
                !SimilarLines(oldLines[oldCursor - 1], newLines[newCursor - 1]))
            {
                reversedOperations.Add(new DiffOperation
                {
                    Kind = DiffOperationKind.Delete,
                    OldText = oldLines[oldCursor - 1],
                    SourceLine = oldCursor,
                });
                reversedOperations.Add(new DiffOperation
                {
                    Kind = DiffOperationKind.Edit,
                    OldText = oldLines[oldCursor - 2],
                    NewText = newLines[newCursor - 1],
                    SourceLine = oldCursor - 1,
                    NewLine = newCursor,
                });
                oldCursor -= 2;
                newCursor--;
                continue;
            }

            // 在新文件中向前查找与当前旧行完全相同的行，其间的新行均视为插入
            if (oldCursor > 0 && newCursor > 0)
            {
                // The scan can reach every new line above the cursor, so one step may cost time in
                // proportion to the new text's length.
                var oldLine = oldLines[oldCursor - 1];
                var matchOffset = -1;
                // Scans new lines back toward the start of the file and stops at the first match,
                // which is the smallest offset. When the old line appears more than once, it
                // pairs with the nearest matching new line, and only the new lines after that
                // match are emitted as inserts. For example, if old "x" is matched against new
                // lines "x","a","x" with the cursor at 3, the offset is 0, so no inserts are
                // emitted and "x" pairs with new line 3.
                for (var backward = 0; backward < newCursor; backward++)
                {
                    if (oldLine == newLines[newCursor - 1 - backward])
                    {
                        matchOffset = backward;
                        break;
                    }
                }

                // Without an exact match, the walk tries the similarity and LCS rules below.
                if (matchOffset >= 0)
                {
                    for (var i = 0; i < matchOffset; i++)
                    {
                        reversedOperations.Add(new DiffOperation
                        {
                            Kind = DiffOperationKind.Insert,
                            NewText = newLines[newCursor - 1 - i],
                            NewLine = newCursor - i,
                        });
                    }
                    newCursor -= matchOffset;

                    reversedOperations.Add(new DiffOperation
                    {
                        Kind = DiffOperationKind.Equal,
                        OldText = oldLine,
                        NewText = newLines[newCursor - 1],
                        SourceLine = oldCursor,
                        NewLine = newCursor,
                    });
                    oldCursor--;
                    newCursor--;
                    continue;
                }
            }

            // Very similar lines become an Edit before the LCS table is consulted.
            if (oldCursor > 0 && newCursor > 0 && LinesAreVerySimilar(oldLines[oldCursor - 1], newLines[newCursor - 1]))
            {
                reversedOperations.Add(new DiffOperation
                {
                    Kind = DiffOperationKind.Edit,
                    OldText = oldLines[oldCursor - 1],
                    NewText = newLines[newCursor - 1],
                    SourceLine = oldCursor,
                    NewLine = newCursor,
                });
                oldCursor--;
                newCursor--;
                continue;
            }

            // Ties prefer Insert. Because the walk runs backwards, the insert then follows the
            // delete in final order, an adjacent Delete+Insert that MergeInsertDeletePairs can
            // pair.
            if (newCursor > 0 && (oldCursor == 0 || lengths[oldCursor, newCursor - 1] >= lengths[oldCursor - 1, newCursor]))
            {
                reversedOperations.Add(new DiffOperation
                {
                    Kind = DiffOperationKind.Insert,
                    NewText = newLines[newCursor - 1],
                    NewLine = newCursor,
                });
                newCursor--;
                continue;
            }

            if (oldCursor > 0)
            {
                reversedOperations.Add(new DiffOperation
                {
                    Kind = DiffOperationKind.Delete,
                    OldText = oldLines[oldCursor - 1],
                    SourceLine = oldCursor,
                });
                oldCursor--;
            }
        }

        // Restores top-to-bottom order, which MergeInsertDeletePairs needs for its adjacency
        // checks.
        reversedOperations.Reverse();
        return MergeInsertDeletePairs(reversedOperations);
    }

    private static bool IsBlankLine(string? text)
    {
        return string.IsNullOrWhiteSpace(text);
    }

    private static bool LinesAreVerySimilar(string left, string right)
    {
        // An empty line is similar only to another empty line.
        if (left == right) return true;
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return false;

        // ratio is the share of the longer line kept by the LCS. Example: lengths 8 and 8 with LCS
        // 7 gives 0.875, which is true. LCS 6 gives 0.75 and distance 2, true by the second test.
        // Length 20 with LCS 14 gives 0.7 but distance 6, which is false.
        var maxLen = Math.Max(left.Length, right.Length);
        var lcsLen = ComputeLcsLength(left, right);
        var editDistance = maxLen - lcsLen;
        var ratio = (double)lcsLen / maxLen;

        return ratio >= 0.80 || (ratio >= 0.65 && editDistance <= 3);
    }

    /// <summary>
    /// 判断两行文本是否「相似」：支持高相似度、子串包含、最长公共子序列比率三种判据。
    /// </summary>
    private static bool SimilarLines(string left, string right)
    {
        // Identical lines count as not similar, so the dropped-line rule only fires for lines that
        // differ. Otherwise a line passes on high similarity, substring containment, or an LCS
        // ratio of at least 0.55.
        if (left == right) return false;

        if (LinesAreVerySimilar(left, right))
        {
            return true;
        }

        // Relax comparison for technical text: substring containment or lower LCS ratio
        var maxLen = Math.Max(left.Length, right.Length);
        if (maxLen == 0) return false;

        // Lines shorter than 4 characters can only pass the very-similar test above.
        if (Math.Min(left.Length, right.Length) < 4)
        {
            return false;
        }

        // If one string is a substring of the other (e.g., "2. Peak value: 114.01 W" vs "Peak value: 114.24 W"),
        // treat as similar even if remaining characters differ
        if (right.Contains(left, StringComparison.Ordinal) || left.Contains(right, StringComparison.Ordinal))
        {
            return true;
        }

        var lcsLen = ComputeLcsLength(left, right);
        var ratio = (double)lcsLen / maxLen;

        return ratio >= 0.55;
    }

    /// <summary>
    /// A character-level LCS over UTF-16 chars, using a full table of (left + 1) × (right + 1)
    /// ints.
    /// </summary>
    private static int ComputeLcsLength(string left, string right)
    {
        var oldLength = left.Length + 1;
        var newLength = right.Length + 1;
        var lengths = new int[oldLength, newLength];

        for (var oldIndex = 1; oldIndex < oldLength; oldIndex++)
        {
            for (var newIndex = 1; newIndex < newLength; newIndex++)
            {
                lengths[oldIndex, newIndex] = left[oldIndex - 1] == right[newIndex - 1]
                    ? lengths[oldIndex - 1, newIndex - 1] + 1
                    : Math.Max(lengths[oldIndex - 1, newIndex], lengths[oldIndex, newIndex - 1]);
            }
        }

        return lengths[left.Length, right.Length];
    }

    /// <summary>
    /// 合并相邻的 Insert+Delete 或 Delete+Insert 相似行对为 Edit 操作，
    /// 避免将相似行显示为独立的插入和删除。
    /// </summary>
    private static List<DiffOperation> MergeInsertDeletePairs(List<DiffOperation> operations)
    {
        // Scans left to right; a merged pair consumes both operations, so each operation joins at
        // most one pair.
        var merged = new List<DiffOperation>();
        var index = 0;
        while (index < operations.Count)
        {
            if (index + 1 < operations.Count &&
                TryMergeInsertDeletePair(operations[index], operations[index + 1], out var pairedOp))
            {
                merged.Add(pairedOp!);
                index += 2;
                continue;
            }

            merged.Add(operations[index]);
            index++;
        }

        return merged;
    }

    private static bool TryMergeInsertDeletePair(
        DiffOperation first,
        DiffOperation second,
        out DiffOperation? merged)
    {
        merged = null;

        // The Edit takes its old number from the delete and its new number from the insert,
        // whichever comes first.
        if (first.Kind == DiffOperationKind.Delete &&
            second.Kind == DiffOperationKind.Insert &&
            SimilarLinesForPairing(first.OldText, second.NewText))
        {
            merged = new DiffOperation
            {
                Kind = DiffOperationKind.Edit,
                OldText = first.OldText,
                NewText = second.NewText,
                SourceLine = first.SourceLine,
                NewLine = second.NewLine,
            };
            return true;
        }

        if (first.Kind == DiffOperationKind.Insert &&
            second.Kind == DiffOperationKind.Delete &&
            SimilarLinesForPairing(second.OldText, first.NewText))
        {
            merged = new DiffOperation
            {
                Kind = DiffOperationKind.Edit,
                OldText = second.OldText,
                NewText = first.NewText,
                SourceLine = second.SourceLine,
                NewLine = first.NewLine,
            };
            return true;
        }

        return false;
    }

    /// <summary>
    /// The left argument is always the deleted line and the right the inserted one. Pairing is
    /// accepted unless the old line has at most 2 characters and the new one is more than three
    /// times as long. Example: "ab" against "abcdefg" (7 &gt; 6) is rejected, while "ab" against
    /// "abcdef" is paired.
    /// </summary>
    private static bool SimilarLinesForPairing(string? left, string? right)
    {
        left ??= string.Empty;
        right ??= string.Empty;

        if (LinesAreVerySimilar(left, right))
        {
            return true;
        }

        // An empty side always pairs, so a blank old line next to any insert becomes an Edit.
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
        {
            return true;
        }

        var leftLength = left.Length;
        var rightLength = right.Length;
        if (leftLength <= 2 && rightLength > leftLength * 3)
        {
            return false;
        }

        return true;
    }

    private static string BuildPreviewText(IReadOnlyList<EditHistoryDiffSegment> segments)
    {
        // The row shows exactly the segment texts joined in order.
        return string.Concat(segments.Select(static segment => segment.Text));
    }

    private static DateTimeOffset? ParseRevisionTime(string? value)
    {
        // Parsing uses the current culture; null or unparsable values give null.
        return DateTimeOffset.TryParse(value, out var parsed)
            ? parsed
            : null;
    }

    private static string[] SplitLines(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        // CRLF is replaced first so it does not become two breaks. Empty text yields no lines, but
        // "a\n" yields "a" plus a trailing empty line.
        return text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
    }

    /// <summary>
    /// Holds the 1-based changed line numbers, new-text numbers in one set and old-text numbers in
    /// the other.
    /// </summary>
    private sealed class DiffLineSets
    {
        public HashSet<int> NewLineSet { get; } = [];
        public HashSet<int> OldLineSet { get; } = [];
    }

    private enum DiffOperationKind
    {
        Equal,
        Insert,
        Delete,
        /// <summary>
        /// Edit pairs one old line with one new line treated as the same line changed.
        /// </summary>
        Edit,
    }

    private sealed class DiffOperation
    {
        public required DiffOperationKind Kind { get; init; }
        public string? OldText { get; init; }
        public string? NewText { get; init; }
        /// <summary>
        /// SourceLine is the 1-based old-text number and is null for inserts; NewLine is the
        /// 1-based new-text number and is null for deletes.
        /// </summary>
        public int? SourceLine { get; init; }
        public int? NewLine { get; init; }
    }
}
