using Bindings;
using Peltebex.ProofMate.Features.EditHistory;
using Peltebex.ProofMate.Storage.Models;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public class EditHistoryTests
{
    private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid(), D = Guid.NewGuid();

    private static string Marks(EditHistoryLineInfo line) =>
        string.Concat(line.Segments.Where(s => s.Kind != EditHistoryDiffSegmentKind.Equal).Select(s => $"{s.Kind}:{s.Text};"));

    [Fact]
    public void ChangedWord_IsDeletedAndInsertedOnItsLine()
    {
        var result = EditHistoryDiffBuilder.BuildDiffResult("the cat sat\nsecond line", "the dog sat\nsecond line", [], EditHistoryCompareMode.OcrOriginal);

        Assert.Equal(EditHistoryChangeKind.Edit, result.Lines[0].LineKind);
        Assert.Equal("Delete:cat;Insert:dog;", Marks(result.Lines[0]));
        Assert.Equal(EditHistoryChangeKind.None, result.Lines[1].LineKind);
    }

    [Fact]
    public void AddedAndDeletedLines_AreMarkedWithTheirKind()
    {
        var result = EditHistoryDiffBuilder.BuildDiffResult("111\n222\n333", "111\n333\n444", [], EditHistoryCompareMode.OcrOriginal);

        Assert.Equal(
            [(EditHistoryChangeKind.None, "111"), (EditHistoryChangeKind.Delete, "222"), (EditHistoryChangeKind.None, "333"), (EditHistoryChangeKind.Insert, "444")],
            result.Lines.Select(l => (l.LineKind, l.Text)));
    }

    [Fact]
    public void LineIdDiff_MarksEditedRemovedAndAddedRows()
    {
        // Line ids decide identity: A is edited, B removed, C kept, D added after the last save.
        var revision = new EditTextRevisionRecord { Seq = 1, SnapshotText = "the cat sat\nold row\nkept", SnapshotLineIds = $"[\"{A}\",\"{B}\",\"{C}\"]", User = "u1" };

        var result = DiffBuilder.BuildDiffResult(
            "the cat sat\nold row\nkept", "the dog sat\nkept\nnew row", [A, B, C], [A, C, D],
            [revision], [[]], EditHistoryCompareMode.PreviousSave);

        Assert.Equal(
            ["Delete:cat;Insert:dog;", "Delete:old row;", "", "Insert:new row;"],
            result.Lines.Select(Marks));
        Assert.Equal(
            [EditHistoryChangeKind.Edit, EditHistoryChangeKind.Delete, EditHistoryChangeKind.None, EditHistoryChangeKind.Insert],
            result.Lines.Select(l => l.LineKind));
    }
}
