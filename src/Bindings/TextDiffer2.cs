/*
 * Computes inline text differences. Compute splits both strings into tokens, aligns them with
 * Align and merges the steps into segments. Within each run of changes, the removed text comes
 * first as one Delete and the added text follows as one Insert, while adjacent equal tokens are
 * joined. TextDiffer uses Align for line-level alignment too. The Build-based helpers put segment
 * lists together directly from known kept and added parts, dropping empty ones.
 */
using System.Globalization;
using Peltebex.ProofMate.Features.EditHistory;

namespace Bindings;

/// <summary>
/// 行内文本差异：按词元（拉丁词、藏文音节、单个汉字或符号）求最长公共子序列，
/// 再把结果合并成相同、删除、插入片段。
/// </summary>
internal static class TextDiffer2
{
    public static IReadOnlyList<EditHistoryDiffSegment> Compute(string oldText, string newText)
    {
        // Null input is treated as empty text.
        var oldTokens = Tokenize(oldText ?? string.Empty);
        var newTokens = Tokenize(newText ?? string.Empty);
        var segments = new List<EditHistoryDiffSegment>();
        var deleted = string.Empty;
        var inserted = string.Empty;

        foreach (var (kind, oldIndex, newIndex) in Align(oldTokens, newTokens))
        {
            if (kind == EditHistoryDiffSegmentKind.Delete)
            {
                // Removed tokens build up until the next equal token closes the run.
                deleted += oldTokens[oldIndex];
                continue;
            }

            if (kind == EditHistoryDiffSegmentKind.Insert)
            {
                inserted += newTokens[newIndex];
                continue;
            }

            // 一段改动结束时先输出删除再输出插入，相邻的相同片段并在一起。
            Flush(segments, deleted, inserted);
            // Both buffers are cleared so the next run starts empty.
            deleted = inserted = string.Empty;
            // Example: "the cat" against "the dog" gives Equal "the ", then Delete "cat" and
            // Insert "dog".
            Append(segments, EditHistoryDiffSegmentKind.Equal, oldTokens[oldIndex]);
        }

        // Writes out a change run that reaches the end of the text.
        Flush(segments, deleted, inserted);
        return segments;
    }

    public static IReadOnlyList<EditHistoryDiffSegment> BuildDiffSegments(string previousText, string currentText) =>
        Compute(previousText, currentText);

    public static IReadOnlyList<EditHistoryDiffSegment> CreateInsertSegments(string text) =>
        Build((EditHistoryDiffSegmentKind.Insert, text));

    /// <summary>
    /// 保留的前缀为相同片段，新增的尾部为插入片段。
    /// </summary>
    public static IReadOnlyList<EditHistoryDiffSegment> BuildRangeInsertAndDeleteSegments(string common, string inserted) =>
        Build((EditHistoryDiffSegmentKind.Equal, common), (EditHistoryDiffSegmentKind.Insert, inserted));

    /// <summary>
    /// 新增的前缀为插入片段，保留的后缀为相同片段。
    /// </summary>
    public static IReadOnlyList<EditHistoryDiffSegment> BuildInsertAndKeepSuffixSegments(string prefix, string suffix) =>
        Build((EditHistoryDiffSegmentKind.Insert, prefix), (EditHistoryDiffSegmentKind.Equal, suffix));

    /// <summary>
    /// 合并行：当前文本以首行开头、以末行结尾时成立，首行保留为相同片段，其后的部分为插入片段。
    /// </summary>
    public static bool TryGetRangeDiffSegmentsFromEndpoints(
        string startText,
        string endText,
        string currentText,
        out IReadOnlyList<EditHistoryDiffSegment>? segments)
    {
        segments = null;
        // Both endpoints must fit without overlapping. Start "ab", end "cd" and current "abXcd"
        // give Equal "ab" and Insert "Xcd", so the end text also falls in the insert.
        if (currentText.Length < startText.Length + endText.Length
            || !currentText.StartsWith(startText, StringComparison.Ordinal)
            || !currentText.EndsWith(endText, StringComparison.Ordinal))
            return false;

        segments = BuildRangeInsertAndDeleteSegments(startText, currentText[startText.Length..]);
        return true;
    }

