/*
 * Turns one page's recognized lines into export text using the line-break settings. The plain-text
 * and Word paths both build on the same formatted string.
 */
using System.Text;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Features.Export;

/// <summary>
/// 按设置把一页 OCR 文档排成导出文本：保留换行、去掉全部换行，或只在段落开头换行
/// </summary>
public static class ExportTextFormatter
{
    /// <summary>
    /// For lines "A", "B" (paragraph start) and "C": default gives "A\nB\nC", keep-paragraphs gives
    /// "A\nBC", and remove-all gives "ABC". Remove-all wins over keep-paragraphs.
    /// </summary>
    public static string Format(OcrDocument document, AppConfig config)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < document.Words.Count; i++)
        {
            var word = document.Words[i];
            // 首行前不换行；按行号判断，首行为空时后面的行仍换行
            if (i > 0 && !config.RemoveAllLineBreaks
                && (!config.RemoveLineBreaksButKeepParagraphs || word.IsParagraphStart))
                sb.Append('\n');
            sb.Append(word.Words);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Each page ends with a line terminator, so pages appended in turn stay separate.
    /// </summary>
    public static void Append(StringBuilder sb, OcrDocument document, AppConfig config)
        => sb.AppendLine(Format(document, config));

    /// <summary>
    /// 每行（或每段）作为 Word 文档的一个段落
    /// </summary>
    public static void AppendWordContent<TBody>(TBody body, OcrDocument document, AppConfig config, Action<TBody, string> append)
    {
        // Any '\n' in the formatted text starts a new paragraph, including one inside a line's own
        // text.
        foreach (var line in Format(document, config).Split('\n'))
            append(body, line);
    }
}
