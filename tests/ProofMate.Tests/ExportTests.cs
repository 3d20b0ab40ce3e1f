using Peltebex.ProofMate.Features.Export;
using Peltebex.ProofMate.Models;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public class ExportTests
{
    private static OcrDocument Page(params (string Text, bool Paragraph)[] lines)
    {
        var document = new OcrDocument();
        foreach (var (text, paragraph) in lines)
            document.Words.Add(new OcrWord { Words = text, IsParagraphStart = paragraph });
        return document;
    }

    [Fact]
    public void PageText_FollowsTheLineBreakSetting_AndAnEmptyFirstLineKeepsItsBreak()
    {
        var page = Page(("", true), ("a", false), ("b", true));

        Assert.Equal("\na\nb", ExportTextFormatter.Format(page, new AppConfig()));
        Assert.Equal("ab", ExportTextFormatter.Format(page, new AppConfig { RemoveAllLineBreaks = true }));
        Assert.Equal("a\nb", ExportTextFormatter.Format(page, new AppConfig { RemoveLineBreaksButKeepParagraphs = true }));

        // Word: one paragraph per line
        var paragraphs = new List<string>();
        ExportTextFormatter.AppendWordContent(paragraphs, Page(("x", true), ("y", false)), new AppConfig(), (body, line) => body.Add(line));
        Assert.Equal(["x", "y"], paragraphs);
    }
}
