/*
 * Converts between a stored word location and an on-screen rectangle that is widened on every side
 * by GlobalConstants.BorderExpansion. FromAdjustedRect strips the border and clamps each size at
 * zero. ToAdjustedRect adds the border back and returns an empty Rect for a null or empty
 * location.
 */
using System;
using Avalonia;

namespace Peltebex.ProofMate.Models;

public static class WordLocationHelper
{
    /// <summary>
    /// IsValidAdjustedRect requires both width and height to reach this value.
    /// </summary>
    public const double MinAdjustedSize = 8.0;

    public static WordLocation FromAdjustedRect(double left, double top, double width, double height)
    {
        int border = GlobalConstants.BorderExpansion;

        // With a border of 2, the rectangle (0,0,10,3) becomes Left 2, Top 2, Width 6, Height 0.
        // The height is clamped at zero, so converting back gives a height of 4, not 3.
        return new WordLocation
        {
            Left = left + border,
            Top = top + border,
            Width = Math.Max(0, width - border * 2),
            Height = Math.Max(0, height - border * 2)
        };
    }

    public static WordLocation FromAdjustedRect(Rect rect)
    {
        return FromAdjustedRect(rect.X, rect.Y, rect.Width, rect.Height);
    }

    public static Rect ToAdjustedRect(WordLocation? location)
    {
        if (location == null || location.IsEmpty)
            return new Rect();

        int border = GlobalConstants.BorderExpansion;

        return new Rect(
            location.Left - border,
            location.Top - border,
            location.Width + border * 2,
            location.Height + border * 2
        );
    }

    public static bool IsValidAdjustedRect(Rect rect)
    {
        return rect.Width >= MinAdjustedSize && rect.Height >= MinAdjustedSize;
    }
}
