/*
 * Opens or reveals files and folders in the platform's file manager by starting a shell process,
 * and finds windows through the Avalonia desktop lifetime. RevealLocalFileOrFallback and
 * RevealPathOrOpenDirectory choose between RevealInFileManager and OpenDirectory based on what
 * exists on disk. Both of those return without starting anything for a missing path or an
 * unsupported platform.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System.Diagnostics;
using System.IO;

namespace Peltebex.ProofMate;

public static class WindowHelper
{
    /// <summary>
    /// 跨平台地在系统文件管理器中定位文件（高亮显示该文件）。
    /// Windows: explorer /select,；macOS: open -R；Linux: xdg-open（打开文件所在目录）。
    /// </summary>
    public static void RevealInFileManager(string filePath)
    {
        // A missing file makes this call do nothing. Callers that want a fallback use
        // RevealLocalFileOrFallback.
        if (!File.Exists(filePath))
            return;

        string fileName, arguments;
        if (OperatingSystem.IsWindows())
        {
            fileName = "explorer.exe";
            // The path is wrapped in double quotes so spaces survive, and it follows "/select,"
            // directly with no space between.
            arguments = "/select,\"" + filePath + "\"";
        }
        else if (OperatingSystem.IsMacOS())
        {
            fileName = "open";
            arguments = "-R \"" + filePath + "\"";
        }
        else if (OperatingSystem.IsLinux())
        {
            // Linux 下无高亮选择标准，退化为打开父目录
            var dir = Path.GetDirectoryName(filePath) ?? "";
            fileName = "xdg-open";
            arguments = "\"" + dir + "\"";
        }
        else
        {
            return;
        }

        // UseShellExecute lets the system resolve the program by name. The process is started and
        // not waited on, and a failure to start throws to the caller.
        Process.Start(new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// 尝试定位文件（若存在）；文件不存在时回退到打开目标路径（文件夹或其父目录）。
    /// </summary>
    public static void RevealLocalFileOrFallback(string localFilePath, string fallbackPath)
    {
        // Either argument may be null or empty. An unusable local path falls through to the
        // fallback, and an empty fallback makes the whole call do nothing.
        if (!string.IsNullOrEmpty(localFilePath) && File.Exists(localFilePath))
        {
            RevealInFileManager(localFilePath);
            return;
        }

        if (!string.IsNullOrEmpty(fallbackPath))
            RevealPathOrOpenDirectory(fallbackPath);
    }

    /// <summary>
    /// 路径为文件时在文件管理器中定位该文件，为文件夹时打开该文件夹；
    /// 都不存在时打开其父目录（若存在）。
    /// </summary>
    public static void RevealPathOrOpenDirectory(string path)
    {
        if (File.Exists(path))
        {
            RevealInFileManager(path);
            return;
        }

        if (Directory.Exists(path))
        {
            OpenDirectory(path);
            return;
        }

        // 都不存在时，尝试打开其父目录
        var dir = Path.GetDirectoryName(path);
        // For example, a deleted file still opens its former folder if that folder exists. A bare
        // file name has no directory part, so nothing opens.
        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            OpenDirectory(dir);
    }

    /// <summary>
    /// 用系统文件管理器打开指定文件夹，不存在时不执行任何操作。
    /// Windows: explorer.exe，macOS: open，Linux: xdg-open。
    /// </summary>
    public static void OpenDirectory(string folderPath)
    {
        // Opening a folder passes just the quoted folder path as the only argument on every
        // supported platform.
        if (!Directory.Exists(folderPath))
            return;

        string fileName, arguments;
        if (OperatingSystem.IsWindows())
        {
            fileName = "explorer.exe";
            arguments = "\"" + folderPath + "\"";
        }
        else if (OperatingSystem.IsMacOS())
        {
            fileName = "open";
            arguments = "\"" + folderPath + "\"";
        }
        else if (OperatingSystem.IsLinux())
        {
            fileName = "xdg-open";
            arguments = "\"" + folderPath + "\"";
        }
        else
        {
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// 获取当前活跃的主窗口（ClassicDesktopStyleApplicationLifetime.MainWindow），
    /// MainWindow 为空时回退到当前激活的 Window。
    /// </summary>
    public static Window? GetActiveMainWindow()
    {
        // Returns null when the application is not running under a classic desktop lifetime.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime || lifetime == null)
            return null;
        // MainWindow wins even when another window is active. Only when MainWindow is null does
        // this fall back to the first active window, which may itself be null.
        return lifetime.MainWindow
            ?? lifetime.Windows.FirstOrDefault(a => a.IsActive);
    }

    /// <summary>
    /// 获取当前激活的窗口（带 IsActive 检查），无激活窗口时返回 null。
    /// </summary>
    public static Window? GetActiveWindow()
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault(a => a.IsActive);

    /// <summary>
    /// 获取最后打开的窗口，用于获取当前模态弹窗 owner。
    /// </summary>
    public static Window? GetLastWindow()
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.LastOrDefault();
}
