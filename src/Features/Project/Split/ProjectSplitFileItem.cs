/*
 * Immutable entry for one file; every property is required and init-only, so all three values must
 * be set when the object is created and cannot change afterwards.
 */
namespace Peltebex.ProofMate.Features.Project.Split;

public sealed class ProjectSplitFileItem
{
    public required long ImageBizId { get; init; }
    public required string FileName { get; init; }
    public required int PageIndex { get; init; }
}
