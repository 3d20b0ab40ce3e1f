/*
 * One conflict row in the merge list, copied from the conflict info at construction. It keeps the
 * user's choice only in memory and raises change notices for the dependent display properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Peltebex.ProofMate.Storage.Services;

namespace Peltebex.ProofMate.Features.Project.Merge;

/// <summary>
/// 合并冲突列表中的一行。用户的选择只记在 PendingResolution 上，确认时才写入工程。
/// </summary>
public sealed class ProjectMergeConflictRowViewModel(ProjectMergeConflictInfo info) : ObservableObject
{
    /// <summary>
    /// Null means unresolved. Only the two set/clear methods change it.
    /// </summary>
    private MergeConflictResolution? _pendingResolution;

    public long ImageBizId { get; } = info.ImageBizId;
    public string FileName { get; } = info.FileName;
    public int SourceZipIndex { get; } = info.SourceZipIndex;
    public string? TargetEditor { get; } = info.TargetEditor;
    public string? TargetEditTime { get; } = info.TargetEditTime;
    public string? ImportEditor { get; } = info.ImportEditor;
    public string? ImportEditTime { get; } = info.ImportEditTime;

    public MergeConflictResolution? PendingResolution => _pendingResolution;

    public bool IsResolved => _pendingResolution is not null;

    /// <summary>
    /// Any value other than the two choices, including null, shows as unresolved.
    /// </summary>
    public string ResolutionText => _pendingResolution switch
    {
        MergeConflictResolution.AdoptImport => "采用导入",
        MergeConflictResolution.KeepCurrent => "保留当前",
        _ => "未处理"
    };

    public void SetPendingResolution(MergeConflictResolution resolution) => SetResolution(resolution);

    public void ClearPendingResolution() => SetResolution(null);

    /// <summary>
    /// The three notices must be raised together, because IsResolved and ResolutionText derive from
    /// the same field.
    /// </summary>
    private void SetResolution(MergeConflictResolution? resolution)
    {
        _pendingResolution = resolution;
        OnPropertyChanged(nameof(PendingResolution));
        OnPropertyChanged(nameof(IsResolved));
        OnPropertyChanged(nameof(ResolutionText));
    }
}
