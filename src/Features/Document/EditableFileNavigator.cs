/*
 * Finds the nearest editable file before or after a position in a list, optionally wrapping around
 * the ends; FindNextEditableIndex is the non-wrapping shortcut taking a boolean direction.
 */
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Features.Document;

/// <summary>在文件列表中查找相邻的可编辑（未锁定）文件。</summary>
public static class EditableFileNavigator
{
    /// <summary>forward 为 true 时向后找，否则向前找；不回绕。</summary>
    public static int? FindNextEditableIndex(IReadOnlyList<FileDataInfo> files, int currentIndex, bool forward)
    {
        return FindAdjacentEditableIndex(files, currentIndex, forward ? 1 : -1, wrapAround: false);
    }

    /// <summary>direction 为 +1 向后、-1 向前；不回绕时越过列表两端即返回 null。</summary>
    public static int? FindAdjacentEditableIndex(IReadOnlyList<FileDataInfo> files, int currentIndex, int direction, bool wrapAround)
    {
        // Any positive direction acts as +1 and any negative one as -1; zero, or an empty list,
        // returns null.
        var step = Math.Sign(direction);
        if (step == 0 || files.Count == 0)
            return null;

        // At most Count - 1 neighbours are tried, so the current index is never returned, even
        // when wrapping.
        for (var offset = 1; offset < files.Count; offset++)
        {
            var index = currentIndex + step * offset;
            if (wrapAround)
                index = ((index % files.Count) + files.Count) % files.Count;
            else if (index < 0 || index >= files.Count)
                return null;

            if (files[index].IsEditable)
                return index;
        }

        return null;
    }
}
