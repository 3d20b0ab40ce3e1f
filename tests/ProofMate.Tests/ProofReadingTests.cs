using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Common;
using Peltebex.ProofMate.Features.Document;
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
        vm.Editor.OcrDocument.ParagraphCount = vm.Editor.OcrDocument.ActualParagraphCount + 1;

        // The refused save asks for the paragraph dialog, which opens over the main window: the
        // headless test has none, so DialogService says so.
        var asked = await Assert.ThrowsAsync<InvalidOperationException>(() => vm.Document.SaveAsync());
        Assert.Contains(nameof(DocumentWorkflowViewModel.ShowParagraphInitDialogCommand)[..^7], asked.StackTrace);
        Assert.False(File.Exists(saved));

        vm.Editor.OcrDocument.ParagraphCount = vm.Editor.OcrDocument.ActualParagraphCount;
        await vm.Document.SaveAsync();
        Assert.True(File.Exists(saved));
    }

    [Fact]
    public void Navigator_SkipsLockedPages_AndWrapsOnlyWhenAsked()
    {
        FileDataInfo Page(bool locked) => new() { FileName = "p", FilePath = "p.png", IsLock = locked };
        var files = new[] { Page(false), Page(true), Page(false) };

        Assert.Equal(2, EditableFileNavigator.FindNextEditableIndex(files, 0, forward: true));
        Assert.Null(EditableFileNavigator.FindNextEditableIndex(files, 2, forward: true));
        Assert.Equal(0, EditableFileNavigator.FindAdjacentEditableIndex(files, 2, 1, wrapAround: true));
    }
}
