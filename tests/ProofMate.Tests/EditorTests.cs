using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Models;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public class EditorTests
{
    internal static TextEditor ShowEditor(string text)
    {
        var editor = new TextEditor { Document = new TextDocument(text) };
        var window = new Window { Width = 600, Height = 400, Content = editor };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        editor.TextArea.TextView.EnsureVisualLines();
        return editor;
    }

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
        Assert.Equal(3, accessor.GetColumn());

        // A range past the document end is cut back instead of throwing.
        accessor.SelectTextWithCrossLine(3, 1, 50);
        Assert.Equal("j", accessor.GetSelectionText());
    }
}
