namespace Bindings;

/// <summary>
/// Chooses the preferred foreshadow side based only on measured margin space.
/// </summary>
internal static class LayoutMath
{
    /// <summary>Vertical gap between visual bounds and foreshadow bounds.</summary>
    public const double DefaultPadding = 4d;

    /// <summary>
    /// Chooses the side where the foreshadow fits, preferring below;
    /// if neither fits, the side with more space wins.
    /// </summary>
    public static ConnectionState2 ClassifyPlacement(
        double visualTop,
        double visualBottom,
        double foreshadowHeight,
        double paragraphHeight,
        double gap = DefaultPadding)
    {
        // The gap counts once per side. With height 20 and gap 4, a side needs at least 24 units.
        double requiredSpace = foreshadowHeight + gap;
        double bottomSpace = paragraphHeight - visualBottom;
        double topSpace = visualTop;
        bool fitsBottom = bottomSpace >= requiredSpace;
        bool fitsTop = topSpace >= requiredSpace;

        if (fitsBottom && !fitsTop)
            return ConnectionState2.Below;

        if (fitsTop && !fitsBottom)
            return ConnectionState2.Above;

        // When both sides fit, below wins.
        if (fitsTop && fitsBottom)
            return ConnectionState2.Below;

        // Neither side fits; ties go below, and ComputeOffset later clamps the result into the
        // paragraph.
        if (bottomSpace >= topSpace)
            return ConnectionState2.Below;

        return ConnectionState2.Above;
    }

    /// <summary>
    /// Computes the final foreshadow top position inside the paragraph bounds.
    /// </summary>
    public static double ComputeOffset(
        ConnectionState2 side,
        double visualTop,
        double visualBottom,
        double foreshadowHeight,
        double paragraphHeight,
        double gap = DefaultPadding)
    {
        double topAnchoredY = (side == ConnectionState2.Above) ? visualTop - foreshadowHeight - gap : visualBottom + gap;
        // Max with zero keeps the clamp range valid when the foreshadow is taller than the
        // paragraph. Height 30 in a paragraph of 20 gives maxY 0, so it pins to the top.
        double maxY = Math.Max(0d, paragraphHeight - foreshadowHeight);
        return Math.Clamp(topAnchoredY, 0d, maxY);
    }
}
