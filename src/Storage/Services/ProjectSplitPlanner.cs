/*
 * Plans a project split. It builds numbered sub-project names and divides an ordered list either
 * into near-equal lanes or into fixed-size chunks, keeping item order.
 */
namespace Peltebex.ProofMate.Storage.Services;

/// <summary>按 项目名-001 / 项目名-002 ... 编号。</summary>
public static class ProjectSplitPlanner
{
    /// <summary>
    /// The index is zero-based and padded to three digits: index 0 of Book gives Book-001, and
    /// index 11 gives Book-012.
    /// </summary>
    public static string GetLaneName(string projectName, int laneIndex) =>
        $"{projectName}-{(laneIndex + 1):D3}";

    /// <summary>平均分配，尾部多余页均匀补到前几个 lane。</summary>
    public static IReadOnlyList<IReadOnlyList<T>> SplitByLaneCount<T>(IReadOnlyList<T> items, int laneCount)
    {
        if (laneCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(laneCount), "子项目个数至少为 1。");
        }

        if (items.Count == 0)
        {
            // With no items, every requested lane is still returned, each one empty.
            return Enumerable.Range(0, laneCount).Select(_ => (IReadOnlyList<T>)Array.Empty<T>()).ToList();
        }

        var lanes = new List<List<T>>(laneCount);
        for (var i = 0; i < laneCount; i++)
        {
            lanes.Add(new List<T>());
        }

        var offset = 0;
        for (var lane = 0; lane < laneCount; lane++)
        {
            // The first lanes take one extra item each for the remainder: 10 items over 3 lanes
            // gives 4, 3, 3. With 2 items over 3 lanes, the last lane stays empty.
            var capacity = items.Count / laneCount + (lane < items.Count % laneCount ? 1 : 0);
            for (var j = 0; j < capacity && offset < items.Count; j++)
            {
                lanes[lane].Add(items[offset++]);
            }
        }

        return lanes;
    }

    /// <summary>每N页一个子项目，最后一个lane可以少于N页</summary>
    public static IReadOnlyList<IReadOnlyList<T>> SplitByPagesPerLane<T>(IReadOnlyList<T> items, int pagesPerLane)
    {
        if (pagesPerLane < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(pagesPerLane), "子项目页数至少为 1。");
        }

        if (items.Count == 0)
        {
            // Unlike the lane-count split, an empty input gives no groups at all.
            return Array.Empty<IReadOnlyList<T>>();
        }

        var groups = new List<IReadOnlyList<T>>();
        // 10 items at 4 per lane give groups of 4, 4 and 2.
        for (var offset = 0; offset < items.Count; offset += pagesPerLane)
        {
            groups.Add(items.Skip(offset).Take(pagesPerLane).ToList());
        }

        return groups;
    }
}