    /// <summary>
    /// 两个序列按最长公共子序列对齐，按顺序给出每一步：相同（两边下标）、删除（旧下标）或插入（新下标）。
    /// 同一段改动里删除排在插入之前。
    /// </summary>
    internal static List<(EditHistoryDiffSegmentKind Kind, int OldIndex, int NewIndex)> Align<T>(IReadOnlyList<T> oldItems, IReadOnlyList<T> newItems)
    {
        // For strings, the default comparer compares ordinal character values.
        var comparer = EqualityComparer<T>.Default;
        // lengths[i, j] 是 oldItems[i..] 与 newItems[j..] 的最长公共子序列长度。
        var lengths = new int[oldItems.Count + 1, newItems.Count + 1];
        for (var i = oldItems.Count - 1; i >= 0; i--)
        {
            for (var j = newItems.Count - 1; j >= 0; j--)
            {
                lengths[i, j] = comparer.Equals(oldItems[i], newItems[j])
                    ? lengths[i + 1, j + 1] + 1
                    : Math.Max(lengths[i + 1, j], lengths[i, j + 1]);
            }
        }

        var steps = new List<(EditHistoryDiffSegmentKind, int, int)>();
        int oldCursor = 0, newCursor = 0;
        while (oldCursor < oldItems.Count || newCursor < newItems.Count)
        {
            // Matching heads are always taken as an equal step.
            if (oldCursor < oldItems.Count && newCursor < newItems.Count && comparer.Equals(oldItems[oldCursor], newItems[newCursor]))
                steps.Add((EditHistoryDiffSegmentKind.Equal, oldCursor++, newCursor++));
            else if (oldCursor < oldItems.Count && (newCursor == newItems.Count || lengths[oldCursor + 1, newCursor] >= lengths[oldCursor, newCursor + 1]))
                steps.Add((EditHistoryDiffSegmentKind.Delete, oldCursor++, -1));
            else
                steps.Add((EditHistoryDiffSegmentKind.Insert, -1, newCursor++));
        }

        return steps;
    }

    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var start = 0;
        // Cuts before position i unless the characters on both sides of it are word characters.
        // "ab,c" gives "ab", ",", "c", empty text gives no tokens, and each space is a token of
        // its own.
        for (var i = 1; i <= text.Length; i++)
        {
            if (i < text.Length && IsWordChar(text[i - 1]) && IsWordChar(text[i]))
                continue;

            tokens.Add(text[start..i]);
            start = i;
        }

        return tokens;
    }

    /// <summary>
    /// 拉丁词与藏文音节（含元音符号）连成一个词元；汉字逐字比较。
    /// </summary>
    private static bool IsWordChar(char c)
    {
        // Characters at or above U+2E80, which include CJK ideographs, never join, so each becomes
        // its own token. The Tibetan block lies below this bound, so its letters and marks can
        // join.
        if (c >= '\u2E80')
            return false;

        // Combining marks count as word characters, so a vowel sign stays in the same token as its
        // base letter.
        return char.IsLetterOrDigit(c)
            || CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;
    }

    private static void Flush(List<EditHistoryDiffSegment> segments, string deleted, string inserted)
    {
        Append(segments, EditHistoryDiffSegmentKind.Delete, deleted);
        Append(segments, EditHistoryDiffSegmentKind.Insert, inserted);
    }

    private static void Append(List<EditHistoryDiffSegment> segments, EditHistoryDiffSegmentKind kind, string text)
    {
        // Empty text adds nothing, so empty parts never produce segments.
        if (text.Length == 0)
            return;

        // Text that follows a segment of the same kind is joined onto it, and that segment is
        // replaced with the combined text.
        if (segments.Count > 0 && segments[^1].Kind == kind)
        {
            segments[^1] = new EditHistoryDiffSegment { Kind = kind, Text = segments[^1].Text + text };
            return;
        }

        segments.Add(new EditHistoryDiffSegment { Kind = kind, Text = text });
    }

    private static IReadOnlyList<EditHistoryDiffSegment> Build(params (EditHistoryDiffSegmentKind Kind, string Text)[] parts)
    {
        var segments = new List<EditHistoryDiffSegment>();
        foreach (var (kind, text) in parts)
            Append(segments, kind, text);

        return segments;
    }
}
