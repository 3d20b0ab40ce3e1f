/*
 * Checks proofreading activity logging with the shared ProjectStorageTests fixture. Opening pages
 * one after another leaves log rows in the .prf, which AnalyticsViewModel reads back as rows, an
 * overview and a file-name filter. The second test checks that opening another project closes the
 * open page's log in the old project's .prf and not in the new one. Both tests poll the storage,
 * because log rows land there asynchronously.
 */
using Avalonia.Headless.XUnit;
using Peltebex.ProofMate.Features.Analytics;
using Peltebex.ProofMate.Features.Analytics.Views;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Models;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public partial class ProjectStorageTests
{
    [AvaloniaFact]
    public async Task WorkOnPages_AnalyticsShowsTheLoggedCountsDurationsAndRows_FilterNarrowsThem()
    {
        Start();
        await OpenRecentAsync(Folder("book", "p1.png", "p2.png", "p3.png"));
        foreach (var page in _main.Files.FileList.ToList())
        {
            // Waiting a second before each later open gives every closed window at least about
            // 1000 ms, which the lower bound of 900 below relies on.
            await Task.Delay(page == _main.Files.FileList[0] ? 0 : 1000);
            _main.Files.SelectedFile = page;
            await _main.Document.OpenFileAsync();
        }

        // LogService writes its queue into the .prf about once a second.
        for (var i = 0; i < 100 && (await _storage.GetActivityLogsAsync(ActivityLogMode.Proofreading)).Count < 3; i++) await Task.Delay(100);
        var analytics = new AnalyticsViewModel(_main.Files, _storage);
        await analytics.LoadAsync();

        // Opening p1 starts its timing; opening p2 and p3 close the p1 and p2 windows.
        Assert.Equal(["p1", "p1", "p2"], analytics.ProofreadingLogs.Select(l => l.FileName).Order());
        Assert.All(analytics.ProofreadingLogs, l => Assert.Equal("alice", l.UserName));
        var timed = analytics.ProofreadingLogs.Where(l => l.DurationMs is not null).ToList();
        // Only rows with a close carry a duration; two of the three rows are timed.
        Assert.Equal(2, timed.Count);
        Assert.All(timed, l => Assert.InRange(l.DurationMs!.Value, 900, 10_000));
        var overview = analytics.OverviewRows.ToDictionary(r => r.Metric, r => r.Proofreading);
        Assert.Equal("3", overview[AnalyticsView.LogCountMetric]);
        // The file count is the number of distinct file names among the three rows, p1 and p2, so
        // 2.
        Assert.Equal("2", overview[AnalyticsView.FileCountMetric]);
        // The overview total uses the same formatter over the sum of the two timed durations.
        Assert.Equal(ActiveLogAnalytics.FormatDuration(timed.Sum(l => l.DurationMs!.Value)), overview[AnalyticsView.TotalDurationMetric]);

        // Setting the filter narrows ProofreadingLogs at once, with no reload.
        analytics.ProofreadingLogFilter.FileName = "p2";
        Assert.Equal(["p2"], analytics.ProofreadingLogs.Select(l => l.FileName));
    }

    [AvaloniaFact]
    public async Task OpenAnotherProject_ClosesTheOpenPageInTheOldProjectsLog_NotInTheNewOnes()
    {
        Start();
        var book1 = Folder("book1", "a1.png");
        async Task OpenWithItsPage(string folder)
        {
            await OpenRecentAsync(folder);
            _main.Files.SelectedFile = _main.Files.FileList[0];
            await _main.Document.OpenFileAsync();
        }
        await OpenWithItsPage(book1);
        await OpenWithItsPage(Folder("book2", "b1.png"));

        // The new project's log holds only its own page.
        for (var i = 0; i < 100 && (await _storage.GetActivityLogsAsync(ActivityLogMode.Proofreading)).Count == 0; i++) await Task.Delay(100);
        Assert.Equal(["b1"], (await _storage.GetActivityLogsAsync(ActivityLogMode.Proofreading)).Select(l => l.FileName));

        // Reopening book1 shows the close of a1's window that was written into book1's .prf when
        // book2 was opened.
        await OpenRecentAsync(book1);
        var logs = await _storage.GetActivityLogsAsync(ActivityLogMode.Proofreading);
        Assert.All(logs, l => Assert.Equal("a1", l.FileName));
        Assert.Contains(logs, l => l.CloseTime is not null);
    }
}
