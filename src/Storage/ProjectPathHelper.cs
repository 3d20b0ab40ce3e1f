/*
 * Resolves a project folder from either a folder path or a project-file path, and derives two
 * project-file locations from it: inside the folder, and the older one beside the folder. When
 * only the sibling file exists, it is moved inside. The move relies on both location helpers going
 * through GetProjectFolder, so they agree on the same folder.
 */
using Peltebex.ProofMate.Storage.Infrastructure;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Storage;

public static class ProjectPathHelper
{
    public static string GetProjectFolder(string folderOrPrfPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderOrPrfPath);

        // A path ending in the project extension is treated as a file, and its directory is
        // returned. Anything else is taken as a folder and stripped of trailing separators, so
        // "Vol1\" becomes "Vol1".
        if (folderOrPrfPath.EndsWith(ProjectFileConstants.PrfExtension, StringComparison.OrdinalIgnoreCase))
            return Path.GetDirectoryName(folderOrPrfPath)
                ?? throw new ArgumentException("无法识别项目目录", nameof(folderOrPrfPath));

        return folderOrPrfPath.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// 新项目的默认归档位置：项目文件夹内部，文件名与文件夹同名。
    /// </summary>
    public static string GetDefaultPrfPath(string projectFolder)
    {
        var folder = GetProjectFolder(projectFolder);
        // Trailing separators were already trimmed, so GetFileName returns the folder's own name
        // rather than nothing.
        var dirName = Path.GetFileName(folder);
        return Path.Combine(folder, dirName + ProjectFileConstants.PrfExtension);
    }

    /// <summary>
    /// 旧版与项目文件夹同级的项目文件位置（历史兼容）。
    /// 与 <see cref="GetDefaultPrfPath"/> 的区别：后者在项目文件夹**内部**，
    /// 此处返回的是项目文件夹的**父级目录**下与文件夹同名 + 项目文件扩展名的路径。
    /// </summary>
    public static string GetLegacySiblingPrfPath(string projectFolder)
    {
        // Appending the extension to the trimmed folder path puts the file beside the folder. For
        // example, folder "Vol1" gives "Vol1" plus the extension, inside Vol1's parent directory.
        return GetProjectFolder(projectFolder) + ProjectFileConstants.PrfExtension;
    }

    public static bool IsPrfInsideProjectFolder(string projectFolder, string prfPath)
    {
        // Both sides go through GetFullPath so that relative and absolute spellings of the same
        // folder compare equal. The comparison ignores case on every platform.
        var projectRoot = Path.GetFullPath(GetProjectFolder(projectFolder));
        var prfFolder = Path.GetFullPath(Path.GetDirectoryName(prfPath) ?? string.Empty);
        return string.Equals(projectRoot, prfFolder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 若存在与项目文件夹**同级**（旧版布局）的项目文件且项目文件夹内尚无项目文件，
    /// 则把它平移到项目文件夹内部。该操作是无损的：保留所有 SQLite 归档数据，
    /// 只改变该文件在磁盘上的位置。
    /// </summary>
    public static void EnsureLegacySiblingMovedIntoFolder(string projectFolder)
    {
        var defaultPrfPath = GetDefaultPrfPath(projectFolder);

        // 文件夹内已有归档，无需处理
        if (File.Exists(defaultPrfPath))
            return;

        var legacyPrfPath = GetLegacySiblingPrfPath(projectFolder);
        if (!File.Exists(legacyPrfPath))
            return;

        // 只迁移真正的 SQLite 文件：不是 SQLite 文件时直接备份掉
        if (!SqliteProjectFileHelper.LooksLikeSqliteFile(legacyPrfPath))
        {
            SqliteProjectFileHelper.BackupInvalidFile(legacyPrfPath);
            return;
        }

        // Creates the project folder first, in case it is missing, so the move has a target
        // directory.
        Directory.CreateDirectory(GetProjectFolder(projectFolder));
        // WAL / SHM 等伴生文件随主文件一起移动，WAL 中尚未检查点的事务不会丢失
        SqliteProjectFileHelper.MoveAll(legacyPrfPath, defaultPrfPath);
    }
}
