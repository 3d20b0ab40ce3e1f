/*
 * Left editor margin that draws each visible line's own line number, coloured by that line's entry
 * in OcrDocument.LocationLines. Green means normal, orange edited, blue manual, and any other
 * status is drawn red. Lines without an entry are skipped. The width comes from the digit count of
 * the word total, with a minimum of two digits.
 */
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
public sealed class LocationMargin : OcrDocumentMargin
{
    private static readonly IBrush NormalBrush = new SolidColorBrush(Color.FromRgb(46, 160, 67));
    private static readonly IBrush EditBrush = new SolidColorBrush(Color.FromRgb(230, 140, 0));
    private static readonly IBrush MissBrush = new SolidColorBrush(Color.FromRgb(220, 50, 47));
    private static readonly IBrush ManualBrush = new SolidColorBrush(Color.FromRgb(0, 120, 215));

    protected override Size MeasureOverride(Size availableSize)
    {
        // With 150 words the count has 3 digits, so the width is that of "999" as CreateText
        // renders it, plus 8; fewer than 10 words still reserve two digits.
        var digits = Math.Max(2, OcrDocument.Words.Count.ToString(CultureInfo.CurrentCulture).Length);
        return new Size(CreateText(new string('9', digits), Brushes.Black, 0.8).Width + 8, 0);
    }

    protected override void RenderLines(DrawingContext drawingContext, AvaloniaEdit.Rendering.TextView textView)
    {
        var locations = OcrDocument.LocationLines;
        foreach (var visualLine in textView.VisualLines)
        {
            var lineNumber = visualLine.FirstDocumentLine.LineNumber;
            // Lines with no word behind them (beyond the word list) get no index.
            if (!locations.TryGetValue(lineNumber, out var status))
            {
                continue;
            }

            var text = CreateText(lineNumber.ToString(CultureInfo.CurrentCulture), GetStatusBrush(status), 0.8);
            // Subtracting the scroll offset turns the line's document position into a position in
            // the visible view.
            var y = visualLine.VisualTop - textView.VerticalOffset;
            // The number is drawn 4 units from the left edge.
            drawingContext.DrawText(text, new Point(4, y));
        }
    }

    /// <summary>
    /// Any status other than Normal, Edit or Manual falls through to red.
    /// </summary>
    private static IBrush GetStatusBrush(LocationStatusEnum status) => status switch
    {
        LocationStatusEnum.Normal => NormalBrush,
        LocationStatusEnum.Edit => EditBrush,
        LocationStatusEnum.Manual => ManualBrush,
        _ => MissBrush,
    };

}
