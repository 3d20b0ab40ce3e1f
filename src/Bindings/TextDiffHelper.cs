/*
 * Supports splicing edited text and presenting it as diff segments. Texts are normalized before
 * line work, and a prefix-mid-suffix splice is reassembled and split into lines. Fragments are
 * packaged as Equal and Insert segments in a fixed order, and empty texts are omitted except in
 * the single-insert builder.
 */
using System;
using System.Collections.Generic;
using EditHistoryStrings;
using Peltebex.ProofMate.Features.EditHistory;
using Peltebex.ProofMate.Storage.Services;

namespace Bindings;

/// <summary>
/// 用于辅助文本差异处理的静态类。
/// 提供文本规范化以及构建插入/相同片段的方法。
/// </summary>
internal static class TextDiffHelper
{
    /// <summary>
    /// 规范化原始文本 — 将换行符统一为 '\n'。
    /// </summary>
    public static string Normalize(string raw)
    {
        // The table-string replacement runs first with ordinal comparison; any '\r' still left
        // afterwards becomes '\n'.
        return raw.Replace(TextTable.nxw(), TextTable.GetEntry272(), StringComparison.Ordinal).Replace('\r', '\n');
    }

    /// <summary>
    /// 若 <paramref name="newText"/> 为空，返回 <paramref name="old"/> 从第 <paramref name="prefixLen"/> 个字符起的剩余文本
    /// （越界时返回空字符串）；否则返回 <paramref name="newText"/>。
    /// </summary>
    public static string SubstringOrOverride(string old, int prefixLen, string newText)
    {
        // A null or empty newText means the rest of old is kept: old "abcdef", prefixLen 2 and
        // newText "" give "cdef", while prefixLen 6 or more gives "".
        if (string.IsNullOrEmpty(newText))
        {
            if (prefixLen >= old.Length)
            {
                return string.Empty;
            }

            return old.Substring(prefixLen);
        }

        return newText;
    }

    /// <summary>
    /// 将 <paramref name="beforeNormalized"/> 的前 <paramref name="prefixLen"/> 个字符、规范化后的 <paramref name="mid"/>
    /// 以及剩余文本拼接后按行拆分。
    /// </summary>
    public static string[] JoinAndSplitLines(string beforeNormalized, int prefixLen, string mid, string suffix)
    {
        // For example, before "hello world", prefixLen 6, mid "big " and suffix "" give "hello " +
        // "big " + "world". The suffix path clamps an oversized prefixLen, but the prefix
        // Substring needs prefixLen to be at most beforeNormalized.Length.
        string suffixText = SubstringOrOverride(beforeNormalized, prefixLen, suffix);
        string prefixText = prefixLen > 0 ? beforeNormalized.Substring(0, prefixLen) : string.Empty;
        // Only mid is normalized here; the prefix and suffix text are used as passed.
        string midForStorage = Normalize(mid);
        return TextLineMap.SplitLines(prefixText + midForStorage + suffixText);
    }

    /// <summary>
    /// 返回规范化后的 <paramref name="text"/> 中第一个 '\n' 之前的所有字符。
    /// </summary>
    public static string FirstLine(string text)
    {
        string normalized = Normalize(text);
        // "a\nb\nc" gives "a"; text without a line break is returned whole after normalization.
        int idx = normalized.IndexOf('\n');
        if (idx >= 0) return normalized.Substring(0, idx);
        return normalized;
    }

    /// <summary>
    /// 返回规范化后的 <paramref name="text"/> 中最后一个 '\n' 之后的文本。
    /// </summary>
    public static string LastLine(string text)
    {
        string normalized = Normalize(text);
        // "a\nb\nc" gives "c"; a trailing break, as in "a\n", gives an empty string.
        int idx = normalized.LastIndexOf('\n');
        if (idx >= 0) return normalized.Substring(idx + 1);
        return normalized;
    }

    /// <summary>
    /// 构建差异片段：<paramref name="deleted"/> 作为相同片段，<paramref name="inserted"/> 作为插入片段。
    /// 空文本不生成片段。
    /// </summary>
    public static IReadOnlyList<EditHistoryDiffSegment> BuildEqualInsertSegments(string deleted, string inserted)
    {
        // The list is empty when both texts are empty, and Equal always comes before Insert.
        var segments = new List<EditHistoryDiffSegment>();
        if (deleted.Length > 0)
        {
            segments.Add(new EditHistoryDiffSegment
            {
                Kind = EditHistoryDiffSegmentKind.Equal,
                Text = deleted
            });
        }

        if (inserted.Length > 0)
        {
            segments.Add(new EditHistoryDiffSegment
            {
                Kind = EditHistoryDiffSegmentKind.Insert,
                Text = inserted
            });
        }

        return segments;
    }

    /// <summary>
    /// 构建差异片段：<paramref name="originalPrefix"/> 作为插入片段，<paramref name="insertedSuffix"/> 作为相同片段。
    /// 空文本不生成片段。
    /// </summary>
    public static IReadOnlyList<EditHistoryDiffSegment> BuildInsertEqualSegments(string originalPrefix, string insertedSuffix)
    {
        // This mirrors BuildEqualInsertSegments with the order reversed: Insert first, then Equal.
        var segments = new List<EditHistoryDiffSegment>();
        if (originalPrefix.Length > 0)
        {
            segments.Add(new EditHistoryDiffSegment
            {
                Kind = EditHistoryDiffSegmentKind.Insert,
                Text = originalPrefix
            });
        }

        if (insertedSuffix.Length > 0)
        {
            segments.Add(new EditHistoryDiffSegment
            {
                Kind = EditHistoryDiffSegmentKind.Equal,
                Text = insertedSuffix
            });
        }

        return segments;
    }

    /// <summary>
    /// 纯插入：整个 <paramref name="inserted"/> 以插入方式显示。
    /// </summary>
    public static IReadOnlyList<EditHistoryDiffSegment> BuildInsertSegment(string inserted) =>
        [new EditHistoryDiffSegment { Kind = EditHistoryDiffSegmentKind.Insert, Text = inserted }];
}
