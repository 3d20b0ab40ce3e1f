/*
 * Builds the statistics report from proofreading and review activity logs. ComputeReport calls
 * ComputeMetrics three times over the same two inputs, passing an empty array for the side a scope
 * leaves out, so each scope block is computed independently and shares no state. Inside
 * ComputeMetrics every figure comes from one of two filtered lists: all tracked logs for the
 * count-based figures, and only positive-duration logs for the time-based ones. The nested records
 * carry raw values plus text properties that format them through FormatDuration and GetScopeText
 * for display.
 */
using System.Globalization;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 活动日志统计分析。
/// 口径：先将“校对日志 + 审稿日志”合并；若同一次活动被两边各记录一次，则记为 2 次，且两边的耗时都会计入总时长与平均时长。
/// 时长仅统计 ProcessingDuration &gt; 0 的记录；查看时长为 0 的记录不参与耗时相关指标，但仍然参与“阅读人数/文件数”等计数。
/// 临时文件及文件名为空的记录不参与统计。
/// </summary>
public static class ActiveLogAnalytics
{
    /// <summary>
    /// Selects which inputs fed a metrics block; GetScopeText maps any value other than
    /// Proofreading or Review to the combined label.
    /// </summary>
    public enum LogScope
    {
        Combined,
        Proofreading,
        Review
    }

    public sealed record AnalyticsReport(
        AnalyticsMetrics Combined,
        AnalyticsMetrics Proofreading,
        AnalyticsMetrics Review);

    public sealed record AnalyticsMetrics(
        LogScope Scope,
        int LogCount,
        int FileCount,
        long TotalDurationMs,
        double AverageDurationPerFileMs,
        double AverageReadersPerFile,
        IReadOnlyList<PersonFileDurationItem> PersonFileAverages,
        IReadOnlyList<PersonTotalDurationItem> PersonTotals,
        IReadOnlyList<PersonDailyDurationItem> PersonDaily)
    {
        public string ScopeText => ActiveLogAnalytics.GetScopeText(Scope);
    }

    public sealed record PersonFileDurationItem(
        LogScope Scope,
        string UserName,
        string FileName,
        int SessionCount,
        long AverageDurationMs)
    {
        public string ScopeText => ActiveLogAnalytics.GetScopeText(Scope);
        public string AverageDurationText => ActiveLogAnalytics.FormatDuration(AverageDurationMs);
    }

    public sealed record PersonTotalDurationItem(
        LogScope Scope,
        string UserName,
        int SessionCount,
        long TotalDurationMs)
    {
        public string ScopeText => ActiveLogAnalytics.GetScopeText(Scope);
        public string TotalDurationText => ActiveLogAnalytics.FormatDuration(TotalDurationMs);
    }

    public sealed record PersonDailyDurationItem(
        LogScope Scope,
        string UserName,
        DateOnly Date,
        int SessionCount,
        long TotalDurationMs)
    {
        public string ScopeText => ActiveLogAnalytics.GetScopeText(Scope);
        public string DateText => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public string TotalDurationText => ActiveLogAnalytics.FormatDuration(TotalDurationMs);
    }

    /// <summary>
    /// Because each scope uses the same filters, the combined LogCount and TotalDurationMs equal
    /// the sums of the two single scopes, but the combined FileCount does not, since a file in both
    /// lists is counted once.
    /// </summary>
    public static AnalyticsReport ComputeReport(
        IReadOnlyList<ActiveLog> proofreading,
        IReadOnlyList<ActiveLog> review)
    {
        var combined = ComputeMetrics(proofreading, review, LogScope.Combined);
        var p = ComputeMetrics(proofreading, Array.Empty<ActiveLog>(), LogScope.Proofreading);
        var r = ComputeMetrics(Array.Empty<ActiveLog>(), review, LogScope.Review);
        return new AnalyticsReport(combined, p, r);
    }

