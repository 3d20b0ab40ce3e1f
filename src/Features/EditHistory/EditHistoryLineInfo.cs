/*
 * One row of the edit-history view: its text, optional source and compare line numbers, change
 * kind, diff segments and attached edit entries, where IsChanged holds for any kind other than
 * None.
 */
namespace Peltebex.ProofMate.Features.EditHistory;

public sealed class EditHistoryLineInfo
{
    public int? SourceLineNumber { get; init; }

    public int? CompareNewLineNumber { get; init; }

    public Guid LineId { get; init; }

    public required string Text { get; init; }

    public EditHistoryChangeKind LineKind { get; init; }

    public IReadOnlyList<EditHistoryDiffSegment> Segments { get; init; } = [];

    public IReadOnlyList<EditHistoryChangeEntry> Edits { get; init; } = [];

    public bool IsChanged => LineKind != EditHistoryChangeKind.None;
}
