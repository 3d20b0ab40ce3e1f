/*
 * Base for left-side editor margins that draw marks beside visible lines from an OcrDocument.
 * Assigning OcrDocument, or any VisualLinesChanged raised by the attached TextView, invalidates
 * the margin. Render then fills the whole margin and passes drawing to the subclass's RenderLines,
 * but only while the visual lines are valid. CreateText lets subclasses lay out text in the
 * TextView's own font family and size.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Controls;

/// <summary>
/// 按 OCR 文档在可见行旁画标记的左侧边栏：文档或可见行变化时重画。
/// </summary>
public abstract class OcrDocumentMargin : AbstractMargin
{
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
    /// Moves the VisualLinesChanged subscription from the old view to the new one, so a detached
    /// view stops triggering repaints of this margin.
    /// </summary>
    protected override void OnTextViewChanged(TextView oldTextView, TextView newTextView)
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

    public override void Render(DrawingContext drawingContext)
    {
        // The transparent fill keeps the margin hit-testable on empty rows.
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));
        // Visual lines can be invalid mid-layout; drawing is skipped then, and the
        // VisualLinesChanged handler requests another repaint once they are rebuilt.
        if (TextView is { VisualLinesValid: true } textView)
        {
            RenderLines(drawingContext, textView);
        }
    }

    protected abstract void RenderLines(DrawingContext drawingContext, TextView textView);

    /// <summary>按编辑器字体排出文字，scale 为相对编辑器字号的比例</summary>
    protected FormattedText CreateText(string text, IBrush brush, double scale = 1)
    {
        var family = ((AvaloniaObject?)TextView)?.GetValue(TextBlock.FontFamilyProperty) ?? FontFamily.Default;
        // Falls back to size 12 and the default family when no TextView is attached; a scale of
        // 0.8 on a 15-point editor gives 12-point text.
        var size = ((AvaloniaObject?)TextView)?.GetValue(TextBlock.FontSizeProperty) ?? 12;
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(family), size * scale, brush);
    }
}
