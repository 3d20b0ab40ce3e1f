/*
 * Names one split sub-project and lists the ImageBizIds it receives.
 */
namespace Peltebex.ProofMate.Storage.Services;

public sealed class ProjectSplitLane
{
    public required string Name { get; init; }

    public required IReadOnlyList<long> ImageBizIds { get; init; }
}
