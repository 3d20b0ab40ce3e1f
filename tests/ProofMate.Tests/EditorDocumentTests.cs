/*
 * Tests the editor parts that read an OcrDocument: the paragraph margin, the location margin, the
 * unread-line colouriser, and the sync that keeps one OcrDocument word per editor line while text
 * is split and joined. Each test builds an editor with ShowEditor and attaches one part. Margins
 * are then rendered through Draw, and the drawn groups are counted or located; the colouriser and
 * the sync are checked through the editor's visual lines and the document's words.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Models;
using Xunit;
using static Peltebex.ProofMate.Tests.EditorTests;

namespace Peltebex.ProofMate.Tests;

/// <summary>
/// Editor parts that read the OCR document. Left out of the test build (see the test csproj) until
/// Models/OcrDocument.cs compiles.
/// </summary>
public class EditorDocumentTests
{
    /// <summary>
    /// Adds one word per line in order, so word index i matches editor line i + 1.
    /// </summary>
    private static OcrDocument CreateDocument(params string[] lines)
    {
        var document = new OcrDocument();
        foreach (var line in lines)
        {
            document.AddWord(line);
        }

        return document;
    }

    [AvaloniaFact]
    public void ParagraphMargin_NumbersTheLineMarkedAsParagraphStart()
    {
        var editor = ShowEditor("a\nb\nc");
        var margin = new ParagraphMargin { OcrDocument = CreateDocument("a", "b", "c") };
        editor.TextArea.LeftMargins.Insert(0, margin);
        editor.TextArea.TextView.EnsureVisualLines();
        // While no line is marked as a paragraph start, the margin draws nothing.
        Assert.Empty(Draw(margin.Render).Children.OfType<DrawingGroup>());

        margin.LineMarker(2);

        Assert.Equal([2], margin.OcrDocument.ParagraphStartLines);
        var number = Assert.Single(Draw(margin.Render).Children.OfType<DrawingGroup>());
        var line2 = editor.TextArea.TextView.GetVisualLine(2)!;
        // Drawn text is recorded as a group per text run.
        Assert.InRange(number.GetBounds().Center.Y, line2.VisualTop, line2.VisualTop + line2.Height);
    }

    [AvaloniaFact]
    public void LocationMargin_DrawsEachLinesWordIndex_AndAccessorReportsIt()
    {
        var editor = ShowEditor("a\nb\nc");
        var margin = new LocationMargin { OcrDocument = CreateDocument("a", "b", "c") };
        editor.TextArea.LeftMargins.Insert(0, margin);
        editor.TextArea.TextView.EnsureVisualLines();

        // Each of the three lines gets one drawn group for its word index.
        Assert.Equal(3, Draw(margin.Render).Children.OfType<DrawingGroup>().Count());
        editor.TextArea.Caret.Line = 3;
        Assert.Equal(3, new AvaloniaEditDocumentAccessor(editor).GetLine());
    }

    [AvaloniaFact]
    public void UnreadColouring_StopsAfterTheLineIsVisited()
    {
        var editor = ShowEditor("a\nb");
        var document = CreateDocument("a", "b");
        // Every word starts unread, so both lines begin with a background.
        foreach (var word in document.Words) word.IsView = false;
        editor.TextArea.TextView.LineTransformers.Add(new UnreadLineBackgroundColorizer { OcrDocument = document });
        var accessor = new AvaloniaEditDocumentAccessor(editor);
        accessor.Redraw(1);
        editor.TextArea.TextView.EnsureVisualLines();
        Assert.NotNull(editor.TextArea.TextView.GetVisualLine(1)!.Elements[0].BackgroundBrush);

        document.MarkReadLine(0);
        accessor.Redraw(1);
        editor.TextArea.TextView.EnsureVisualLines();

        Assert.Null(editor.TextArea.TextView.GetVisualLine(1)!.Elements[0].BackgroundBrush);
        Assert.NotNull(editor.TextArea.TextView.GetVisualLine(2)!.Elements[0].BackgroundBrush);
    }

    [AvaloniaFact]
    public void LineSync_SplitAndJoinKeepOneWordPerEditorLine()
    {
        var editor = ShowEditor("abc\nde");
        var document = CreateDocument("abc", "de");
        var accessor = new AvaloniaEditDocumentAccessor(editor);
        // Every editor change passes its offset, inserted text and removed text to ApplyChange,
        // which keeps the words in step with the lines.
        editor.Document.Changed += (_, e) => OcrDocumentLineSync.ApplyChange(document, e.Offset, e.InsertedText.Text, e.RemovedText.Text, accessor);

        // A newline at offset 1 splits "abc" into "a" and "bc".
        editor.Document.Insert(1, "\n");
        Assert.Equal(["a", "bc", "de"], document.Words.Select(w => w.Words));

        // The text is now "a\nbc\nde", and offsets 3 to 5 hold "c\nd", so removing them joins "b"
        // and "e" into "be".
        editor.Document.Remove(3, 3); // "c\nd"
        Assert.Equal(["a", "be"], document.Words.Select(w => w.Words));

        // An insert without a newline only changes the word on its own line.
        editor.Document.Insert(0, "x");
        Assert.Equal(["xa", "be"], document.Words.Select(w => w.Words));
    }
}
