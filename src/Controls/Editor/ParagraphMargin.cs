using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Controls;

/// <summary>
/// 编辑器左侧的段落边栏：在每个段落首行旁画出段落序号。
/// </summary>
public sealed class ParagraphMargin : AbstractMargin
{
    private static readonly IBrush ParagraphBrush = new SolidColorBrush(Color.FromRgb(0, 120, 215));

    public OcrDocument OcrDocument
    {
        get;
        set
        {
            field = value;
            InvalidateVisual();
        }
    } = new();

    /// <summary>
    /// 切换某行（从 1 开始）是否为段落首行
    /// </summary>
    public void LineMarker(int line)
    {
        OcrDocument.UpdateParagraph(line - 1);
        InvalidateVisual();
    }

    protected override void OnTextViewChanged(AvaloniaEdit.Rendering.TextView oldTextView, AvaloniaEdit.Rendering.TextView newTextView)
    {
        if (oldTextView is not null)
        {
            oldTextView.VisualLinesChanged -= OnVisualLinesChanged;
        }

        if (newTextView is not null)
        {
            newTextView.VisualLinesChanged += OnVisualLinesChanged;
        }

        base.OnTextViewChanged(oldTextView, newTextView);
    }

    private void OnVisualLinesChanged(object? sender, EventArgs e) => InvalidateVisual();

    protected override Size MeasureOverride(Size availableSize)
    {
        // Room for a three-digit paragraph number.
        return new Size(CreateText("999").Width + 6, 0);
    }

    public override void Render(DrawingContext drawingContext)
    {
        // The transparent fill keeps the margin hit-testable on empty rows.
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));
        var textView = TextView;
        if (textView is not { VisualLinesValid: true })
        {
            return;
        }

        var paragraphStarts = OcrDocument.ParagraphStartLines;
        foreach (var visualLine in textView.VisualLines)
        {
            var lineNumber = visualLine.FirstDocumentLine.LineNumber;
            if (!paragraphStarts.Contains(lineNumber))
            {
                continue;
            }

            // A paragraph's number is how many paragraph starts come up to and including its line.
            var number = paragraphStarts.Count(start => start <= lineNumber);
            var text = CreateText(number.ToString(CultureInfo.CurrentCulture));
            var y = visualLine.VisualTop - textView.VerticalOffset;
            drawingContext.DrawText(text, new Point(Bounds.Width - text.Width - 3, y));
        }
    }

    private FormattedText CreateText(string text)
    {
        var family = ((AvaloniaObject?)TextView)?.GetValue(TextBlock.FontFamilyProperty) ?? FontFamily.Default;
        var size = ((AvaloniaObject?)TextView)?.GetValue(TextBlock.FontSizeProperty) ?? 12;
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(family), size, ParagraphBrush);
    }
}
