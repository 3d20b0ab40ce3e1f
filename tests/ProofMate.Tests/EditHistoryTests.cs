/*
 * Tests the edit-history diff at three levels. EditHistoryDiffBuilder compares two texts line by
 * line and marks changed words. DiffBuilder matches rows by line ids against a saved revision. A
 * full job creates a project, saves one page four times and reads the history back through
 * EditHistoryWindowViewModel and its window. Marks turns a line into its non-equal segments as
 * "Kind:Text;" pairs, so one string comparison covers every mark on a line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Bindings;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.EditHistory.Views;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.Features.EditHistory;
using Peltebex.ProofMate.Storage.Models;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public class EditHistoryTests
{
    /// <summary>
    /// New ids are made on each run; the line-id diff only compares them for identity, so their
    /// values never matter.
    /// </summary>
    private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid(), D = Guid.NewGuid();

    /// <summary>
    /// Equal segments are dropped, so an unchanged line gives an empty string, and a line where
    /// "cat" became "dog" gives "Delete:cat;Insert:dog;".
    /// </summary>
    private static string Marks(EditHistoryLineInfo line) =>
        string.Concat(line.Segments.Where(s => s.Kind != EditHistoryDiffSegmentKind.Equal).Select(s => $"{s.Kind}:{s.Text};"));

    [Fact]
    public void ChangedWord_IsDeletedAndInsertedOnItsLine()
    {
        // The second line is the same in both texts and stays None, while the first line is an
        // Edit carrying both the deleted and the inserted word.
        var result = EditHistoryDiffBuilder.BuildDiffResult("the cat sat\nsecond line", "the dog sat\nsecond line", [], EditHistoryCompareMode.OcrOriginal);

        Assert.Equal(EditHistoryChangeKind.Edit, result.Lines[0].LineKind);
        Assert.Equal("Delete:cat;Insert:dog;", Marks(result.Lines[0]));
        Assert.Equal(EditHistoryChangeKind.None, result.Lines[1].LineKind);
    }

    [Fact]
    public void AddedAndDeletedLines_AreMarkedWithTheirKind()
    {
        // "111" and "333" are shared, "222" is gone and "444" is new, so the result lists old and
        // new rows together: the deleted row stays where it was and the inserted row comes at the
        // end.
        var result = EditHistoryDiffBuilder.BuildDiffResult("111\n222\n333", "111\n333\n444", [], EditHistoryCompareMode.OcrOriginal);

        Assert.Equal(
            [(EditHistoryChangeKind.None, "111"), (EditHistoryChangeKind.Delete, "222"), (EditHistoryChangeKind.None, "333"), (EditHistoryChangeKind.Insert, "444")],
            result.Lines.Select(l => (l.LineKind, l.Text)));

        // Two identical numbered lines must come out with no change kind at all.
        var numbered = EditHistoryDiffBuilder.BuildDiffResult("item 1\nitem 2", "item 1\nitem 2", [], EditHistoryCompareMode.OcrOriginal);
        Assert.All(numbered.Lines, l => Assert.Equal(EditHistoryChangeKind.None, l.LineKind));
    }

    [Fact]
    public void LineIdDiff_MarksEditedRemovedAndAddedRows()
    {
        // Line ids decide identity: A is edited, B removed, C kept, D added after the last save.
        var revision = new EditTextRevisionRecord { Seq = 1, SnapshotText = "the cat sat\nold row\nkept", SnapshotLineIds = $"[\"{A}\",\"{B}\",\"{C}\"]", User = "u1" };

        // The two id lists give the old and new row order. B is missing from the new list, so its
        // row is a Delete. D is missing from the old list, so its row is an Insert. A is in both
        // lists with different text, so it becomes an Edit marked word by word. C is unchanged, so
        // its row has no marks.
        var result = DiffBuilder.BuildDiffResult(
            "the cat sat\nold row\nkept", "the dog sat\nkept\nnew row", [A, B, C], [A, C, D],
            [revision], [[]], EditHistoryCompareMode.PreviousSave);

        Assert.Equal(
            ["Delete:cat;Insert:dog;", "Delete:old row;", "", "Insert:new row;"],
            result.Lines.Select(Marks));
        Assert.Equal(
            [EditHistoryChangeKind.Edit, EditHistoryChangeKind.Delete, EditHistoryChangeKind.None, EditHistoryChangeKind.Insert],
            result.Lines.Select(l => l.LineKind));
    }
}

public class EditHistoryJobTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and Dispose deletes it recursively
    /// together with everything the project wrote there.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("proofmate-history-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [AvaloniaFact]
    public async Task ThreeSaves_AreListedWithTimes_ModesMarkTheLines_PickedSaveShowsItsText()
    {
        // A blank 40×60 PNG is the only image in the folder, so the import yields exactly one
        // file, which the Assert.Single below relies on.
        using (var bitmap = new WriteableBitmap(new PixelSize(40, 60), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul))
            bitmap.Save(Path.Combine(_dir, "p1.png"));
        var services = new ServiceCollection();
        App.ConfigureServices(services);
        // This store is registered after App.ConfigureServices, so the container resolves it and
        // the config file stays inside the temporary folder.
        services.AddSingleton<IConfigStore>(new FileConfigStore(Path.Combine(_dir, "cfg", "proofmate_config.json")));
        await using var provider = services.BuildServiceProvider();
        var storage = provider.GetRequiredService<ProjectStorageFacade>();
        // Saves from here on are recorded under this user id and name, which the change entries
        // below must show.
        storage.SetUserContext("1001", "alice");
        await storage.CreateProjectAsync(Path.Combine(_dir, "book.prf"), "book");
        await storage.ImportImagesFromFolderAsync(_dir);
        var file = Assert.Single(await storage.LoadFileListAsync());

        // Four saves follow: the first two lines, a changed word, an added line, then the second
        // line removed. Each save is followed by a reload, so the next edit starts from what was
        // stored.
        var doc = new OcrDocument();
        doc.AddWord("the cat sat");
        doc.AddWord("second line");
        await storage.SaveImmediatelyAsync(file.ImageId, doc);
        doc = (await storage.LoadOcrDocumentAsync(file.ImageId))!;
        doc.SyncLineText(0, "the dog sat");                                 // change a word
        await storage.SaveImmediatelyAsync(file.ImageId, doc);
        doc = (await storage.LoadOcrDocumentAsync(file.ImageId))!;
        doc.AddWord("third line");                                          // add a line
        await storage.SaveImmediatelyAsync(file.ImageId, doc);
        doc = (await storage.LoadOcrDocumentAsync(file.ImageId))!;
        doc.Words.RemoveAt(1);                                              // delete a line
        await storage.SaveImmediatelyAsync(file.ImageId, doc);

        var vm = (await EditHistoryWindowViewModel.LoadAsync(file, storage, provider.GetRequiredService<IConfigService>()))!;
        var window = new EditHistoryWindow { DataContext = vm };
        window.Show();

        // Against the OCR original (nothing was recognised, so the first save is the start) every
        // line of the current text is new, each listed with its editor and time.
        Assert.Equal("the dog sat\nthird line", vm.DocumentText);
        // Every change entry starts with the editor's name followed by today's date in yyyy-MM-dd
        // form.
        Assert.All(vm.ChangeEntries, e => Assert.StartsWith("alice " + DateTime.Now.ToString("yyyy-MM-dd"), e.EditorTimeText));

        // Against the previous save: the last save deleted "second line".
        window.FindControl<ComboBox>("CompareModeBox")!.SelectedIndex = (int)EditHistoryCompareMode.PreviousSave;
        // After the mode switch, the selected revision is the fourth one (index 3), which is the
        // last save.
        Assert.Equal(4, vm.SelectedRevisionIndex + 1);
        // Three rows: "the dog sat" unchanged, the removed "second line" marked as deleted, and
        // "third line" unchanged.
        Assert.Equal(["", "Delete:second line;", ""], vm.Lines.Select(Marks));

        // Picking the second save shows its text with the changed word marked.
        vm.SelectRevision(1);
        // Save two against save one: the first line has its word replaced and the second line is
        // untouched.
        Assert.Equal(["Delete:cat;Insert:dog;", ""], vm.Lines.Select(Marks));
        // The document text keeps the deleted and the inserted word inline, so "cat" and "dog" sit
        // side by side.
        Assert.Equal("the catdog sat\nsecond line", vm.DocumentText); // "cat" struck out, "dog" inserted
        window.Close();
    }

    /// <summary>
    /// Same reduction as EditHistoryTests.Marks: only the non-equal segments, as "Kind:Text;"
    /// pairs.
    /// </summary>
    private static string Marks(EditHistoryLineInfo line) =>
        string.Concat(line.Segments.Where(s => s.Kind != EditHistoryDiffSegmentKind.Equal).Select(s => $"{s.Kind}:{s.Text};"));
}
