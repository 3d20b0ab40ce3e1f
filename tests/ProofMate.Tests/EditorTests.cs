/*
 * Tests the text editor together with the program's pieces. ShowEditor puts a TextEditor in a
 * shown window and builds its visual lines, and Draw records a render call into a DrawingGroup so
 * it can be inspected. OpenPage builds the App's services with a config file of their own, wires
 * the main view model, attaches MainWindowEditorHost and loads an OCR page whose lines are all
 * unread. The tests then send keys, mouse-wheel input and commands through the headless window and
 * check the document, the status text, the markers and the config.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using AvaloniaEdit.CodeCompletion;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Services;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Views.Uc;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public class EditorTests
{
    internal static TextEditor ShowEditor(string text)
    {
        // RunJobs lets the show and the layout run, and EnsureVisualLines builds the visual lines,
        // so callers can read them at once.
        var editor = new TextEditor { Document = new TextDocument(text) };
        var window = new Window { Width = 600, Height = 400, Content = editor };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        editor.TextArea.TextView.EnsureVisualLines();
        return editor;
    }

    /// <summary>
    /// Opens a drawing context on a new group and runs the callback; the context is closed when
    /// disposed, after which the group's children hold what was drawn.
    /// </summary>
    internal static DrawingGroup Draw(Action<DrawingContext> draw)
    {
        var group = new DrawingGroup();
        using (var context = group.Open())
        {
            draw(context);
        }

        return group;
    }

    [AvaloniaFact]
    public void ErrorUnderline_IsDrawnUnderTheErrorRange_AndGoneAfterClear()
    {
        var editor = ShowEditor("abc\ndefgh\nij");
        var textView = editor.TextArea.TextView;
        var markers = new TextMarkerService(editor.Document, textView);
        textView.BackgroundRenderers.Add(markers);

        markers.CreateSquigglyUnderline([new TibetSpellErrorRsp { LineNumber = 2, PositionInLine = 1, ErrorLength = 3 }]);
        var drawn = Draw(c => markers.Draw(textView, c));

        // "efg" on line 2 starts at document offset 5.
        var errorRect = BackgroundGeometryBuilder.GetRectsForSegment(textView, new TextSegment { StartOffset = 5, Length = 3 }).Single();
        var underline = Assert.IsType<GeometryDrawing>(Assert.Single(drawn.Children)).Geometry!.Bounds;
        // The underline must start at the left edge of the error text (to one decimal place), end
        // at most 2 px short of its right edge, and have its top within 2 px of the text's bottom.
        Assert.Equal(errorRect.Left, underline.Left, 1);
        Assert.InRange(underline.Right, errorRect.Right - 2, errorRect.Right);
        Assert.InRange(underline.Top, errorRect.Bottom - 2, errorRect.Bottom + 2);

        markers.Clear();
        Assert.Empty(Draw(c => markers.Draw(textView, c)).Children);
    }

    [AvaloniaFact]
    public void Accessor_SelectsAcrossLines_AndReportsTheCaretLine()
    {
        var editor = ShowEditor("abc\ndefgh\nij");
        var accessor = new AvaloniaEditDocumentAccessor(editor);

        accessor.SelectTextWithCrossLine(1, 2, 4);

        Assert.Equal("c\nde", accessor.GetSelectionText());
        // The caret ends after the selection, on the second line (the second word).
        Assert.Equal(2, accessor.GetLine());
        // The caret column is 1-based, so standing after "de" gives column 3.
        Assert.Equal(3, accessor.GetColumn());

        // A range past the document end is cut back instead of throwing.
        accessor.SelectTextWithCrossLine(3, 1, 50);
        Assert.Equal("j", accessor.GetSelectionText());
    }

    /// <summary>
    /// The program's view models from the App's container (with a config file of its own) and a
    /// real TextEditor joined to them by MainWindowEditorHost, showing an OCR page of the given lines.
    /// </summary>
    internal static (MainWindowViewModel Vm, TextEditor Editor, Window Window) OpenPage(params string[] lines)
    {
        // The config store is registered after App.ConfigureServices so the temporary file is
        // used, and SetInstance makes the container's ConfigService the static instance as well.
        var services = new ServiceCollection();
        App.ConfigureServices(services);
        var configPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "proofmate_config.json");
        services.AddSingleton<IConfigStore>(_ => new FileConfigStore(configPath));
        var provider = services.BuildServiceProvider();
        ConfigService.SetInstance(provider.GetRequiredService<ConfigService>());
        var vm = provider.GetRequiredService<MainWindowViewModel>();
        provider.GetRequiredService<IMainWindowComposition>().Wire(vm);

        var editor = new TextEditor { ShowLineNumbers = true }; // as in MainWindow.axaml
        var window = new Window { Width = 800, Height = 400, Content = editor };
        // The host is attached before the page is set, so the document assigned below reaches the
        // editor through it.
        new MainWindowEditorHost().Attach(editor, vm);
        window.Show();

        var file = new FileDataInfo { IsOcr = true, FileName = "p1", FilePath = "p1.png" };
        vm.Files.CurrentOpenFile = file;
        var document = new OcrDocument();
        foreach (var line in lines) document.AddWord(line);
        // Every line starts unread so that the unread colouring shows.
        foreach (var word in document.Words) word.IsView = false;
        vm.Editor.OcrDocument = document;
        // Focusing the text area sends the headless window's key input to the editor.
        editor.TextArea.Focus();
        Dispatcher.UIThread.RunJobs();
        editor.TextArea.TextView.EnsureVisualLines();
        return (vm, editor, window);
    }

    [AvaloniaFact]
    public void EditingAPage_FollowsCaretAndEdits_AndColoursUnreadLinesUntilVisited()
    {
        var (vm, editor, window) = OpenPage("abc", "de");
        Assert.NotNull(editor.TextArea.TextView.GetVisualLine(2)!.Elements[0].BackgroundBrush);

        editor.TextArea.Caret.Line = 2;
        editor.TextArea.Caret.Column = 3;
        // Typing "f" at column 3 of "de" appends it, which gives the word "def" and flags both the
        // document and the open file as modified.
        window.KeyTextInput("f");
        Dispatcher.UIThread.RunJobs();
        editor.TextArea.TextView.EnsureVisualLines();

        Assert.Equal(["abc", "def"], vm.Editor.OcrDocument.Words.Select(w => w.Words));
        Assert.True(vm.Editor.OcrDocument.IsModified);
        Assert.True(vm.Files.CurrentOpenFile!.HasUnsavedEdits);
        // The status bar text is throttled to one update per 50 ms.
        var frame = new DispatcherFrame();
        DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(120));
        Dispatcher.UIThread.PushFrame(frame);
        Assert.StartsWith("L: 2  Col: 4", vm.Editor.StatusText);
        Assert.Null(editor.TextArea.TextView.GetVisualLine(2)!.Elements[0].BackgroundBrush);
    }

    [AvaloniaFact]
    public void CtrlP_MarksTheCaretLineAsParagraphStart_AndTheStatusBarCountsFollowTheEdits()
    {
        var (vm, editor, window) = OpenPage("a", "b", "c");
        var statusBar = new ToolbarView { DataContext = vm };
        new Window { Content = statusBar }.Show();
        editor.TextArea.Caret.Line = 3;
        // The count is taken after the caret move but before Ctrl+P, so the next check compares it
        // with the count after the marking.
        var before = statusBar.ActualParagraphCount;

        window.KeyPress(Key.P, RawInputModifiers.Control, PhysicalKey.P, "p");
        window.KeyTextInput("中文");

        Assert.True(vm.Editor.OcrDocument.Words[2].IsParagraphStart);
        Assert.Equal((before + 1, 2), (statusBar.ActualParagraphCount, statusBar.CharCount));
    }

    [AvaloniaFact]
    public void TriggerCharacter_OpensTheConfiguredEntries_AndCompletesOne()
    {
        var (vm, editor, window) = OpenPage("ab");
        vm.Config.TriggerChar = "/"; // a signed-in user's profile default
        vm.Config.AddQuickInput(new QuickInputEntry { Trigger = "ks", Content = "ཀཁ", Description = "d" });
        // Column 3 is after "ab", so the completed content is appended there.
        editor.TextArea.Caret.Column = 3;

        // The trigger character followed by "k" opens the quick-input completion; Enter then
        // inserts the entry's Content in place of what was typed, which leaves "ab" followed by
        // that content.
        window.KeyTextInput(vm.Config.TriggerChar);
        window.KeyTextInput("k");
        Dispatcher.UIThread.RunJobs();
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        Assert.Equal("abཀཁ", editor.Document.Text);
    }

    [AvaloniaFact]
    public void CtrlWheel_ChangesFontSize_AndShowSpacesShowsTheGlyph()
    {
        var (vm, editor, window) = OpenPage("a b");
        var size = vm.Config.FontSize;

        // A wheel step up with Ctrl held raises the font size by one; the same step without Ctrl
        // leaves it as it is.
        window.MouseWheel(new Point(100, 20), new Vector(0, 1), RawInputModifiers.Control);
        Assert.Equal(size + 1, vm.Config.FontSize);
        window.MouseWheel(new Point(100, 20), new Vector(0, 1));
        Assert.Equal(size + 1, vm.Config.FontSize);

        // The toggle turns space display on and sets a non-empty glyph for it.
        vm.Editor.ToggleShowSpaceCommand.Execute(null);
        Assert.True(editor.Options.ShowSpaces);
        Assert.False(string.IsNullOrEmpty(editor.Options.ShowSpacesGlyph));
    }
}
