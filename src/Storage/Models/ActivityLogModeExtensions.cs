/*
 * Converts ActivityLogMode to and from the text stored in ActivityLog.LogMode. Only Review has its
 * own text; every other mode is written as "Proofreading", and null or unrecognized text reads
 * back as Proofreading.
 */
using System;

namespace Peltebex.ProofMate.Storage.Models;

public static class ActivityLogModeExtensions
{
    public static string ToStorageValue(this ActivityLogMode mode) => mode switch
    {
        ActivityLogMode.Review => "Review",
        _ => "Proofreading"
    };

    public static ActivityLogMode ParseLogMode(string? value)
    {
        // Besides "Review" in any letter case, the exact strings "1" and the one other literal
        // also map to Review.
        if (string.Equals(value, "Review", StringComparison.OrdinalIgnoreCase) ||
            value == "1" ||
            value == "审核")
        {
            return ActivityLogMode.Review;
        }

        return ActivityLogMode.Proofreading;
    }
}
