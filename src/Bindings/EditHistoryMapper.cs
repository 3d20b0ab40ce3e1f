/*
 * Turns per-line edit records and standalone change entries into the flat row list of the edit
 * history, and finds rows in such a list again. Changes are gathered into one group per line, with
 * duplicates removed by ChangeKey. The groups are then ordered, and each one expands into an
 * optional header row plus one row per change. Lookups scan linearly and return -1 when nothing
 * matches. They compare change rows by ChangeKey, so rows of a rebuilt list still match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EditHistoryStrings;
using Peltebex.ProofMate.Features.EditHistory;

namespace Bindings;

/// <summary>
/// 将编辑历史条目按行分组，并转换为编辑历史列表的显示行。
/// </summary>
internal static class EditHistoryMapper
{
    /// <summary>
    /// 按最早编辑时间和行号排序分组，展开为显示行。
    /// </summary>
    public static IReadOnlyList<DisplayEntry> BuildDisplayEntries(
        IReadOnlyList<EditHistoryLineInfo> lines,
        IReadOnlyList<EditHistoryChangeEntry> entries)
    {
        // Groups sort by their earliest edit time, then by line number; LatestEditTime holds the
        // minimum, as set by EarlierOf. Each line has only one group, so this order does not
        // depend on dictionary order.
        var ordered = GroupEntries(lines, entries)
            .OrderBy(group => group.LatestEditTime)
            .ThenBy(group => group.LineNumber);
        return ordered.SelectMany(EnumerateGroup).ToList();
    }

    /// <summary>
    /// The search uses AreEntriesEqual, so header rows match on line number and line set, and
    /// change rows match on ChangeKey.
    /// </summary>
    public static int IndexOfEntry(IReadOnlyList<DisplayEntry> entries, DisplayEntry target)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            if (AreEntriesEqual(entries[i], target))
            {
                return i;
            }
        }

        return -1;
    }

    public static int IndexOfChange(IReadOnlyList<DisplayEntry> entries, EditHistoryChangeEntry change)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            // Keys are compared rather than references, so an equal change from a rebuilt list
            // still matches.
            if (entries[i].Kind == ToggleState.Change
                && entries[i].ChangeEntry is { } entryChange
                && ChangeKey.FromChangeEntry(entryChange) == ChangeKey.FromChangeEntry(change))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// 优先返回该行的行标题，没有行标题时返回该行的第一条修改。
    /// </summary>
    public static int IndexOfDisplayLine(IReadOnlyList<DisplayEntry> entries, int lineNumber)
    {
        int headerIndex = IndexOfLineHeader(entries, lineNumber);
        if (headerIndex < 0)
        {
            // A line with a single change has no header row, so the search falls back to that
            // line's first change row.
            return IndexOfDisplayLine(entries, lineNumber, null);
        }

        return headerIndex;
    }

    public static int IndexOfLineHeader(IReadOnlyList<DisplayEntry> entries, int lineNumber)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].Kind == ToggleState.LineHeader && entries[i].LineNumber == lineNumber)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// 优先查找 <paramref name="preferredEntry"/>，否则返回该行的第一条修改。
    /// </summary>
    public static int IndexOfDisplayLine(
        IReadOnlyList<DisplayEntry> entries,
        int lineNumber,
        EditHistoryChangeEntry? preferredEntry = null)
    {
        if (preferredEntry is not null)
        {
            int preferredIndex = IndexOfChange(entries, preferredEntry);
            if (preferredIndex >= 0)
            {
                return preferredIndex;
            }
        }

        // A row's LineNumber is its group line, which for a multi-line entry is the lowest
        // affected line.
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].Kind == ToggleState.Change && entries[i].LineNumber == lineNumber)
            {
                return i;
            }
        }

        return -1;
    }

    public static bool AreEntriesEqual(DisplayEntry left, DisplayEntry right)
    {
        if (left.Kind != right.Kind)
        {
            return false;
        }

        if (left.Kind == ToggleState.LineHeader)
        {
            if (left.LineNumber == right.LineNumber)
            {
                // Only the right side is sorted here; headers from CollectDisplayLines are already
                // ascending and free of duplicates, so equal line sets compare equal.
                return left.AffectedLines.SequenceEqual(right.AffectedLines.OrderBy(line => line));
            }

            return false;
        }

        // Change rows that lack a ChangeEntry never match, not even each other.
        return left.ChangeEntry is not null
            && right.ChangeEntry is not null
            && ChangeKey.FromChangeEntry(left.ChangeEntry) == ChangeKey.FromChangeEntry(right.ChangeEntry);
    }

    private static IReadOnlyList<int> CollectDisplayLines(LineGroup group)
    {
        var lines = new SortedSet<int> { group.LineNumber };
        foreach (var change in group.Changes)
        {
            IReadOnlyList<int> affected = change.AffectedDisplayLines.Count > 0
                ? change.AffectedDisplayLines
                : [group.LineNumber];
            foreach (int line in affected)
            {
                lines.Add(line);
            }
        }

        return lines.ToList();
    }

    /// <summary>
    /// 多条修改的分组先输出行标题，然后逐条输出修改。
    /// </summary>
    private static IEnumerable<DisplayEntry> EnumerateGroup(LineGroup group)
    {
        // A single change is shown without a header; two or more changes get a header listing
        // every line they touch.
        if (group.Changes.Count > 1)
        {
            yield return new DisplayEntry
            {
                Kind = ToggleState.LineHeader,
                LineNumber = group.LineNumber,
                AffectedLines = CollectDisplayLines(group)
            };
        }

        foreach (var change in group.Changes)
        {
            // Every change row takes the group's line number, and an empty affected-line list
            // falls back to that number.
            yield return new DisplayEntry
            {
                Kind = ToggleState.Change,
                LineNumber = group.LineNumber,
                AffectedLines = change.AffectedDisplayLines.Count > 0
                    ? change.AffectedDisplayLines
                    : [group.LineNumber],
                ChangeEntry = change
            };
        }
    }

    private static List<LineGroup> GroupEntries(
        IReadOnlyList<EditHistoryLineInfo> lines,
        IReadOnlyList<EditHistoryChangeEntry> entries)
    {
        var groupsByLine = new Dictionary<int, LineGroup>();
        var seen = new HashSet<ChangeKey>();

        for (int index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (!line.IsChanged || line.Edits.Count == 0)
            {
                continue;
            }

            int lineNumber = index + 1;
            var group = GetOrAddGroup(groupsByLine, lineNumber);
            foreach (var edit in line.Edits)
            {
                // seen drops a change already kept on an earlier line, so a change listed under
                // several lines appears only once.
                if (seen.Add(ChangeKey.FromChangeEntry(edit)))
                {
                    group.Changes.Add(edit);
                    group.LatestEditTime = EarlierOf(group.LatestEditTime, edit.EditTime);
                }
            }
        }

        foreach (var entry in entries)
        {
            IReadOnlyList<int> affected = entry.AffectedDisplayLines.Count > 0
                ? entry.AffectedDisplayLines
                : [entry.DisplayLineNumber];

            // A standalone entry is attached only if some affected line lacks a group with
            // changes. Because && short-circuits, skipped entries are not recorded in seen.
            if (!affected.All(line => groupsByLine.ContainsKey(line) && groupsByLine[line].Changes.Count > 0)
                && seen.Add(ChangeKey.FromChangeEntry(entry)))
            {
                int firstLine = affected.Min();
                var group = GetOrAddGroup(groupsByLine, firstLine);
                group.DisplayLines = affected.OrderBy(line => line).ToList();
                group.Changes.Add(entry);
                group.LatestEditTime = EarlierOf(group.LatestEditTime, entry.EditTime);
            }
        }

        foreach (var group in groupsByLine.Values)
        {
            // Changes without an EditTime sort as MinValue, before all timed ones; ties break on
            // LineEditIndex.
            group.Changes = group.Changes
                .OrderBy(change => change.EditTime ?? DateTimeOffset.MinValue)
                .ThenBy(change => change.LineEditIndex)
                .ToList();
        }

        return groupsByLine.Values.ToList();
    }

    private static LineGroup GetOrAddGroup(Dictionary<int, LineGroup> groupsByLine, int lineNumber)
    {
        if (!groupsByLine.TryGetValue(lineNumber, out var group))
        {
            group = new LineGroup
            {
                LineNumber = lineNumber,
                DisplayLines = [lineNumber]
            };
            groupsByLine[lineNumber] = group;
        }

        return group;
    }

    /// <summary>
    /// Starting from MaxValue, candidate 10:00 gives 10:00, a later candidate of 09:00 gives 09:00,
    /// and null keeps 09:00.
    /// </summary>
    private static DateTimeOffset EarlierOf(DateTimeOffset current, DateTimeOffset? candidate)
    {
        if (candidate is null || candidate.Value >= current)
        {
            return current;
        }

        return candidate.Value;
    }

    private sealed class LineGroup
    {
        public int LineNumber { get; init; }

        public IReadOnlyList<int> DisplayLines { get; set; } = Array.Empty<int>();

        public List<EditHistoryChangeEntry> Changes { get; set; } = new List<EditHistoryChangeEntry>();

        /// <summary>
        /// The value starts at MaxValue so the first timed change replaces it; groups with no
        /// EditTime at all keep it and sort after timed groups.
        /// </summary>
        public DateTimeOffset LatestEditTime { get; set; } = DateTimeOffset.MaxValue;
    }

    private readonly record struct ChangeKey(int Revision, int EntryIndex, string Text)
    {
        public static ChangeKey FromChangeEntry(EditHistoryChangeEntry entry)
        {
            // Multi-line changes key on their sorted affected lines plus the display line; for
            // example, [7,5] becomes "5,7".
            if (entry.AffectedDisplayLines.Count > 1)
            {
                string lines = string.Join(',', entry.AffectedDisplayLines.OrderBy(line => line));
                return new ChangeKey(
                    entry.RevisionSeq,
                    entry.EntryIndex,
                    $"{TextTable.qhz()}{lines}{TextTable.qia()}{entry.DisplayLineNumber}");
            }

            // A line edited once keys on its number alone; when there are several edits,
            // LineEditIndex is appended to tell them apart.
            string text = entry.LineEditCount <= 1
                ? entry.DisplayLineNumber.ToString()
                : $"{entry.DisplayLineNumber}{TextTable.nkw()}{entry.LineEditIndex}";
            return new ChangeKey(entry.RevisionSeq, entry.EntryIndex, text);
        }
    }
}
