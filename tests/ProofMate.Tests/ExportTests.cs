/*
 * Tests export and project packages. ExportTextFormatter is checked directly against the
 * line-break settings. The other tests build a project through ProjectStorageTests and
 * ProjectWithText, answer file pickers through Pickers and message boxes through AccountTestKit,
 * and run the export and open commands against real files and zips. Pickers replaces the storage
 * provider with DispatchProxy implementations of IStorageProvider, IStorageFile and
 * IStorageFolder, and serves answers queued per window.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Features.Export;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public class ExportTests
{
    /// <summary>
    /// Adds words straight to Words so each line carries its own paragraph flag.
    /// </summary>
    private static OcrDocument Page(params (string Text, bool Paragraph)[] lines)
    {
        var document = new OcrDocument();
        foreach (var (text, paragraph) in lines)
            document.Words.Add(new OcrWord { Words = text, IsParagraphStart = paragraph });
        return document;
    }

    [Fact]
    public void PageText_FollowsTheLineBreakSetting_AndAnEmptyFirstLineKeepsItsBreak()
    {
        // By default the output is "\na\nb", so the empty first line keeps its break. With
        // RemoveAllLineBreaks every break goes. With RemoveLineBreaksButKeepParagraphs only the
        // break before "b" remains, because "b" starts a paragraph.
        var page = Page(("", true), ("a", false), ("b", true));

        Assert.Equal("\na\nb", ExportTextFormatter.Format(page, new AppConfig()));
        Assert.Equal("ab", ExportTextFormatter.Format(page, new AppConfig { RemoveAllLineBreaks = true }));
        Assert.Equal("a\nb", ExportTextFormatter.Format(page, new AppConfig { RemoveLineBreaksButKeepParagraphs = true }));

        // Word: one paragraph per line
        var paragraphs = new List<string>();
        // AppendWordContent hands each line to the callback, which here adds it to a list instead
        // of a document body.
        ExportTextFormatter.AppendWordContent(paragraphs, Page(("x", true), ("y", false)), new AppConfig(), (body, line) => body.Add(line));
        Assert.Equal(["x", "y"], paragraphs);
    }

    /// <summary>A project (as ProjectStorageTests builds it) whose pages hold the given text.</summary>
    internal static async Task<ProjectStorageTests> ProjectWithText(params string[] pages)
    {
        // Creates one image per page, named p1.png, p2.png and so on, and stores each page's text
        // as an OCR result with code 200 for user id "1001". The file list is reloaded at the end
        // so the view model sees the pages.
        var project = new ProjectStorageTests();
        project.Start();
        await project.OpenRecentAsync(project.Folder("book", pages.Select((_, i) => $"p{i + 1}.png").ToArray()));
        for (var i = 0; i < pages.Length; i++)
        {
            var ocr = new OcrDocument();
            ocr.AddWord(pages[i]);
            await project._storage.SaveOcrApiResultAsync(project._main.Files.FileList[i].ImageId, JsonHelper.ResolveResult(new OcrResult { Code = 200, Data = ocr }, "1001"));
        }
        await project._main.ProjectSession.ReloadFileListAsync();
        return project;
    }

    [AvaloniaFact]
    public async Task ExportTextPerPage_SingleText_AndWord_HoldThePagesText()
    {
        using var project = await ProjectWithText("first page", "second page");
        var export = project._main.Export;
        var window = project._provider.GetRequiredService<MainWindow>();
        var output = Directory.CreateDirectory(Path.Combine(project._root, "out")).FullName;
        // Message boxes are answered with "确定" until this is disposed at the end of the test, and
        // shown returns their texts joined by "|".
        using var _ = AccountTestKit.AnswerMessageBox("确定", out var shown);

        // Each Answer queues one reply, and the three commands take them in order: a folder for
        // the per-page texts, then a file for the single text, then a file for the Word document.
        Pickers.Answer(window, output);
        await export.ExportTextCommand.ExecuteAsync(window);
        Pickers.Answer(window, Path.Combine(output, "all.txt"));
        await export.ExportSingleTextCommand.ExecuteAsync(window);
        Pickers.Answer(window, Path.Combine(output, "all.docx"));
        await export.ExportWordCommand.ExecuteAsync(window);

        // Per-page text files are named after the page files.
        Assert.Equal(["first page", "second page"], new[] { "p1", "p2" }.Select(p => File.ReadAllText(Path.Combine(output, p + ".txt"))));
        Assert.Equal("first page\nsecond page", File.ReadAllText(Path.Combine(output, "all.txt")).Trim());
        using var word = WordprocessingDocument.Open(Path.Combine(output, "all.docx"), false);
        // The Word body holds one paragraph per page.
        Assert.Equal(["first page", "second page"], word.MainDocumentPart!.Document.Body!.Elements<Paragraph>().Select(p => p.InnerText));
    }

    [AvaloniaFact]
    public async Task ReviewAndProjectPackages_AreLockedZipsOfThePrf_ThatAnotherUserOpensWithTheSamePages()
    {
        using var project = await ProjectWithText("first page", "second page");
        var main = project._main;
        var window = project._provider.GetRequiredService<MainWindow>();
        var (folder, whole) = (Directory.CreateDirectory(Path.Combine(project._root, "review")).FullName, Path.Combine(project._root, "whole.zip"));
        using var _ = AccountTestKit.AnswerMessageBox("确定", out var shown);
        // The review package is saved under the name its save dialog suggests.
        Pickers.Answer(window, folder);
        // The picker was answered with a folder, so the save picker returns the suggested name
        // inside it, and the folder then holds exactly one file.
        await main.Export.ExportReviewDataCommand.ExecuteAsync(window);
        var review = Directory.GetFiles(folder).Single();
        Pickers.Answer(window, whole);
        await main.Export.ExportProjectDataCommand.ExecuteAsync(window);

        foreach (var zip in new[] { review, whole })
        {
            using var archive = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip);
            // Every entry must be encrypted, and each zip must hold a single entry, book.prf.
            Assert.All(archive.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>(), e => Assert.True(e.IsCrypted));
            Assert.Equal("book.prf", Assert.Single(archive.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>()).Name);
        }

        // Alice closes; Bob signs in and opens each package.
        await main.ProjectSession.CloseProjectSessionAsync();
        (main.Config.IdStr, main.Config.UserName) = ("1002", "bob");
        foreach (var (zip, reviewMode) in new[] { (review, true), (whole, false) })
        {
            // The review package is the file the 复核包 picker lists in its folder.
            Pickers.Answer(window, zip == review ? folder : zip);
            // For the review package, the open picker was given the folder and answers with the
            // files there that match its filter.
            await (zip == review ? main.ProjectFolder.OpenReviewZipFileCommand : main.ProjectFolder.OpenProjectZipFileCommand).ExecuteAsync(window);

            // Both pages must load with the same text the first user saved.
            Assert.Equal(["first page", "second page"], await Task.WhenAll(main.Files.FileList.Select(async f => (await project._storage.LoadOcrDocumentAsync(f.ImageId))!.GetDocument())));
            Assert.Equal(reviewMode, main.Shell.IsReviewMode);
        }
    }

    [AvaloniaFact]
    public async Task APackageThatFailsToOpen_LeavesTheOpenProjectCurrent_ItStillExports()
    {
        using var project = await ProjectWithText("first page");
        var main = project._main;
        var window = project._provider.GetRequiredService<MainWindow>();
        var book = main.Files.CurrentFolderPath;
        var content = Directory.CreateDirectory(Path.Combine(project._root, "content")).FullName;
        File.WriteAllText(Path.Combine(content, "note.txt"), "no project here");
        var (locked, plain, review) = (Path.Combine(project._root, "locked.zip"), Path.Combine(project._root, "plain.zip"), Path.Combine(project._root, "review.zip"));
        // One zip is encrypted with another password and one has none; both hold only a text file.
        new FastZip { Password = "another password" }.CreateZip(locked, content, false, null);
        new FastZip().CreateZip(plain, content, false, null);
        using var _ = AccountTestKit.AnswerMessageBox("确定", out var shown);

        // A wrong password, then a zip without a .prf.
        foreach (var zip in new[] { locked, plain })
        {
            Pickers.Answer(window, zip);
            await main.ProjectFolder.OpenReviewZipFileCommand.ExecuteAsync(window);
            // After each failed open, the project that was open before stays current.
            Assert.Equal(book, main.Files.CurrentFolderPath);
        }

        // A text field stored unencrypted, that reads as Base64, does not stop the export.
        await project._storage.Repository.SaveTextAsync(main.Files.FileList[0].ImageId, "word", "word");
        Pickers.Answer(window, review);
        await main.Export.ExportReviewDataCommand.ExecuteAsync(window);
        Assert.True(File.Exists(review));
    }

    [AvaloniaFact]
    public async Task Export_WithNoProjectOpen_IsRefusedWithItsMessage()
    {
        using var project = new ProjectStorageTests();
        project.Start();
        var window = project._provider.GetRequiredService<MainWindow>();
        using var _ = AccountTestKit.AnswerMessageBox("确定", out var shown);

        // Both commands get picker answers, so the refusal can only come from having no project
        // open.
        Pickers.Answer(window, project._root);
        await project._main.Export.ExportTextCommand.ExecuteAsync(window);
        Pickers.Answer(window, Path.Combine(project._root, "book.zip"));
        await project._main.Export.ExportProjectDataCommand.ExecuteAsync(window);

        // Each command shows the same error once, and neither a text file nor a zip is written.
        Assert.Equal("❌ No valid directory is currently loaded.|❌ No valid directory is currently loaded.", shown());
        Assert.DoesNotContain(Directory.GetFiles(project._root), f => f.EndsWith(".txt") || f.EndsWith(".zip"));
    }
}

/// <summary>
/// The system file pickers of a test's window: the next picker opened on it answers with the paths
/// the test gives (a picker on any other window answers "cancelled"). Given a folder, a save picker
/// answers with its suggested name there and an open picker with the files its filter lists there.
/// </summary>
internal class Pickers : DispatchProxy
{
    /// <summary>
    /// Keyed by window so entries go away with the window. Each Answer adds one array of paths, and
    /// each picker call takes one.
    /// </summary>
    private static readonly ConditionalWeakTable<TopLevel, Queue<string[]>> Answers = new();
    /// <summary>
    /// _window is set on provider proxies and _path on file and folder proxies.
    /// </summary>
    private TopLevel? _window;
    private string? _path;

    /// <summary>
    /// TopLevel.StorageProvider asks the locator's IStorageProviderFactory first. The headless test
    /// session gives each test its own locator scope, so the factory is bound again on every call;
    /// the reference assembly hides the locator's binding members, so they are reached by reflection.
    /// </summary>
    public static void Answer(TopLevel window, params string[] paths)
    {
        dynamic locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        locator.Bind<IStorageProviderFactory>().ToConstant<IStorageProviderFactory>(new Factory());
        // The reply is queued for this window only; pickers opened on other windows find no queue.
        Answers.GetOrCreateValue(window).Enqueue(paths);
    }

    private static T Item<T>(string path)
    {
        // Creates a proxy of T that carries its path; a Path read on it returns a Uri built from
        // that path.
        var item = DispatchProxy.Create(typeof(T), typeof(Pickers));
        ((Pickers)item)._path = path;
        return (T)item;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // Item proxies only answer Path; every other call is a picker call on a provider proxy.
        if (method!.Name == "get_Path") return new Uri(_path!);
        // With no queue, or an empty one, the paths are empty, so open pickers return empty lists
        // and the save picker returns null, which callers read as cancelled.
        var paths = Answers.TryGetValue(_window!, out var queue) && queue.TryDequeue(out var next) ? next : [];
        return method.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(paths.SelectMany(p => !Directory.Exists(p) ? [p]
                : ((FilePickerOpenOptions)args![0]!).FileTypeFilter!.SelectMany(f => f.Patterns!).SelectMany(f => Directory.GetFiles(p, f))).Select(Item<IStorageFile>).ToList()),
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(paths.Select(Item<IStorageFolder>).ToList()),
            "SaveFilePickerAsync" => Task.FromResult(paths.Select(p => Directory.Exists(p) ? Path.Combine(p, ((FilePickerSaveOptions)args![0]!).SuggestedFileName!) : p)
                .Select(Item<IStorageFile>).FirstOrDefault()),
            _ => throw new NotSupportedException(method.Name),
        };
    }

    /// <summary>
    /// Binds each provider it creates to the TopLevel that asked for it, so that window's queue
    /// supplies the answers.
    /// </summary>
    private sealed class Factory : IStorageProviderFactory
    {
        public IStorageProvider CreateProvider(TopLevel topLevel)
        {
            var provider = DispatchProxy.Create<IStorageProvider, Pickers>();
            ((Pickers)(object)provider)._window = topLevel;
            return provider;
        }
    }
}
