/*
 * Holds per-machine settings with defaults: window size and position, theme, list limits,
 * update-check state and service addresses.
 */
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Models;

public sealed class MachineConfig
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// A new instance starts at 0, not CurrentVersion, because nothing here assigns it.
    /// </summary>
    public int ConfigVersion { get; set; }
    public string? LastLoggedInUserId { get; set; }
    public double WindowWidth { get; set; } = 1042;
    public double WindowHeight { get; set; } = 600;
    public double WindowPositionX { get; set; } = 100;
    public double WindowPositionY { get; set; } = 100;
    public ThemeModeEnum ThemeMode { get; set; }
    public int MaxRecentFolders { get; set; } = 200;
    public int MaxClipboardItems { get; set; } = 5000;
    public bool AutoCheckUpdate { get; set; } = true;
    public string? SkippedVersion { get; set; }
    /// <summary>
    /// Null means no update-check time has been recorded.
    /// </summary>
    public DateTime? LastUpdateCheckUtc { get; set; }
    public string? UpdateSource { get; set; }
    public string? ServerUrl { get; set; }
    public string? CustomerServiceUrl { get; set; }
}
