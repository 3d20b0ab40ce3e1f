/*
 * Tests GridFilterMatcher on analytics rows. It filters person totals by session count, duration
 * and scope, filters raw log rows by duration, and normalizes a list of file names.
 */
using Peltebex.ProofMate.Features.Analytics;
using Xunit;
using static Peltebex.ProofMate.Services.ActiveLogAnalytics;

namespace Peltebex.ProofMate.Tests;

public class AnalyticsTests
{
    private static readonly PersonTotalDurationItem[] Totals =
    [
        new(LogScope.Proofreading, "卓玛", 2, 60_000),
        new(LogScope.Proofreading, "扎西", 5, 600_000),
        new(LogScope.Review, "扎西", 8, 1_200_000),
    ];

    [Fact]
    public void PersonTotalFilter_OperatorAndValueNarrowRows()
    {
        var filter = new PersonTotalGridFilter();
        // A new filter keeps all 3 rows.
        Assert.Equal(3, GridFilterMatcher.FilterPersonTotalItems(Totals, filter).Count);

        // The default operator is ">=": at least 5 sessions.
        filter.SessionCountValue = 5;
        Assert.Equal([5, 8], GridFilterMatcher.FilterPersonTotalItems(Totals, filter).Select(x => x.SessionCount));

        // Durations compare in minutes; "<=" 10 minutes keeps the 10-minute row only.
        filter.TotalDurationOperator = "<=";
        // Durations are in milliseconds: 60_000 is 1 minute, 600_000 is 10 and 1_200_000 is 20.
        // "<=" 10 together with at least 5 sessions leaves only the 5-session row.
        filter.TotalDurationMinutes = 10;
        Assert.Equal([5], GridFilterMatcher.FilterPersonTotalItems(Totals, filter).Select(x => x.SessionCount));

        filter.ScopeText = "审稿";
        // The remaining row is Proofreading, so this scope text leaves none.
        Assert.Empty(GridFilterMatcher.FilterPersonTotalItems(Totals, filter));
    }

    [Fact]
    public void RawLogFilter_DurationConditionDropsRowsWithoutDuration()
    {
        AnalyticsViewModel.ActiveLogItem[] logs =
        [
            new("a.png", "Open", "扎西", "", "", "", null),
            new("b.png", "Open", "扎西", "", "", "", 120_000),
        ];
        // A 1-minute condition needs a duration: the null row is dropped, and b.png at 120_000 ms
        // (2 minutes) stays.
        var filter = new RawLogGridFilter { DurationMinutes = 1 };

        Assert.Equal(["b.png"], GridFilterMatcher.FilterRawLogItems(logs, filter).Select(x => x.FileName));
    }

    [Fact]
    public void NormalizeDistinctSorted_TrimsDropsBlanksAndDuplicates()
    {
        // Entries are trimmed, and empty and null ones are dropped. Names that differ only by case
        // keep the first spelling met (" B.png" before "b.png"), and sorting ignores case, so
        // a.png comes before B.png.
        Assert.Equal(["a.png", "B.png"], GridFilterMatcher.NormalizeDistinctSorted([" B.png", "a.png", "", null, "b.png", "A.png "]));
    }
}
