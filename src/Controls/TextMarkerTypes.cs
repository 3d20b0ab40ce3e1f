namespace Peltebex.ProofMate.Controls;

/// <summary>
/// Decoration styles a text marker can draw.
/// </summary>
public enum TextMarkerTypes
{
    /// <summary>
    /// no marker.
    /// </summary>
    None,

    /// <summary>
    /// squiggly underline.
    /// </summary>
    SquigglyUnderline,

    /// <summary>
    /// line underline.
    /// </summary>
    Underline,

    /// <summary>
    /// dotted underline.
    /// </summary>
    DottedUnderline,

    /// <summary>
    /// strikethrough marker.
    /// </summary>
    StrikeThrough
}
