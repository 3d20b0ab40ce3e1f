/*
 * Bundles what the compare window needs: the conflict rows, the current project, and what is
 * needed to reopen the imported ZIP files. Every member must be set at creation.
 */
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Storage.Services;

namespace Peltebex.ProofMate.Features.Project.Merge;

/// <summary>打开对比窗口所需的数据：冲突列表、当前工程与重新打开导入 ZIP 的参数。</summary>
public sealed class ProjectMergeCompareLoadContext
{
    public required IReadOnlyList<ProjectMergeConflictRowViewModel> Conflicts { get; init; }
    public required ProjectStorageFacade ProjectStorage { get; init; }
    public required ProjectMergeService MergeService { get; init; }
    public required IReadOnlyList<string> ZipPaths { get; init; }
    public required string UserId { get; init; }
    public required AppConfig Config { get; init; }
}