    private static AnalyticsMetrics ComputeMetrics(
        IReadOnlyList<ActiveLog> a,
        IReadOnlyList<ActiveLog> b,
        LogScope scope)
    {
        // The all list feeds LogCount, FileCount and readers per file; withDuration feeds every
        // time-based figure.
        var all = a.Concat(b).Where(log => IsTrackedFile(log)).ToList();
        var withDuration = all
            .Where(static log => log.ProcessingDuration.HasValue && log.ProcessingDuration.Value > 0)
            .ToList();

        // Grouping is ordinal and case-insensitive, so "Doc.txt" and "doc.txt" are one file here.
        var filesAggregated = withDuration
            .GroupBy(static log => log.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // This is a mean of per-file means, not of all sessions: file A with 100 and 300 ms (mean
        // 200) and file B with 1000 ms give (200 + 1000) / 2 = 600, not 466.67.
        var avgDuration = filesAggregated.Count == 0
            ? 0
            : filesAggregated.Average(static g => g.Average(static log => (double)log.ProcessingDuration!.Value));

        // Blank user names are skipped, so a file whose logs all lack a user still counts in the
        // denominator with 0 readers.
        var avgReaders = all
            .GroupBy(static log => log.FileName, StringComparer.OrdinalIgnoreCase)
            .Select(static g => g.Select(static log => log.UserName)
                .Where(static name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count())
            .ToList();

        var avgReadersPerFile = avgReaders.Count == 0 ? 0 : avgReaders.Average();

        // User names are trimmed, with blanks mapped to SyncUnknown, before grouping. Math.Round
        // uses banker's rounding, so sessions of 100 and 201 ms average 150.5 and become 150.
        var personFileAverages = withDuration
            .GroupBy(
                static log => (UserName: NormalizeUserName(log.UserName), FileName: log.FileName),
                new CaseInsensitiveTupleComparer(StringComparer.OrdinalIgnoreCase))
            .Select(g => new PersonFileDurationItem(
                Scope: scope,
                UserName: g.Key.UserName,
                FileName: g.Key.FileName,
                SessionCount: g.Count(),
                AverageDurationMs: (long)Math.Round(g.Average(static log => (double)log.ProcessingDuration!.Value))))
            .OrderBy(static r => r.UserName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static r => r.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Ties in total duration keep the order in which the groups first appeared, because
        // OrderByDescending is a stable sort.
        var personTotals = withDuration
            .GroupBy(static log => NormalizeUserName(log.UserName), StringComparer.OrdinalIgnoreCase)
            .Select(g => new PersonTotalDurationItem(
                Scope: scope,
                UserName: g.Key,
                SessionCount: g.Count(),
                TotalDurationMs: g.Sum(static log => log.ProcessingDuration!.Value)))
            .OrderByDescending(static r => r.TotalDurationMs)
            .ToList();

        // This key uses default tuple equality, so user names are compared case-sensitively here:
        // "Alice" and "alice" produce separate daily rows, unlike in the two groupings above.
        var personDaily = withDuration
            .GroupBy(static log => (UserName: NormalizeUserName(log.UserName), Date: GetLogDate(log)))
            .Select(g => new PersonDailyDurationItem(
                Scope: scope,
                UserName: g.Key.UserName,
                Date: g.Key.Date,
                SessionCount: g.Count(),
                TotalDurationMs: g.Sum(static log => log.ProcessingDuration!.Value)))
            .OrderBy(static r => r.UserName, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(static r => r.Date)
            .ToList();

        return new AnalyticsMetrics(
            Scope: scope,
            LogCount: all.Count,
            FileCount: CountDistinctFiles(all),
            TotalDurationMs: SumDuration(withDuration),
            AverageDurationPerFileMs: avgDuration,
            AverageReadersPerFile: avgReadersPerFile,
            PersonFileAverages: personFileAverages,
            PersonTotals: personTotals,
            PersonDaily: personDaily);
    }

    private static int CountDistinctFiles(IEnumerable<ActiveLog> logs) =>
        logs.Select(static log => log.FileName)
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

    private static long SumDuration(IEnumerable<ActiveLog> logs) =>
        logs.Where(static log => log.ProcessingDuration.HasValue && log.ProcessingDuration.Value > 0)
            .Sum(static log => log.ProcessingDuration!.Value);

    /// <summary>
    /// The temp-file name is matched ordinally and case-sensitively, while later file grouping
    /// ignores case.
    /// </summary>
    private static bool IsTrackedFile(ActiveLog log) =>
        !string.IsNullOrWhiteSpace(log.FileName) &&
        !string.Equals(log.FileName, MainWindowViewModel.DeleteTempTxt, StringComparison.Ordinal);

    private static string NormalizeUserName(string? userName) =>
        !string.IsNullOrWhiteSpace(userName) ? userName.Trim() : MainWindowViewModel.SyncUnknown;

    /// <summary>
    /// CloseTime is used when present, otherwise CreateTime; FromDateTime keeps the calendar date
    /// as stored, with no time-zone conversion.
    /// </summary>
    private static DateOnly GetLogDate(ActiveLog log)
    {
        var time = log.CloseTime ?? log.CreateTime;
        return DateOnly.FromDateTime(time);
    }

    /// <summary>
    /// Zero or negative input shows SyncUnknown. Milliseconds are truncated and hours are not
    /// wrapped into days: 3,725,000 ms gives 1小时2分5秒, 90,000,000 ms gives 25小时0分0秒, and 500 ms
    /// gives 0秒.
    /// </summary>
    public static string FormatDuration(long totalMs)
    {
        if (totalMs <= 0)
        {
            return MainWindowViewModel.SyncUnknown;
        }

        var ts = TimeSpan.FromMilliseconds(totalMs);
        if (ts.TotalHours >= 1)
        {
            return $"{(int)ts.TotalHours}小时{ts.Minutes}分{ts.Seconds}秒";
        }

        if (ts.TotalMinutes >= 1)
        {
            return $"{(int)ts.TotalMinutes}分{ts.Seconds}秒";
        }

        return $"{ts.Seconds}秒";
    }

    /// <summary>
    /// Uses two fixed decimals in invariant culture, so 1.5 with suffix "人" gives "1.50人"; zero or
    /// negative values show SyncUnknown instead of a number.
    /// </summary>
    public static string FormatAverage(double value, string unitSuffix)
    {
        return value <= 0
            ? MainWindowViewModel.SyncUnknown
            : $"{value.ToString("0.00", CultureInfo.InvariantCulture)}{unitSuffix}";
    }

    public static string GetScopeText(LogScope scope) => scope switch
    {
        LogScope.Proofreading => "校对",
        LogScope.Review => "审稿",
        _ => "合并"
    };

    /// <summary>
    /// Applies one StringComparer to both tuple parts. The hash is built from that same comparer's
    /// hashes, which keeps it consistent with Equals for case-insensitive keys.
    /// </summary>
    private sealed class CaseInsensitiveTupleComparer(StringComparer comparer)
        : IEqualityComparer<(string UserName, string FileName)>
    {
        private readonly StringComparer _comparer = comparer;

        public bool Equals((string UserName, string FileName) x, (string UserName, string FileName) y) =>
            _comparer.Equals(x.UserName, y.UserName) && _comparer.Equals(x.FileName, y.FileName);

        public int GetHashCode((string UserName, string FileName) obj) =>
            HashCode.Combine(_comparer.GetHashCode(obj.UserName), _comparer.GetHashCode(obj.FileName));
    }
}
