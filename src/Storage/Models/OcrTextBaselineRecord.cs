/*
 * OCR baseline text and line ids for one image. OcrEpoch defaults to 1, and CreatedAt is set to
 * the UTC round-trip time at construction.
 */
namespace Peltebex.ProofMate.Storage.Models;

public sealed class OcrTextBaselineRecord
{
    public long ImageBizId { get; set; }
    public string BaselineText { get; set; } = string.Empty;
    public string BaselineLineIds { get; set; } = string.Empty;
    public int OcrEpoch { get; set; } = 1;
    public string CreatedAt { get; set; } = DateTime.UtcNow.ToString("O");
    public bool IsDeleted { get; set; }
}
