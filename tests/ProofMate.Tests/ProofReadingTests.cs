/*
 * Tests proofreading features on top of EditorTests' OpenPage helper, imported statically, and the
 * test server: paragraph checks on save, the locked-page navigator, spell checking, project-wide
 * search and replace, and save-and-next. Users sign in through ConfigService.Instance with a token
 * from the server, so per-user switches such as paragraph checking and global replace come from
 * the server's user records. Project builds a folder project outside a .prf by saving each page's
 * OCR lines beside its image, then opens the first page.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Common;
using Peltebex.ProofMate.Features.Document;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Xunit;
using static Peltebex.ProofMate.Tests.EditorTests;

namespace Peltebex.ProofMate.Tests;

[Collection(nameof(StandInServer))]
public class ProofReadingTests(StandInServer server)
{
    [AvaloniaFact]
    public async Task Save_WithTooFewParagraphs_IsRefused_AndSavesOnceTheCountMatches()
    {
        var (vm, _, _) = OpenPage("a", "b");
        // alice's user config (stubs/ProofMateServer/users.json) turns paragraph checking on.
        var token = await server.Token("alice", "alice123");
        await ConfigService.Instance.SwitchUserAsync("1001", "alice", token);
        var image = Path.Combine(Directory.CreateTempSubdirectory().FullName, "p1.png");
        vm.Files.CurrentOpenFile = new FileDataInfo { IsOcr = true, FileName = "p1", FilePath = image };
        var saved = Path.ChangeExtension(image, FileExtensions.OcrJson);
        // One paragraph more than the text has, so the paragraph check refuses the save.
        vm.Editor.OcrDocument.ParagraphCount = vm.Editor.OcrDocument.ActualParagraphCount + 1;

        // The refused save asks for the paragraph dialog, which opens over the main window: the
        // headless test has none, so DialogService says so.
        var asked = await Assert.ThrowsAsync<InvalidOperationException>(() => vm.Document.SaveAsync());
        // [..^7] drops the seven letters of "Command", so "ShowParagraphInitDialogCommand" becomes
        // "ShowParagraphInitDialog", the name expected in the stack trace.
        Assert.Contains(nameof(DocumentWorkflowViewModel.ShowParagraphInitDialogCommand)[..^7], asked.StackTrace);
        // Nothing is written beside the image when the save is refused.
        Assert.False(File.Exists(saved));

        vm.Editor.OcrDocument.ParagraphCount = vm.Editor.OcrDocument.ActualParagraphCount;
        // With equal counts the save writes the OCR JSON next to the image.
        await vm.Document.SaveAsync();
        Assert.True(File.Exists(saved));
    }

    [Fact]
    public void Navigator_SkipsLockedPages_AndWrapsOnlyWhenAsked()
    {
        FileDataInfo Page(bool locked) => new() { FileName = "p", FilePath = "p.png", IsLock = locked };
        var files = new[] { Page(false), Page(true), Page(false) };

        // From 0 going forward, locked index 1 is skipped and 2 is found. From 2 going forward
        // there is nothing left, so the result is null. With wrapAround true the search from 2
        // comes round to 0.
        Assert.Equal(2, EditableFileNavigator.FindNextEditableIndex(files, 0, forward: true));
        Assert.Null(EditableFileNavigator.FindNextEditableIndex(files, 2, forward: true));
        Assert.Equal(0, EditableFileNavigator.FindAdjacentEditableIndex(files, 2, 1, wrapAround: true));
    }

    private async Task SignIn()
    {
        await ConfigService.Instance.SwitchUserAsync("1001", "alice", await server.Token("alice", "alice123"));
        // Fetching the user config after switching loads alice's per-user switches.
        await ConfigService.Instance.GetUserConfigAsync();
    }

    /// <summary>A folder project of real page images, each saved with its OCR lines as the program saves a page.</summary>
    private async Task<MainWindowViewModel> Project(params string[][] pages)
    {
        var (vm, _, _) = OpenPage("x");
        await SignIn();
        var dir = Directory.CreateTempSubdirectory().FullName;
        for (var i = 0; i < pages.Length; i++)
        {
            var file = new FileDataInfo { IsOcr = true, FileName = $"p{i + 1}", FilePath = Path.Combine(dir, $"p{i + 1}.png") };
            ProjectStorageTests.WritePng(file.FilePath, 120);
            vm.Files.FileList.Add(file);
            // Each page is made current before its save, so the save writes that page's OCR lines
            // beside its image.
            vm.Files.CurrentOpenFile = file;
            var document = new OcrDocument();
            foreach (var line in pages[i]) document.AddWord(line);
            // Matching the paragraph count to the actual count keeps the paragraph check from
            // refusing these saves.
            document.ParagraphCount = document.ActualParagraphCount;
            vm.Editor.OcrDocument = document;
            await vm.Document.SaveAsync();
        }

        vm.Files.SelectedFile = vm.Files.FileList[0];
        await vm.Document.OpenFileAsync();
        return vm;
    }

    [AvaloniaFact]
    public async Task SpellCheck_ListsAndUnderlinesTheMisspeltWord_ClickAndF2SelectIt()
    {
        var (vm, editor, window) = OpenPage("the book", "we chek it");
        await SignIn();
        // Only misspellings are checked, so "chek" is the only error.
        vm.Config.SpellCheckTypeList = [(int)SpellingErrorType.Misspelling];
        vm.Config.EnableProofAssist = true;

        await vm.ProofAssist.ProofAssistCommand.ExecuteAsync(null);

        var error = Assert.Single(vm.ProofAssist.SpellErrors);
        // Line numbers start at 1, so the second line is 2.
        Assert.Equal(("chek", 2), (error.ErrorWords, error.LineNumber));
        Assert.True(vm.ProofAssist.RightColumnWidth.Value > 0);
        // Drawing the text marker into a canvas gives children only if an underline is drawn.
        Assert.NotEmpty(Draw(c => vm.EditorSession.TextMarker.Draw(editor.TextArea.TextView, c)).Children);
        vm.ProofAssist.ClickSpellErrorItemCommand.Execute(null);
        Assert.Equal("chek", editor.SelectedText);

        vm.ProofAssist.SelectSpellError = null;
        // With no selection and the caret at the start, F2 selects the next error and moves the
        // caret to its line.
        editor.TextArea.Caret.Offset = 0;
        window.KeyPress(Key.F2, RawInputModifiers.None, PhysicalKey.F2, null);
        Assert.Same(error, vm.ProofAssist.SelectSpellError);
        Assert.Equal(2, editor.TextArea.Caret.Line);

        // Toggling off also turns the stored switch off.
        await vm.ProofAssist.ToggleProofAssistCommand.ExecuteAsync(null);
        Assert.False(vm.Config.EnableProofAssist);
    }

    [AvaloniaFact]
    public async Task SpellCheckOnSave_InAPrfProject_ListsTheErrorsLeftOnThePage()
    {
        var (vm, _, _) = OpenPage("x");
        await SignIn();
        (vm.Config.EnableProofAssist, vm.Config.SaveCheck) = (true, true);
        vm.Config.SpellCheckTypeList = [(int)SpellingErrorType.Misspelling];
        var folder = Directory.CreateTempSubdirectory().FullName;
        ProjectStorageTests.WritePng(Path.Combine(folder, "p1.png"), 120);
        // Opening the folder creates a .prf, so this save goes into the project store; SaveCheck
        // runs the spell check as part of the save.
        await vm.ProjectFolder.OpenHisDataFolderAsync(new object?[] { null, folder }, confirmBeforeSwitch: false);
        vm.Files.CurrentOpenFile = vm.Files.FileList[0];
        vm.Files.CurrentOpenFile.IsOcr = true;
        var document = new OcrDocument();
        document.AddWord("we chek it");
        document.ParagraphCount = document.ActualParagraphCount;
        vm.Editor.OcrDocument = document;

        await vm.Document.SaveAsync();

        Assert.Equal("chek", Assert.Single(vm.ProofAssist.SpellErrors).ErrorWords);
    }

    [AvaloniaFact]
    public async Task SearchAcrossTheProject_ListsPagesAndHits_AndOpeningAHitSelectsIt()
    {
        var vm = await Project(["the book"], ["no match"], ["a book", "book two"]);
        vm.Search.GlobalSearch = true;
        vm.Search.SearchText = "book";

        await vm.Search.SearchCommand.ExecuteAsync(null);

        var term = Assert.Single(vm.Search.SearchNodes);
        // p2 has no hit and is left out. p3 has two hits, "a book" and "book two".
        Assert.Equal(["p1.png", "p3.png"], term.SubNodes.Select(n => Path.GetFileName(n.FilePath)));
        // The second hit on p3; its Number is 2.
        var hit = term.SubNodes[1].SubNodes[1];
        Assert.Equal(2, hit.Number);
        await vm.Search.OpenFileOnSearchTreeCommand.ExecuteAsync(hit);
        Assert.Equal("p3", vm.Files.CurrentOpenFile!.FileName);
        Assert.Equal("book", vm.EditorSession.DocumentAccessor.GetSelectionText());
    }

    [AvaloniaFact]
    public async Task Replace_InThePage_AndInAllPages_OnlyWhenTheUserConfigAllowsIt()
    {
        var vm = await Project(["the book"], ["a book"]);
        (vm.Search.SearchText, vm.Search.ReplaceText) = ("book", "page");

        // The current-page replace changes only the open page's lines in the editor.
        vm.Search.ReplaceInCurrentPageCommand.Execute(null);
        Assert.Equal("the page", vm.Editor.OcrDocument.Words[0].Words);

        (vm.Search.SearchText, vm.Search.ReplaceText) = ("a ", "one ");
        // Answering Yes to the confirmation replaces "a " in every page; only p2's "a book"
        // contains it.
        using (AccountTestKit.AnswerMessageBox("是", out _))
            await vm.Search.ReplaceInAllPagesCommand.ExecuteAsync(null);
        // Outside a .prf project the bulk replace writes the page's result beside the image.
        var written = Path.ChangeExtension(vm.Files.FileList[1].FilePath, "json");
        Assert.Contains("one book", await JsonHelper.AnalyzeOcrResultJsonAsync<OcrResult>(written, vm.Config.IdStr) is { } r ? r.Data!.GetDocument() : "");
        // Deleted so that the later check shows whether bob's attempt wrote it again.
        File.Delete(written);

        // bob's user config has no global replace: nothing is asked or changed.
        await ConfigService.Instance.SwitchUserAsync("1002", "bob", await server.Token("bob", "bob12345"));
        await ConfigService.Instance.GetUserConfigAsync();
        Assert.False(vm.Search.CanReplaceAll);
        vm.Search.SearchText = "one";
        // The command runs but asks nothing and changes nothing, so the file does not reappear.
        await vm.Search.ReplaceInAllPagesCommand.ExecuteAsync(null);
        Assert.False(File.Exists(written));
    }

    [AvaloniaFact]
    public async Task InvalidRegularExpression_IsRefused_AndLeavesNoResults()
    {
        var (vm, _, _) = OpenPage("the book");
        // The search needs a selected page to search in.
        vm.Files.SelectedFile = vm.Files.CurrentOpenFile;
        (vm.Search.IsRegex, vm.Search.SearchText) = (true, "(book");

        await vm.Search.SearchCommand.ExecuteAsync(null);

        Assert.Empty(vm.Search.SearchNodes);
        Assert.False(vm.Search.IsReplaceInProgress);

        // The search over all pages needs the page in the file list.
        vm.Files.FileList.Add(vm.Files.SelectedFile!);
        await vm.Search.SearchAllCommand.ExecuteAsync(null);
        Assert.Empty(vm.Search.SearchNodes);
        Assert.False(vm.Search.IsReplaceInProgress);
    }

    [AvaloniaFact]
    public async Task SaveAndNext_SavesThePage_AndOpensTheNextEditablePage()
    {
        var vm = await Project(["the book"], ["locked"], ["last page"]);
        // p2 is locked after the project is built, so save-and-next has to skip it.
        vm.Files.FileList[1].IsLock = true;
        vm.Editor.OcrDocument.Words[0].Words = "the books";

        await vm.Document.SaveAndNextCommand.ExecuteAsync(null);

        Assert.Equal("p3", vm.Files.CurrentOpenFile!.FileName);
        Assert.Equal("last page", vm.Editor.OcrDocument.Words[0].Words);
        // The edit on p1 was saved before moving on, as the stored data of p1 shows.
        Assert.Equal("the books", (await vm.GetOcrDataAsync(vm.Files.FileList[0].FilePath))!.Words[0].Words);
    }
}
