using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Controls;

/// <summary>
/// 编辑器左侧的定位边栏：在每行旁画出该行文字在识别结果中的序号，颜色表示它在图片上的定位状态。
/// </summary>
public sealed class LocationMargin : AbstractMargin
{
    private static readonly IBrush NormalBrush = new SolidColorBrush(Color.FromRgb(46, 160, 67));
    private static readonly IBrush EditBrush = new SolidColorBrush(Color.FromRgb(230, 140, 0));
    private static readonly IBrush MissBrush = new SolidColorBrush(Color.FromRgb(220, 50, 47));
    private static readonly IBrush ManualBrush = new SolidColorBrush(Color.FromRgb(0, 120, 215));

    public OcrDocument OcrDocument
    {
        get;
        set
        {
            field = value;
            InvalidateVisual();
        }
    } = new();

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
        var digits = Math.Max(2, OcrDocument.Words.Count.ToString(CultureInfo.CurrentCulture).Length);
        return new Size(CreateText(new string('9', digits), Brushes.Black).Width + 8, 0);
    }

    public override void Render(DrawingContext drawingContext)
    {
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));
        var textView = TextView;
        if (textView is not { VisualLinesValid: true })
        {
            return;
        }

        var locations = OcrDocument.LocationLines;
        foreach (var visualLine in textView.VisualLines)
        {
            var lineNumber = visualLine.FirstDocumentLine.LineNumber;
            // Lines with no word behind them (beyond the word list) get no index.
            if (!locations.TryGetValue(lineNumber, out var status))
            {
                continue;
            }

            var text = CreateText(lineNumber.ToString(CultureInfo.CurrentCulture), GetStatusBrush(status));
            var y = visualLine.VisualTop - textView.VerticalOffset;
            drawingContext.DrawText(text, new Point(4, y));
        }
    }

    private static IBrush GetStatusBrush(LocationStatusEnum status) => status switch
    {
        LocationStatusEnum.Normal => NormalBrush,
        LocationStatusEnum.Edit => EditBrush,
        LocationStatusEnum.Manual => ManualBrush,
        _ => MissBrush,
    };

    private FormattedText CreateText(string text, IBrush brush)
    {
        var family = ((AvaloniaObject?)TextView)?.GetValue(TextBlock.FontFamilyProperty) ?? FontFamily.Default;
        var size = ((AvaloniaObject?)TextView)?.GetValue(TextBlock.FontSizeProperty) ?? 12;
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(family), size * 0.8, brush);
    }
}
