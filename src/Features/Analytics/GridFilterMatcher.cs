/*
 * Applies the analytics grid filters to log and duration rows, and offers helpers to build
 * distinct option lists and refill observable collections. Each Filter method keeps a row only
 * when every condition passes, combining MatchText for text columns with MatchNumber for counts
 * and durations. Durations stored in milliseconds are divided by MsPerMinute so they are compared
 * against minute values. Operator strings are mapped by ParseOperator, and anything unrecognised
 * disables that condition.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using static Peltebex.ProofMate.Features.Analytics.AnalyticsViewModel;
using static Peltebex.ProofMate.Services.ActiveLogAnalytics;

namespace Peltebex.ProofMate.Features.Analytics;

/// <summary>
/// 统计表格的筛选规则：文本条件为不区分大小写的包含匹配，空条件不筛选；
/// 数值条件按操作符（&gt;=、&lt;=、=）比较，值为空时不筛选；时长以分钟比较。
/// </summary>
public static class GridFilterMatcher
{
    /// <summary>
    /// 60,000 ms per minute, so a row with 90,000 ms compares as 1.5 minutes.
    /// </summary>
    private const decimal MsPerMinute = 60000m;

    public static IReadOnlyList<string> NormalizeDistinctSorted(IEnumerable<string?> values)
    {
        // Drops null and blank values, trims, removes case-insensitive duplicates keeping the
        // first seen and sorts ignoring case: [" b", "A ", "a"] becomes ["A", "b"].
        return values
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Select(static x => x!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static void ReplaceAll<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Clears and then adds one item at a time, so bound views get a reset followed by one add
        // per item.
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    public static List<ActiveLogItem> FilterRawLogItems(IEnumerable<ActiveLogItem> items, RawLogGridFilter filter)
    {
        return items.Where(x =>
                MatchText(x.FileName, filter.FileName)
                && MatchText(x.UserName, filter.UserName)
                && MatchText(x.Action, filter.Action)
                && MatchNumber(x.DurationMs / MsPerMinute, filter.DurationOperator, filter.DurationMinutes))
            .ToList();
    }

    public static List<PersonFileDurationItem> FilterPersonFileItems(IEnumerable<PersonFileDurationItem> items, PersonFileGridFilter filter)
    {
        return items.Where(x =>
                MatchText(x.ScopeText, filter.ScopeText)
                && MatchText(x.UserName, filter.UserName)
                && MatchText(x.FileName, filter.FileName)
                && MatchNumber(x.SessionCount, filter.SessionCountOperator, filter.SessionCountValue)
                && MatchNumber(x.AverageDurationMs / MsPerMinute, filter.AverageDurationOperator, filter.AverageDurationMinutes))
            .ToList();
    }

    public static List<PersonTotalDurationItem> FilterPersonTotalItems(IEnumerable<PersonTotalDurationItem> items, PersonTotalGridFilter filter)
    {
        return items.Where(x =>
                MatchText(x.ScopeText, filter.ScopeText)
                && MatchText(x.UserName, filter.UserName)
                && MatchNumber(x.SessionCount, filter.SessionCountOperator, filter.SessionCountValue)
                && MatchNumber(x.TotalDurationMs / MsPerMinute, filter.TotalDurationOperator, filter.TotalDurationMinutes))
            .ToList();
    }

    public static List<PersonDailyDurationItem> FilterPersonDailyItems(IEnumerable<PersonDailyDurationItem> items, PersonDailyGridFilter filter)
    {
        return items.Where(x =>
                MatchText(x.ScopeText, filter.ScopeText)
                && MatchText(x.UserName, filter.UserName)
                && (filter.FilterDate is null || x.Date == DateOnly.FromDateTime(filter.FilterDate.Value))
                && MatchNumber(x.SessionCount, filter.SessionCountOperator, filter.SessionCountValue)
                && MatchNumber(x.TotalDurationMs / MsPerMinute, filter.WorkDurationOperator, filter.WorkDurationMinutes))
            .ToList();
    }

    private static bool MatchText(string? value, string? filter)
    {
        // Only the filter is trimmed, not the value; a null value fails any non-blank filter, and
        // a blank filter passes every row.
        return string.IsNullOrWhiteSpace(filter)
               || (value?.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// 未填比较值或操作符无法识别时不筛选；行本身没有数值（如缺少时长）时，有条件即不匹配。
    /// </summary>
    private static bool MatchNumber(decimal? actual, string? op, decimal? expected)
    {
        // A missing comparison value passes every row, whatever operator is chosen.
        if (expected is null)
        {
            return true;
        }

        // Comparisons with a null actual are false, so a row lacking a value fails any recognised
        // operator; actual 1.5 with ">=" and 2 also fails, and None passes.
        return ParseOperator(op) switch
        {
            CompareFilterOperator.GreaterOrEqual => actual >= expected,
            CompareFilterOperator.LessOrEqual => actual <= expected,
            CompareFilterOperator.Equal => actual == expected,
            _ => true
        };
    }

    /// <summary>
    /// Trims first, so " &gt;= " is accepted; null and any other text map to None.
    /// </summary>
    private static CompareFilterOperator ParseOperator(string? op) => op?.Trim() switch
    {
        ">=" => CompareFilterOperator.GreaterOrEqual,
        "<=" => CompareFilterOperator.LessOrEqual,
        "=" => CompareFilterOperator.Equal,
        _ => CompareFilterOperator.None
    };
}
