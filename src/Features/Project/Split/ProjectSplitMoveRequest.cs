/*
 * Carries the dragged files and the target lane from the drop handler to the move command.
 */
namespace Peltebex.ProofMate.Features.Project.Split;

/// <summary>拖拽时把若干文件移到目标子项目的请求。</summary>
public sealed class ProjectSplitMoveRequest
{
    public required IReadOnlyList<ProjectSplitFileItem> Files { get; init; }
    public required ProjectSplitLaneViewModel TargetLane { get; init; }
}
