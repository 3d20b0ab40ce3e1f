/*
 * Decides whether a project file can be treated as an image, and lists a folder's top-level
 * images. The listing skips names that start with a dot and sorts by file name, ignoring case.
 */
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Storage;

public static class ProjectImageHelper
{
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".jpg",
        ".jpeg",
        ".bmp",
        ".gif",
        ".tiff",
        ".webp",
    };

    public static bool IsProcessableImage(FileDataInfo file, bool isPrfProjectOpen)
    {
        // While a .prf project is open, a file with a positive image id counts as processable
        // whatever its extension. Otherwise the extension alone decides.
        if (file.ImageId > 0 && isPrfProjectOpen)
            return true;

        return IsImagePath(file.FilePath);
    }

    /// <summary>
    /// Only the last extension is checked, ignoring case. So "scan.PNG" passes and "scan.png.bak"
    /// does not.
    /// </summary>
    public static bool IsImagePath(string filePath)
        => SupportedImageExtensions.Contains(Path.GetExtension(filePath));

    public static bool IsSystemMetaDataFile(string filePath)
        => Path.GetFileName(filePath).StartsWith('.');

    public static IReadOnlyList<string> EnumerateTopLevelImageFiles(string folderPath)
    {
        return Directory.EnumerateFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly)
            .Where(file => !IsSystemMetaDataFile(file))
            .Where(IsImagePath)
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
