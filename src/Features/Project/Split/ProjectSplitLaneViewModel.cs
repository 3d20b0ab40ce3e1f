/*
 * One lane with an index fixed at construction and an observable list of file entries; the toolkit
 * generates a LaneName property from the name field that raises change notifications when set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Peltebex.ProofMate.Features.Project.Split;

public partial class ProjectSplitLaneViewModel(int laneIndex, string laneName) : ObservableObject
{
    public int LaneIndex { get; } = laneIndex;
    public ObservableCollection<ProjectSplitFileItem> Files { get; } = [];

    [ObservableProperty]
    private string _laneName = laneName;
}
