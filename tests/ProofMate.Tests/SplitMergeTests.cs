/*
 * Tests splitting a project into lane packages and merging them back. Pure checks cover
 * MergeConflictDetector.Classify under both policies, the lane arithmetic and naming in
 * ProjectSplitPlanner, and the refusal to merge into a repository that was never opened. The
 * headless tests drive the view models the way the windows do. SplitAsync writes the packages,
 * MergeAsync merges packages into the open project, EditAsync rewrites a page's first line and
 * saves it, and PagesAsync lists the unlocked pages as "name:text". A split locks the handed-out
 * pages in the source project, and these locks decide how each merged page is classified.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Features.Project.Merge;
using Peltebex.ProofMate.Features.Project.Merge.Views;
using Peltebex.ProofMate.Features.Project.Split;
using Peltebex.ProofMate.Features.Project.Split.Views;
using Peltebex.ProofMate.Storage.Abstractions;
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
        // The policy used when merging into the open project: the user is asked only when both
        // sides could have edited the page.
        const MergeConflictPolicy userDecides = MergeConflictPolicy.LockBased;

        // The page exists and neither side is locked, so both could have changed it; that is a
        // manual conflict.
        Assert.Equal(MergeConflictKind.ManualConflict,
            MergeConflictDetector.Classify(userDecides, targetExists: true, targetLocked: false, importLocked: false));
        // Only the package could edit it (the source was locked by the split): take the package's page.
        Assert.Equal(MergeConflictKind.AutoReplaceImport,
            MergeConflictDetector.Classify(userDecides, targetExists: true, targetLocked: true, importLocked: false));
        // The package had it locked (another lane's page): the project's page stays.
        Assert.Equal(MergeConflictKind.AutoKeepCurrent,
            MergeConflictDetector.Classify(userDecides, targetExists: true, targetLocked: false, importLocked: true));
        // A page the target lacks is inserted even when the package has it locked.
        Assert.Equal(MergeConflictKind.AutoInsert,
            MergeConflictDetector.Classify(userDecides, targetExists: false, targetLocked: false, importLocked: true));
    }

    [Fact]
    public void MergeIntoNewTarget_NeverAsksAndNeverOverwritesWithAnotherLanesCopy()
    {
        // Under AutoMergeAll no case becomes a manual conflict; the package's lock alone decides
        // between replacing and keeping.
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

        // 10 pages over 3 lanes is 3 each with 1 left over, and the extra goes to the first lane,
        // giving 4, 3, 3. The lanes are consecutive runs, so joining them restores the original
        // page order.
        var lanes = ProjectSplitPlanner.SplitByLaneCount(pages, 3);

        Assert.Equal(new[] { 4, 3, 3 }, lanes.Select(l => l.Count));
        Assert.Equal(pages, lanes.SelectMany(l => l));
        // The lane index counts from 0 and the name counts from 1 with three digits, so index 1
        // gives "Book-002".
        Assert.Equal("Book-002", ProjectSplitPlanner.GetLaneName("Book", 1));
    }

    [Fact]
    public async Task MergeWithNoTargetProjectOpen_IsRefusedWithItsMessage()
    {
        // Built by hand rather than from a container; the repository is created but never opened,
        // which is the condition being refused.
        var service = new ProjectMergeService(new ReviewPackageService(new DatabaseEncryptionService()));
        using var closed = new OcrRepository(new SqliteConnectionFactory());

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ExecuteAsync(
            closed, "1002", ["lane.zip"], 0, MessageBox.PasswordForUnzipping, MergeConflictPolicy.LockBased, null));

        Assert.Equal("请先打开或创建合并目标工程。", error.Message);
    }

    /// <summary>
    /// The split window as the user works it: lanes by count, then each (page, lane) move, then
    /// execute into a folder. Gives the written packages.
    /// </summary>
    private static async Task<string[]> SplitAsync(ProjectStorageTests project, int laneCount, params (string Page, int Lane)[] moves)
    {
        // The view model is attached to the main view's split host before InitializeAsync loads
        // the project's pages.
        var split = project._provider.GetRequiredService<ProjectSplitViewModel>();
        split.AttachHost(project._main.ProjectSplit);
        await split.InitializeAsync();
        // The lane count must be set before the plan is applied. With 5 pages and 3 lanes the plan
        // is p1 p2 | p3 p4 | p5.
        split.SubProjectCount = laneCount;
        split.ApplySplitByCountCommand.Execute(null);
        // Each move finds the page by file name across all lanes (Single throws if the name is
        // missing or duplicated) and sends it to a lane picked by zero-based index.
        foreach (var (page, lane) in moves)
            split.MoveFilesToLaneCommand.Execute(new ProjectSplitMoveRequest { Files = [split.Lanes.SelectMany(l => l.Files).Single(f => f.FileName == page)], TargetLane = split.Lanes[lane] });

        // The window is shown because the confirm command takes it as the owner for the folder
        // picker and the message box.
        var window = new ProjectSplitView { DataContext = split };
        window.Show();
        var output = Path.Combine(project._root, "lanes");
        // Answers the window's next folder pick in advance with the output folder.
        Pickers.Answer(window, output);
        // The message box answer applies only inside this using block, so it cannot answer a later
        // prompt.
        using (AccountTestKit.AnswerMessageBox("是", out _))
            await split.ConfirmSplitCommand.ExecuteAsync(window);
        // Sorting by name puts the packages in lane order, 001 first.
        return Directory.GetFiles(output, "*.zip").Order().ToArray();
    }

    /// <summary>Each page's name and text, as the project holds them (locked pages left out).</summary>
    private static async Task<string[]> PagesAsync(ProjectStorageTests project, IOcrRepository? repository = null)
    {
        // Locked pages are left out and the rest are ordered by PageIndex. Without a repository
        // argument, the project's own repository is read.
        var images = (await (repository ?? project._storage.Repository).GetImagesAsync()).Where(i => !i.IsLock).OrderBy(i => i.PageIndex);
        // Task.WhenAll returns results in input order, so the page order survives the concurrent
        // text reads.
        return await Task.WhenAll(images.Select(async i => $"{i.FileName}:{await project._storage.GetDocumentTextByBizIdFromRepositoryAsync(repository ?? project._storage.Repository, i.ImageBizId)}"));
    }

    private static async Task EditAsync(ProjectStorageTests project, string page, string text)
    {
        var main = project._main;
        main.Files.SelectedFile = main.Files.FileList.Single(f => f.FileName == page);
        await main.Document.OpenFileAsync();
        main.Editor.OcrDocument.SyncLineText(0, text);
        await main.Document.SaveAsync();
    }

    [AvaloniaFact]
    public async Task Split_IntoThreeLanesWithAPageMoved_WritesOnePackagePerLaneHoldingItsPages()
    {
        using var project = await ExportTests.ProjectWithText("one", "two", "three", "four", "five");

        // Tracing the plan: p1 p2 | p3 p4 | p5, then p2 moves to lane index 2, giving p1 | p3 p4 |
        // p2 p5, in the order the assert expects.
        var zips = await SplitAsync(project, 3, ("p2", 2));

        Assert.Equal(["book-001.zip", "book-002.zip", "book-003.zip"], zips.Select(Path.GetFileName));
        var lanes = new List<string[]>();
        foreach (var zip in zips)
        {
            // Each package is opened with the split password and disposed once its pages have been
            // read.
            using var lane = await project._provider.GetRequiredService<ProjectMergeService>().OpenImportZipAsync(zip, 0, "1001", MessageBox.PasswordForUnzipping);
            lanes.Add(await PagesAsync(project, lane.Repository));
        }
        Assert.Equal([["p1:one"], ["p3:three", "p4:four"], ["p2:two", "p5:five"]], lanes);
        // The project itself is handed out: every page is locked until the lanes come back.
        Assert.Empty(await PagesAsync(project));
    }

    /// <summary>The merge window's work once packages are picked: merge into the open project.</summary>
    private static async Task<ProjectMergeViewModel> MergeAsync(ProjectStorageTests project, params string[] zips)
    {
        // The zip paths must be set before InitializeAndMergeAsync, which merges at once; pages
        // that need a decision are left in Conflicts.
        var merge = project._provider.GetRequiredService<ProjectMergeViewModel>();
        merge.AttachHost(project._main.ProjectMerge);
        merge.SetZipPaths(zips);
        await merge.InitializeAndMergeAsync();
        return merge;
    }

    [AvaloniaFact]
    public async Task Merge_LanesReturnTheirPages_APageEditedOnBothSidesIsAConflictWithBothTexts_TheChosenSideIsKept()
    {
        using var project = await ExportTests.ProjectWithText("one", "two", "three");
        var main = project._main;
        // The project's folder is saved so it can be reopened after the worker's package has been
        // opened as the current project.
        var (book, window) = (main.Files.CurrentFolderPath, project._provider.GetRequiredService<MainWindow>());
        // 3 pages over 2 lanes gives p1 p2 | p3, so zips[0] holds p1 and p2.
        var zips = await SplitAsync(project, 2);

        // The first lane's worker opens its package, edits p1 and sends a project package back.
        var edited = Path.Combine(project._root, "lane1-edited.zip");
        // Opens the first package as the current project, as the worker would.
        Pickers.Answer(window, zips[0]);
        await main.ProjectFolder.OpenProjectZipFileCommand.ExecuteAsync(window);
        await EditAsync(project, "p1", "one (lane)");
        // Export asks for confirmation and a target file; both are answered in advance inside this
        // block.
        using (AccountTestKit.AnswerMessageBox("确定", out _))
        {
            Pickers.Answer(window, edited);
            await main.Export.ExportProjectDataCommand.ExecuteAsync(window);
        }

        // The split locked p1 and p2 in the project, so this merge replaces them from the packages
        // without asking, and p3 comes back from the second package.
        await project.OpenRecentAsync(book);
        var merge = await MergeAsync(project, edited, zips[1]);
        Assert.Empty(merge.Conflicts);
        Assert.Equal(["p1:one (lane)", "p2:two", "p3:three"], await PagesAsync(project));

        // The owner goes on with p1 and p2, then the lane's package comes in again.
        await EditAsync(project, "p1", "one (owner)");
        await EditAsync(project, "p2", "two (owner)");
        // The same package again: both sides are now unlocked and the owner has edited p1 and p2,
        // so both pages are manual conflicts. p3 is not in this package, so it is left alone.
        merge = await MergeAsync(project, edited);
        Assert.Equal(["p1", "p2"], merge.Conflicts.Select(c => c.FileName));

        ProjectMergeCompareViewModel? compare = null;
        // The handler captures the compare window's view model as the window opens; the using
        // block removes the handler afterwards.
        using (Window.WindowOpenedEvent.AddClassHandler<ProjectMergeCompareView>((view, _) => compare = (ProjectMergeCompareViewModel)view.DataContext!))
            await merge.OpenCompareCommand.ExecuteAsync(merge.Conflicts[0]);
        // The left side holds the project's text and the right side holds the package's text.
        Assert.Equal(("one (owner)", "one (lane)"), (compare!.LeftDocumentText.Trim(), compare.RightDocumentText.Trim()));

        // The choices are only recorded per conflict; ConfirmConflictsCommand applies them
        // together.
        merge.AdoptImportCommand.Execute(merge.Conflicts[0]);
        merge.KeepCurrentCommand.Execute(merge.Conflicts[1]);
        await merge.ConfirmConflictsCommand.ExecuteAsync(null);
        Assert.Equal(["p1:one (lane)", "p2:two (owner)", "p3:three"], await PagesAsync(project));
    }
}
