/*
 * Mutable progress snapshot for moving images from SourcePath to TargetPath. Status starts as
 * "Pending", and Percent is derived from the processed and total counts.
 */
namespace Peltebex.ProofMate.Storage.Models;

public sealed class MigrationProgress
{
    public string SourcePath { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public string CurrentFile { get; set; } = string.Empty;
    public string Status { get; set; } = "Pending";
    public int TotalImages { get; set; }
    public int ProcessedImages { get; set; }
    public int FailedImages { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Zero when TotalImages is 0 or negative. For example, 3 of 4 gives 75, and 5 of 4 gives 125,
    /// which is clamped to 100. FailedImages does not affect the value.
    /// </summary>
    public double Percent => TotalImages > 0
        ? Math.Clamp(ProcessedImages * 100.0 / TotalImages, 0, 100)
        : 0;
}
