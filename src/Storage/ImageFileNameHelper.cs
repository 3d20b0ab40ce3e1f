/*
 * Reduces file names to a case-insensitive storage key with no directory or extension, and builds
 * one-based, zero-padded page names.
 */
namespace Peltebex.ProofMate.Storage;

public static class ImageFileNameHelper
{
    public static string NormalizeForStorage(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return string.Empty;

        return Path.GetFileNameWithoutExtension(Path.GetFileName(fileName));
    }

    public static bool Equals(string? left, string? right)
    {
        return string.Equals(
            NormalizeForStorage(left ?? string.Empty),
            NormalizeForStorage(right ?? string.Empty),
            StringComparison.OrdinalIgnoreCase);
    }

    public static string GetPageFileName(int pageIndex)
    {
        // Page index 0 gives "page_0001". Index 12345 gives "page_12346", because D4 pads short
        // numbers but never truncates long ones.
        return $"page_{pageIndex + 1:D4}";
    }
}
