/*
 * Draws red squiggly underlines for spelling errors in an AvaloniaEdit view. Errors arrive as line
 * number, position in line and length. CreateSquigglyUnderline turns them into segments of a
 * TextSegmentCollection bound to the document, so the marks shift with later edits, and asks the
 * Selection layer to repaint. Draw underlines only markers that overlap the visible lines, each as
 * a zigzag built by CreateWave.
 */
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Controls;

/// <summary>
/// 在编辑器中为拼写错误画下划线。标记随文档编辑移动；换文档后需重新设置 <see cref="Document"/>。
/// </summary>
public sealed class TextMarkerService : IBackgroundRenderer
{
    private readonly TextView _textView;
    private TextDocument _document;
    /// <summary>
    /// Bound to _document, so it must be recreated whenever the document changes, as the Document
    /// setter does.
    /// </summary>
    private TextSegmentCollection<TextMarker> _markers;

    public TextMarkerService(TextDocument document, TextView textView)
    {
        _textView = textView;
        _document = document;
        _markers = new TextSegmentCollection<TextMarker>(document);
    }

    /// <summary>
    /// Setting a new document drops the markers of the old one.
    /// </summary>
    public TextDocument Document
    {
        get => _document;
        set
        {
            _document = value;
            _markers = new TextSegmentCollection<TextMarker>(value);
            Redraw();
        }
    }

    public KnownLayer Layer => KnownLayer.Selection;

    /// <summary>
    /// 为每个错误在其所在行的位置画波浪线
    /// </summary>
    public void CreateSquigglyUnderline(IEnumerable<TibetSpellErrorRsp> errors)
    {
        // Each call replaces the whole marker set instead of adding to it.
        _markers.Clear();
        foreach (var error in errors)
        {
            // Errors on lines the document does not have, or past its end, get no marker.
            if (error.LineNumber < 1 || error.LineNumber > _document.LineCount)
            {
                continue;
            }

            // Absolute offset is line start plus PositionInLine; a line starting at 100 with
            // position 7 gives 107, and only the document end is checked next.
            var offset = _document.GetLineByNumber(error.LineNumber).Offset + error.PositionInLine;
            if (offset > _document.TextLength)
            {
                continue;
            }

            // Length is clipped to the remaining text: an error of length 10 at offset 95 in a
            // 100-character document gets length 5.
            _markers.Add(new TextMarker(offset, Math.Min(error.ErrorLength, _document.TextLength - offset))
            {
                MarkerTypes = TextMarkerTypes.SquigglyUnderline,
                MarkerColor = Colors.Red,
            });
        }

        Redraw();
    }

    public void Clear()
    {
        _markers.Clear();
        Redraw();
    }

    public void Redraw()
    {
        _textView.InvalidateLayer(Layer);
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (_markers.Count == 0 || !textView.VisualLinesValid || textView.VisualLines.Count == 0)
        {
            return;
        }

        // Only markers overlapping the span from the first visible line's start to the last
        // visible line's end are fetched.
        var viewStart = textView.VisualLines[0].FirstDocumentLine.Offset;
        var viewEnd = textView.VisualLines[^1].LastDocumentLine.EndOffset;
        foreach (var marker in _markers.FindOverlappingSegments(viewStart, viewEnd - viewStart))
        {
            if (marker.MarkerTypes != TextMarkerTypes.SquigglyUnderline)
            {
                continue;
            }

            var pen = new Pen(new SolidColorBrush(marker.MarkerColor), 1);
            // A marker spanning several visual pieces, such as wrapped lines, yields one rectangle
            // per piece, each with its own wave.
            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, marker))
            {
                drawingContext.DrawGeometry(null, pen, CreateWave(rect.BottomLeft, rect.BottomRight));
            }
        }
    }

    /// <summary>
    /// 沿字底画 4 像素一个起伏的折线
    /// </summary>
    private static StreamGeometry CreateWave(Point start, Point end)
    {
        const double step = 2;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(start.X, start.Y - 1), false);
            var up = false;
            // Points alternate 1 pixel below and above the text bottom every 2 pixels: from x 0 to
            // 6 they go (2,+1), (4,-1), (6,+1). Any remainder under 2 pixels at the right end
            // stays undrawn.
            for (var x = start.X + step; x <= end.X; x += step)
            {
                context.LineTo(new Point(x, up ? start.Y - 1 : start.Y + 1));
                up = !up;
            }

            context.EndFigure(false);
        }

        return geometry;
    }

    /// <summary>
    /// Segment whose offsets the collection updates as text is edited; its type and colour are
    /// fixed when it is created.
    /// </summary>
    private sealed class TextMarker : TextSegment
    {
        public TextMarker(int startOffset, int length)
        {
            StartOffset = startOffset;
            Length = length;
        }

        public TextMarkerTypes MarkerTypes { get; init; }

        public Color MarkerColor { get; init; }
    }
}
