/*
 * Margin that draws a paragraph number beside each visible line starting a paragraph, reading the
 * starts from the shared OcrDocument. LineMarker toggles a line through UpdateParagraph and
 * repaints.
 */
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
public sealed class ParagraphMargin : OcrDocumentMargin
{
    private static readonly IBrush ParagraphBrush = new SolidColorBrush(Color.FromRgb(0, 120, 215));

    /// <summary>
    /// 切换某行（从 1 开始）是否为段落首行
    /// </summary>
    public void LineMarker(int line)
    {
        // Editor lines are 1-based, while UpdateParagraph takes a 0-based index.
        OcrDocument.UpdateParagraph(line - 1);
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Room for a three-digit paragraph number.
        return new Size(CreateText("999", ParagraphBrush).Width + 6, 0);
    }

    protected override void RenderLines(DrawingContext drawingContext, AvaloniaEdit.Rendering.TextView textView)
    {
        var paragraphStarts = OcrDocument.ParagraphStartLines;
        foreach (var visualLine in textView.VisualLines)
        {
            var lineNumber = visualLine.FirstDocumentLine.LineNumber;
            // ParagraphStartLines is compared with 1-based LineNumber values, so it holds 1-based
            // lines.
            if (!paragraphStarts.Contains(lineNumber))
            {
                continue;
            }

            // A paragraph's number is how many paragraph starts come up to and including its line.
            var number = paragraphStarts.Count(start => start <= lineNumber);
            var text = CreateText(number.ToString(CultureInfo.CurrentCulture), ParagraphBrush);
            var y = visualLine.VisualTop - textView.VerticalOffset;
            // Right-aligned with a 3-pixel gap, inside the 6 extra pixels MeasureOverride reserves
            // beyond a three-digit width.
            drawingContext.DrawText(text, new Point(Bounds.Width - text.Width - 3, y));
        }
    }
}
