using System;
using System.IO;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 文件夹路径的规范化与比较
/// </summary>
public static class PathExtensions
{
    /// <summary>
    /// 转为完整路径并去掉末尾的分隔符（根目录除外）
    /// </summary>
    public static string NormalizeFolderPath(string folderPath)
    {
        var fullPath = Path.GetFullPath(folderPath);
        var root = Path.GetPathRoot(fullPath);
        return fullPath.Length > (root?.Length ?? 0)
            ? fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : fullPath;
    }

    /// <summary>
    /// 规范化后比较两个文件夹路径；Windows 与 macOS 不区分大小写。空路径只与空路径相等。
    /// </summary>
    public static bool FolderPathsEqual(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(right);

        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(NormalizeFolderPath(left), NormalizeFolderPath(right), comparison);
    }
}
