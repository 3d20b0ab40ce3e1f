/*
 * Paints the background of edited column ranges on each rendered AvaloniaEdit line, looking up the
 * line's info in Lines by 1-based line number. A line with no edits that is not itself of Edit
 * kind is skipped. If ActiveEntry sits on the line, only its range is painted; otherwise every
 * Edit-kind entry on the line is painted. ApplyPalette replaces the light-theme default, and all
 * highlights use the palette's insert brush.
 */
using Avalonia.Media;
using Avalonia.Styling;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Peltebex.ProofMate.Features.EditHistory;

public sealed class EditHistoryLineColorizer : DocumentColorizingTransformer
{
    private EditHistoryPalette _palette = EditHistoryPalette.ForTheme(ThemeVariant.Light);

    private EditHistoryChangeEntry? _activeEntry;

    public IReadOnlyList<EditHistoryLineInfo> Lines { get; set; } = [];

    public EditHistoryChangeEntry? ActiveEntry
    {
        get => _activeEntry;
        set => _activeEntry = value;
    }

    public void ApplyPalette(EditHistoryPalette palette)
    {
        _palette = palette;
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        // Document lines with no matching entry in Lines are left uncoloured.
        if (line.LineNumber <= 0 || line.LineNumber > Lines.Count)
        {
            return;
        }

        var info = Lines[line.LineNumber - 1];
        if (info.Edits.Count == 0 && info.LineKind != EditHistoryChangeKind.Edit)
        {
            return;
        }

        var document = CurrentContext?.Document;
        if (document == null)
        {
            return;
        }

        var brush = _palette.InsertBrush;

        // The active entry replaces the line's own edits rather than adding to them.
        if (ActiveEntry is { } focused && focused.DisplayLineNumber == line.LineNumber)
        {
            ApplyEditHighlight(document, line, focused, brush);
            return;
        }

        foreach (var edit in info.Edits)
        {
            if (edit.ChangeKind != EditHistoryChangeKind.Edit)
            {
                continue;
            }

            ApplyEditHighlight(document, line, edit, brush);
        }
    }

    private void ApplyEditHighlight(
        TextDocument document,
        DocumentLine line,
        EditHistoryChangeEntry entry,
        IBrush brush)
    {
        // Both values must be present and positive; columns are 1-based, as GetOffset takes them.
        if (entry.HighlightColumnStart is not > 0
            || entry.HighlightLength is not > 0)
        {
            return;
        }

        var start = entry.HighlightColumnStart.Value;
        var end = start + entry.HighlightLength.Value;
        // On a 5-character line, start 4 and length 10 give end 14, which is clamped to 7, while
        // start stays 4.
        var lineLength = line.Length + 1;
        start = Math.Clamp(start, 1, lineLength);
        end = Math.Clamp(end, start + 1, lineLength + 1);
        if (end <= start)
        {
            return;
        }

        var startOffset = document.GetOffset(line.LineNumber, start);
        var endOffset = document.GetOffset(line.LineNumber, end);
        ChangeLinePart(
            startOffset,
            endOffset,
            element =>
            {
                element.TextRunProperties.SetBackgroundBrush(brush);
            });
    }
}
