/*
 * Per-image workflow state keyed by ImageBizId: OCR, processing and review flags, nullable text
 * timestamps, and accumulated elapsed times for the processing and review passes.
 */
namespace Peltebex.ProofMate.Storage.Models;

public sealed class ImageWorkflowRecord
{
    public long ImageBizId { get; set; }
    public bool IsOcr { get; set; }
    public bool IsProcessDone { get; set; }
    public bool IsReviewDone { get; set; }
    public bool HasUnsavedEdits { get; set; }
    public string? LastEditTime { get; set; }
    public string? LastReviewTime { get; set; }
    public string? LastViewTime { get; set; }
    public string? LastReviewViewTime { get; set; }
    public long ElapsedProcessTime { get; set; }
    public long ElapsedReviewProcessTime { get; set; }
    public bool IsDeleted { get; set; }
}
