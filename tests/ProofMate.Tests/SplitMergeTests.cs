using Peltebex.ProofMate.Storage.Infrastructure;
using Peltebex.ProofMate.Storage.Repositories;
using Peltebex.ProofMate.Storage.Services;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public class SplitMergeTests
{
    [Fact]
    public void MergeIntoOpenProject_PageEditableOnBothSidesIsAConflict_OneSideIsNot()
    {
        const MergeConflictPolicy userDecides = MergeConflictPolicy.LockBased;

        Assert.Equal(MergeConflictKind.ManualConflict,
            MergeConflictDetector.Classify(userDecides, targetExists: true, targetLocked: false, importLocked: false));
        // Only the package could edit it (the source was locked by the split): take the package's page.
        Assert.Equal(MergeConflictKind.AutoReplaceImport,
            MergeConflictDetector.Classify(userDecides, targetExists: true, targetLocked: true, importLocked: false));
        // The package had it locked (another lane's page): the project's page stays.
        Assert.Equal(MergeConflictKind.AutoKeepCurrent,
            MergeConflictDetector.Classify(userDecides, targetExists: true, targetLocked: false, importLocked: true));
        Assert.Equal(MergeConflictKind.AutoInsert,
            MergeConflictDetector.Classify(userDecides, targetExists: false, targetLocked: false, importLocked: true));
    }

    [Fact]
    public void MergeIntoNewTarget_NeverAsksAndNeverOverwritesWithAnotherLanesCopy()
    {
        const MergeConflictPolicy direct = MergeConflictPolicy.AutoMergeAll;

        Assert.Equal(MergeConflictKind.AutoReplaceImport,
            MergeConflictDetector.Classify(direct, targetExists: true, targetLocked: false, importLocked: false));
        Assert.Equal(MergeConflictKind.AutoKeepCurrent,
            MergeConflictDetector.Classify(direct, targetExists: true, targetLocked: false, importLocked: true));
    }

    [Fact]
    public void SplitByLaneCount_SpreadsTheRemainderOverTheFirstLanesAndKeepsPageOrder()
    {
        var pages = Enumerable.Range(1, 10).ToList();

        var lanes = ProjectSplitPlanner.SplitByLaneCount(pages, 3);

        Assert.Equal(new[] { 4, 3, 3 }, lanes.Select(l => l.Count));
        Assert.Equal(pages, lanes.SelectMany(l => l));
        Assert.Equal("Book-002", ProjectSplitPlanner.GetLaneName("Book", 1));
    }

    [Fact]
    public async Task MergeWithNoTargetProjectOpen_IsRefusedWithItsMessage()
    {
        var service = new ProjectMergeService(new ReviewPackageService(new DatabaseEncryptionService()));
        using var closed = new OcrRepository(new SqliteConnectionFactory());

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ExecuteAsync(
            closed, "1002", ["lane.zip"], 0, MessageBox.bms, MergeConflictPolicy.LockBased, null));

        Assert.Equal("请先打开或创建合并目标工程。", error.Message);
    }
}
