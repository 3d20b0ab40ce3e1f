namespace Peltebex.ProofMate.Storage.Services;

/// <summary>合并时需用户手动处理的冲突页及两侧的编辑信息。</summary>
public sealed class ProjectMergeConflictInfo
{
    /// <summary>
    /// Identifies the same page in both the target and the imported project.
    /// </summary>
    public long ImageBizId { get; init; }
    public string FileName { get; init; } = string.Empty;
    /// <summary>产生冲突的 ZIP 在所选列表中的序号。</summary>
    public int SourceZipIndex { get; init; }
    public string? TargetEditor { get; init; }
    public string? TargetEditTime { get; init; }
    public string? ImportEditor { get; init; }
    public string? ImportEditTime { get; init; }
}
