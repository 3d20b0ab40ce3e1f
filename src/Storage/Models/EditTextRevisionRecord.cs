/*
 * Snapshot of an image's edited text at one save. OcrEpoch starts at 1 like the column, and
 * SavedAt is taken as UTC round-trip text when the object is built.
 */
namespace Peltebex.ProofMate.Storage.Models;

public sealed class EditTextRevisionRecord
{
    public int Id { get; set; }
    public long ImageBizId { get; set; }
    public int OcrEpoch { get; set; } = 1;
    public int Seq { get; set; }
    public string SnapshotText { get; set; } = string.Empty;
    public string SnapshotLineIds { get; set; } = string.Empty;
    public string SavedAt { get; set; } = DateTime.UtcNow.ToString("O");
    public string? User { get; set; }
    public bool IsDeleted { get; set; }
}
