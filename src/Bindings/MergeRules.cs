namespace Bindings;

/// <summary>
/// Eligibility rules for merge operations.
/// </summary>
internal static class MergeRules
{
    /// <summary>
    /// Determines whether a run is eligible.
    /// </summary>
    /// <param name="isLocationSensitiveEnabled">Whether location-sensitive placement is enabled.</param>
    /// <param name="contiguousBlockCount">Number of contiguous blocks.</param>
    /// <returns>True only when location-sensitive mode is on and there are multiple blocks.</returns>
    public static bool IsRunEligible(bool isLocationSensitiveEnabled, int contiguousBlockCount) =>
        isLocationSensitiveEnabled && contiguousBlockCount > 1;

    /// <summary>
    /// Determines whether a run is eligible for merging.
    /// </summary>
    /// <param name="isLocationSensitiveEnabled">Whether location-sensitive placement is enabled.</param>
    /// <param name="contiguousBlockCount">Number of contiguous blocks.</param>
    /// <returns>True only when location-sensitive mode is on and there are multiple blocks.</returns>
    public static bool IsRunEligibleForMerge(bool isLocationSensitiveEnabled, int contiguousBlockCount) =>
        isLocationSensitiveEnabled && contiguousBlockCount > 1;
}
