using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.Controls;

/// <summary>
/// 把编辑器里的一次改动同步到 OCR 文档：每个编辑器行对应 Words 中的一项。
/// </summary>
public static class OcrDocumentLineSync
{
    /// <summary>
    /// 在编辑器文档改动之后调用，accessor 读到的是改动后的文字。
    /// </summary>
    public static void ApplyChange(OcrDocument document, int offset, string insertedText, string removedText, IDocumentLineAccessor accessor)
    {
        var removedLines = removedText.Count(c => c == '\n');
        var insertedLines = insertedText.Count(c => c == '\n');
        var firstLine = accessor.GetLineNumberByOffset(offset);

        // An edit inside one line only changes that line's text; lines, ids and positions stay.
        if (removedLines == 0 && insertedLines == 0)
        {
            document.SyncLineText(firstLine - 1, accessor.GetLineText(firstLine));
            return;
        }

        var before = document.CaptureLineSnapshot();
        // The removed line breaks joined the first line with the removedLines lines after it; the
        // inserted ones split it again into insertedLines + 1 lines.
        if (removedLines > 0)
        {
            document.ApplyRowMerge(firstLine - 1, accessor.GetLineText(firstLine), removedLines);
        }
        else
        {
            document.SyncLineText(firstLine - 1, accessor.GetLineText(firstLine));
        }

        for (var i = 1; i <= insertedLines; i++)
        {
            document.InsertStructuralLine(accessor.GetLineText(firstLine + i), firstLine - 1 + i);
        }

        document.ApplyLocationStatusAfterStructure(before);
    }
}
