/*
 * One line-level change inside an edit revision, linked to it by RevisionId and ordered by
 * ChangeIndex. LineId and PrevLineId identify the line and its predecessor, and the text fields
 * start as empty strings to match the column defaults.
 */
namespace Peltebex.ProofMate.Storage.Models;

public sealed class EditTextLineChangeRecord
{
    public int Id { get; set; }
    public int RevisionId { get; set; }
    public int ChangeIndex { get; set; }
    public Guid LineId { get; set; }
    public Guid? PrevLineId { get; set; }
    public RowChangeOperationKind OperationKind { get; set; }
    public string PreviousText { get; set; } = string.Empty;
    public string CurrentText { get; set; } = string.Empty;
    public string InsertedText { get; set; } = string.Empty;
    public string DeletedText { get; set; } = string.Empty;
    public string SegmentsJson { get; set; } = string.Empty;
    public bool IsDeleted { get; set; }
}
