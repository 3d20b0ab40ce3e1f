/*
 * Paints a translucent amber background behind each non-empty line whose number is in
 * OcrDocument.UnreadLines; empty lines are skipped because they have no text to colour.
 */
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Controls;

/// <summary>
/// 给还没看过的行铺上底色；光标到过的行（OcrDocument.MarkReadLine）重绘后不再着色。
/// </summary>
public sealed class UnreadLineBackgroundColorizer : DocumentColorizingTransformer
{
    private static readonly IBrush UnreadBrush = new SolidColorBrush(Color.FromArgb(60, 255, 193, 7));

    public OcrDocument OcrDocument { get; set; } = new();

    protected override void ColorizeLine(DocumentLine line)
    {
        // UnreadLines holds 1-based line numbers, like DocumentLine.LineNumber.
        if (line.Length == 0 || !OcrDocument.UnreadLines.Contains(line.LineNumber))
        {
            return;
        }

        // Spans the line's text from its start offset to its end offset, leaving the line break
        // uncoloured.
        ChangeLinePart(line.Offset, line.EndOffset, element => element.BackgroundBrush = UnreadBrush);
    }
}
