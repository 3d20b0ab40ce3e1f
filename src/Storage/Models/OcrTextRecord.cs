/*
 * At most one per image; RawText and EditedText may each be null, and UpdatedAt defaults to the
 * construction time.
 */
namespace Peltebex.ProofMate.Storage.Models;

public sealed class OcrTextRecord
{
    public long ImageBizId { get; set; }
    public string? RawText { get; set; }
    public string? EditedText { get; set; }
    public bool IsDeleted { get; set; }
    public string UpdatedAt { get; set; } = DateTime.UtcNow.ToString("O");
}
