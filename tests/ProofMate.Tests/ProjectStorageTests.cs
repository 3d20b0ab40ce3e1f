/*
 * Exercises project storage through the App container. Start builds the services with a temp
 * config file and a user-config API that answers locally, wires and shows the main window, and
 * sets the signed-in user directly. Projects are temp folders of PNGs, opened as recent folders,
 * which creates or migrates a .prf beside the images; the tests act through the view models and
 * ProjectStorageFacade and read the results back from the .prf. UseAsMainWindow puts in a desktop
 * lifetime by reflection so picker-driven commands find a window, and Dispose removes it and
 * deletes the temp root.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Bindings;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Infrastructure;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.Views.Uc;
using Xunit;

namespace Peltebex.ProofMate.Tests;

/// <summary>
/// The project jobs as the running program does them: the App's container, the composed main
/// window, a real .prf in a temp folder.
/// </summary>
public partial class ProjectStorageTests : IDisposable
{
    /// <summary>
    /// Every project folder, .prf and config file of the test lives under this root, and Dispose
    /// deletes it.
    /// </summary>
    internal readonly string _root = Directory.CreateTempSubdirectory("proofmate-project-").FullName;
    internal MainWindowViewModel _main = null!;
    internal ProjectStorageFacade _storage = null!;
    internal IServiceProvider _provider = null!;

    public void Dispose()
    {
        // The lifetime is cleared first so later tests do not find this test's window as the main
        // window.
        UseAsMainWindow(null);
        Directory.Delete(_root, recursive: true);
    }

    internal void Start()
    {
        var services = new ServiceCollection();
        App.ConfigureServices(services);
        // Both singletons are registered after ConfigureServices, so they win over the App's own
        // registrations.
        services.AddSingleton<IConfigStore>(_ => new FileConfigStore(Path.Combine(_root, "proofmate_config.json")));
        services.AddSingleton<IUserConfigApi, DefaultUserConfigApi>();
        var provider = _provider = services.BuildServiceProvider();
        _main = provider.GetRequiredService<MainWindowViewModel>();
        // Wired before the window is shown, so the view it shows is bound to the composed view
        // model.
        provider.GetRequiredService<IMainWindowComposition>().Wire(_main);
        provider.GetRequiredService<MainWindow>().Show();
        _storage = provider.GetRequiredService<ProjectStorageFacade>();
        (_main.Config.IdStr, _main.Config.UserName, _main.Config.Token) = ("1001", "alice", "token");
    }

    /// <summary>
    /// The file pane opens its pickers on the desktop lifetime's main window. The headless session
    /// has no lifetime and Application refuses one after setup, so the test puts a stand-in whose main
    /// window is the given one into its field (Dispose takes it out again).
    /// </summary>
    internal static void UseAsMainWindow(Window? window) =>
        typeof(Application).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Single(f => f.FieldType == typeof(IApplicationLifetime))
            .SetValue(Application.Current, window is null ? null : DesktopLifetime.For(window));

    /// <summary>
    /// DispatchProxy builds an IClassicDesktopStyleApplicationLifetime at run time and sends every
    /// call on it to Invoke.
    /// </summary>
    internal class DesktopLifetime : DispatchProxy
    {
        private Window _main = null!;

        public static IClassicDesktopStyleApplicationLifetime For(Window main)
        {
            // Create returns the proxy typed as the interface; the cast through object reaches the
            // DesktopLifetime instance so its window can be set.
            var lifetime = Create<IClassicDesktopStyleApplicationLifetime, DesktopLifetime>();
            ((DesktopLifetime)(object)lifetime)._main = main;
            return lifetime;
        }

        /// <summary>
        /// Only the MainWindow and Windows getters are answered. Any other member throws
        /// NotSupportedException, so an unexpected use fails at once.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_MainWindow" => _main,
            "get_Windows" => new[] { _main },
            _ => throw new NotSupportedException(method.Name),
        };
    }

    /// <summary>
    /// Images are written in the order given, so tests can check that import sorts them.
    /// </summary>
    internal string Folder(string name, params string[] images)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        foreach (var image in images) WritePng(Path.Combine(folder, image), 120);
        return folder;
    }

    internal static void WritePng(string path, int width)
    {
        // Every page is 160 pixels high at 96 DPI. Only the width varies, so a replaced image can
        // be told apart by its aspect ratio.
        using var bitmap = new WriteableBitmap(new PixelSize(width, 160), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        bitmap.Save(path);
    }

    /// <summary>
    /// The folder path goes in the second slot of the argument array, and confirmBeforeSwitch is
    /// false.
    /// </summary>
    internal Task OpenRecentAsync(string folder) =>
        _main.ProjectFolder.OpenHisDataFolderAsync(new object?[] { null, folder }, confirmBeforeSwitch: false);

    /// <summary>
    /// DisplayFileList is the list the pane shows after filtering, so the locked-files toggle
    /// changes it.
    /// </summary>
    private string[] Names() => _main.Files.DisplayFileList.Select(f => f.FileName).ToArray();

    [AvaloniaFact]
    public async Task OpenFolder_CreatesPrf_ImportsInOrder_ListsWithThumbnailsOrAsList()
    {
        Start();
        // Written out of order, so the sorted result p1, p2, p3 shows the import sorts by name.
        var folder = Folder("book", "p3.png", "p1.png", "p2.png");

        await OpenRecentAsync(folder);

        Assert.True(File.Exists(Path.Combine(folder, "book.prf")));
        Assert.Equal(["p1", "p2", "p3"], Names());
        Assert.NotNull(await _main.Files.LoadThumbnailAsync(_main.Files.FileList[0].ImageId));
        var thumbnails = _main.Files.IsThumbnailViewMode;
        _main.Files.ToggleFileListViewModeCommand.Execute(null);
        Assert.NotEqual(thumbnails, _main.Files.IsThumbnailViewMode);
    }

    [AvaloniaFact]
    public async Task LegacyFolder_IsMigratedIntoAPrf_AndItsSidecarsArchived()
    {
        Start();
        var folder = Folder("old", "a.png");
        // A config.data file marks the older folder layout; after opening it is no longer in the
        // folder.
        File.WriteAllText(Path.Combine(folder, "config.data"), """{"fileName":"a","action":"Open"}""");

        await OpenRecentAsync(folder);

        Assert.True(_storage.IsPrfProjectOpen);
        Assert.Equal(["a"], Names());
        Assert.False(File.Exists(Path.Combine(folder, "config.data")));

        // An older .prf beside the folder, whose last change is still only in its write-ahead log.
        var prf = Path.Combine(folder, "old.prf");
        await _storage.RenameImageAsync(_main.Files.FileList[0].ImageId, "cover");
        // The copies are made while the session is still open, so the rename sits only in the -wal
        // file. Copying both files puts an older .prf beside the folder, at root/old.prf.
        File.Copy(prf, folder + ".prf");
        File.Copy(prf + "-wal", folder + ".prf-wal");
        await _main.ProjectSession.CloseProjectSessionAsync();
        // With the inner .prf and its sidecars deleted, the reopen has to use the copy beside the
        // folder; getting back "cover" shows its write-ahead log was read.
        SqliteProjectFileHelper.DeleteAll(prf);

        await OpenRecentAsync(folder);

        Assert.Equal(["cover"], Names());
    }

    [AvaloniaFact]
    public async Task EditAndSave_StoresTextRevisionAndWorkflow_AutosaveKeepsEditsInBetween()
    {
        Start();
        await OpenRecentAsync(Folder("book", "p1.png"));
        var imageId = _main.Files.FileList[0].ImageId;
        var ocr = new OcrDocument();
        ocr.AddWord("ocr line");
        // Stores the page as an OCR result with code 200 for user 1001; the list is then reloaded
        // so the page shows its stored state.
        await _storage.SaveOcrApiResultAsync(imageId, JsonHelper.ResolveResult(new OcrResult { Code = 200, Data = ocr }, "1001"));
        await _main.ProjectSession.ReloadFileListAsync();
        _main.Files.SelectedFile = _main.Files.FileList[0];
        await _main.Document.OpenFileAsync();

        _main.Editor.OcrDocument.SyncLineText(0, "autosaved line");
        // Waiting 2.5 seconds lets the autosave write the edit without any explicit save.
        await Task.Delay(2500);
        Assert.Equal("autosaved line", (await _storage.LoadOcrDocumentAsync(imageId))!.GetDocument());

        // The autosave already wrote this text; the save still records it as a revision.
        await _main.Document.SaveAsync();

        // Although the text was already stored, the save adds exactly one revision.
        Assert.Single(await _storage.GetTextRevisionsAsync(imageId));
        // The save also marks the page as done in the stored file list.
        Assert.True((await _storage.LoadFileListAsync()).Single().IsProcessDone);
    }

    [AvaloniaFact]
    public async Task AnsweringNoToTheSaveQuestion_PutsBackTheLastSavedText_AndNoDraftLandsLater()
    {
        Start();
        await OpenRecentAsync(Folder("book", "p1.png", "p2.png"));
        // The second page is used so the previous-page command has a page to go to.
        var imageId = _main.Files.FileList[1].ImageId;
        var ocr = new OcrDocument();
        ocr.AddWord("ocr line");
        await _storage.SaveOcrApiResultAsync(imageId, JsonHelper.ResolveResult(new OcrResult { Code = 200, Data = ocr }, "1001"));
        await _main.ProjectSession.ReloadFileListAsync();

        // Before any save the OCR text comes back; after one, the saved text.
        foreach (var saved in new[] { "ocr line", "saved line" })
        {
            _main.Files.SelectedFile = _main.Files.FileList[1];
            await _main.Document.OpenFileAsync();
            _main.Editor.OcrDocument.SyncLineText(0, saved);
            await _main.Document.SaveAsync();
            _main.Editor.OcrDocument.SyncLineText(0, saved + " too");
            // Two layers of unsaved text: a draft that reached storage and a later edit that did
            // not.
            await _storage.FlushPendingChangesAsync(); // the draft lands, as after a pause in typing
            _main.Editor.OcrDocument.SyncLineText(0, saved + " too!");

            using (AccountTestKit.AnswerMessageBox("否", out _))
                await _main.Document.PreviousPageCommand.ExecuteAsync(null);
            // Flushing again after answering No checks that no pending draft lands later over the
            // restored text.
            await _storage.FlushPendingChangesAsync();

            Assert.Equal(saved, (await _storage.LoadOcrDocumentAsync(imageId))!.GetDocument());
        }

        // A Yes whose save is refused (the page got locked) stays on the page with its edits.
        _main.Files.SelectedFile = _main.Files.FileList[1];
        await _main.Document.OpenFileAsync();
        _main.Editor.OcrDocument.SyncLineText(0, "kept line");
        // Locking the open page makes the save behind the Yes answer fail, so navigation stops.
        _main.Files.CurrentOpenFile!.IsLock = true;
        using (AccountTestKit.AnswerMessageBox("是", out _))
            await _main.Document.PreviousPageCommand.ExecuteAsync(null);
        Assert.Equal(imageId, _main.Files.CurrentOpenFile!.ImageId);
        Assert.Equal("kept line", _main.Editor.OcrDocument.GetDocument());
    }

    [AvaloniaFact]
    public async Task FilePane_AddReplaceRenameDeleteMoveAndLockedFilter_AreStoredInThePrf()
    {
        Start();
        var folder = Folder("book", "p1.png", "p2.png", "p3.png");
        var extra = Path.Combine(_root, "new.png");
        WritePng(extra, 200);
        await OpenRecentAsync(folder);
        var (p1, p2, p3) = (_main.Files.FileList[0], _main.Files.FileList[1], _main.Files.FileList[2]);

        await _storage.AddImageFromFileAsync(extra);
        await _storage.ReplaceImageFromFileAsync(p1.ImageId, extra);
        await _storage.RenameImageAsync(p2.ImageId, "cover");
        // A rename to this name is refused with InvalidOperationException, and p1 keeps its name,
        // as the list below shows.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _storage.RenameImageAsync(p1.ImageId, "Cover.png"));
        await _storage.SoftDeleteImageAsync(p3.ImageId);
        await _main.ProjectSession.ReloadFileListAsync();
        // After the delete the list is p1, cover, new, with the added image last. Moving p1 down
        // gives cover, p1, new.
        await _main.Files.MoveFileDownCommand.ExecuteAsync(_main.Files.FileList[0]);

        Assert.Equal(["cover", "p1", "new"], (await _storage.LoadFileListAsync()).Select(f => f.FileName));
        // Replacing changes the served bytes, while the original bytes of p1 stay stored.
        Assert.Equal(File.ReadAllBytes(extra), await _storage.GetImageBytesAsync(p1.ImageId));
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "p1.png")), await _storage.GetOriginalImageBytesAsync(p1.ImageId));

        // Locks p1 straight in the repository by its biz id, then reloads so the pane sees it.
        await _storage.Repository.SetImagesLockByBizIdsAsync([p1.ImageBizId], true);
        await _main.ProjectSession.ReloadFileListAsync();
        var shown = Names();
        _main.Files.ToggleShowLockedFilesCommand.Execute(null);
        Assert.NotEqual(shown, Names());
        // p1 is in the difference of the two lists whichever way the filter started.
        Assert.Contains("p1", shown.Except(Names()).Concat(Names().Except(shown)));
    }

    [AvaloniaFact]
    public async Task ReplaceImage_ReloadsTheThumbnailTheFilePaneShows()
    {
        Start();
        var extra = Path.Combine(_root, "new.png");
        WritePng(extra, 200);
        await OpenRecentAsync(Folder("book", "p1.png"));
        var window = _provider.GetRequiredService<MainWindow>();
        UseAsMainWindow(window);
        window.UpdateLayout();
        // A one-page project, so the pane has exactly one thumbnail image.
        var thumbnail = window.GetVisualDescendants().OfType<FilePaneView>().Single()
            .GetVisualDescendants().OfType<Image>().Single();
        var before = await AccountTestKit.Eventually(async () => thumbnail.Source);

        // Answers the next file picker on this window with the new image, so the command needs no
        // native dialog.
        Pickers.Answer(window, extra);
        await _main.Files.UpdateImageCommand.ExecuteAsync(_main.Files.FileList[0]);

        var after = await AccountTestKit.Eventually(async () => thumbnail.Source == before ? null : thumbnail.Source);
        // The new image is 200 by 160; scaled to height 160 its width is 200×160/160 = 200,
        // against 120 for the old thumbnail.
        Assert.Equal(200, after.Size.Width * 160 / after.Size.Height, 1);
    }

    [AvaloniaFact]
    public async Task MovingOrAddingAnotherPage_KeepsTheOpenPageOpen()
    {
        Start();
        var extra = Path.Combine(_root, "new.png");
        WritePng(extra, 200);
        await OpenRecentAsync(Folder("book", "p1.png", "p2.png"));
        _main.Files.SelectedFile = _main.Files.FileList[1];
        await _main.Document.OpenFileAsync();
        var open = _main.Files.CurrentOpenFile!.ImageId;

        // Moving page 0 down moves the open page up; the open page stays the same by image id.
        await _main.Files.MoveFileDownCommand.ExecuteAsync(_main.Files.FileList[0]);
        Assert.Equal(open, _main.Files.CurrentOpenFile?.ImageId);
        var window = _provider.GetRequiredService<MainWindow>();
        UseAsMainWindow(window);
        Pickers.Answer(window, extra);
        await _main.Files.AddFileCommand.ExecuteAsync(null);

        Assert.Equal(open, _main.Files.CurrentOpenFile?.ImageId);
        // The OCR command can still run, which shows a page is still open after the add.
        Assert.True(_main.Document.OcrCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task CloseProject_ThenReopenFromRecentList_BringsBackTheListAndTheLastPage()
    {
        Start();
        var folder = Folder("book", "p1.png", "p2.png");
        await OpenRecentAsync(folder);
        _main.Files.SelectedFile = _main.Files.FileList[1];
        await _main.Document.OpenFileAsync();

        await _main.ProjectSession.CloseProjectSessionAsync();
        Assert.False(_storage.IsPrfProjectOpen);
        // Closing empties the list and leaves no .prf open.
        Assert.Empty(_main.Files.FileList);

        // RecentFolders[0] is the folder opened last, and reopening it brings back the list and p2
        // as the open page.
        await OpenRecentAsync(_main.Config.RecentFolders[0]);

        Assert.Equal(["p1", "p2"], Names());
        Assert.Equal("p2", _main.Files.CurrentOpenFile?.FileName);
    }

    private sealed class DefaultUserConfigApi : IUserConfigApi
    {
        /// <summary>
        /// Returns a default UserConfig without any network call.
        /// </summary>
        public Task<TibetanTongApiResponse<UserConfig>?> GetUserConfigAsync(string token, CancellationToken cancellationToken = default)
            => Task.FromResult<TibetanTongApiResponse<UserConfig>?>(new() { Code = 2000000, Data = new UserConfig() });
    }
}
