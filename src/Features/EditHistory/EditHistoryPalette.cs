/*
 * Holds two fixed brush sets, one tuned for dark themes and one for light themes, and hands out
 * the matching set through ForTheme. Both sets are static instances created once, so every caller
 * asking for the same theme receives the same palette object and the same brush objects. Because
 * all twelve brush properties are required and init-only, each palette must set every brush when
 * built and cannot change them afterward.
 */
namespace Peltebex.ProofMate.Features.EditHistory;

using Avalonia.Media;
using Avalonia.Styling;

/// <summary>
/// Theme-aware color palette for edit history visualization.
/// Provides distinct visual treatment for dark and light themes.
/// </summary>
public sealed class EditHistoryPalette
{
    // Light theme tuned colors: same hues with adjusted alpha for white backgrounds
    private static readonly EditHistoryPalette lightPalette = new()
    {
        InsertBrush = new SolidColorBrush(Color.FromArgb(200, 129, 199, 132)), // Green-300 equivalent
        DeleteBrush = new SolidColorBrush(Color.FromArgb(210, 239, 154, 154)), // Red-200 equivalent
        BlankInsertDotBrush = new SolidColorBrush(Color.FromArgb(200, 102, 187, 106)), // Green-400 equivalent
        BlankDeleteDotBrush = new SolidColorBrush(Color.FromArgb(210, 229, 115, 115)), // Red-300 equivalent
        ActiveLineHighlightBrush = new SolidColorBrush(Color.FromArgb(22, 20, 220, 224)), // Cyan tint
        ActiveTextBrush = new SolidColorBrush(Color.FromRgb(0, 120, 130)), // Dark teal
        MetaBrush = new SolidColorBrush(Color.FromRgb(97, 97, 97)), // Gray-700
        BadgeBrush = new SolidColorBrush(Color.FromRgb(120, 120, 120)),
        SeparatorBrush = new SolidColorBrush(Color.FromRgb(210, 210, 210)),
        TooltipBackgroundBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
        TooltipBorderBrush = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
        TooltipTextBrush = new SolidColorBrush(Color.FromRgb(50, 50, 50)),
    };

    // Dark theme tuned colors: softer backgrounds with muted hue tints
    private static readonly EditHistoryPalette darkPalette = new()
    {
        InsertBrush = new SolidColorBrush(
            Color.FromArgb(170, 56, 142, 60)), // Green-700 tinted
        DeleteBrush = new SolidColorBrush(
            Color.FromArgb(180, 198, 40, 40)), // Red-800 tinted
        BlankInsertDotBrush = new SolidColorBrush(Color.FromArgb(190, 76, 175, 80)), // Green-500
        BlankDeleteDotBrush = new SolidColorBrush(Color.FromArgb(200, 211, 47, 47)), // Red-700
        ActiveLineHighlightBrush = new SolidColorBrush(Color.FromArgb(38, 64, 224, 208)), // Cyan tint
        ActiveTextBrush = new SolidColorBrush(Color.FromRgb(128, 222, 234)), // Cyan-200
        MetaBrush = new SolidColorBrush(Color.FromRgb(158, 158, 158)), // Gray-500
        BadgeBrush = new SolidColorBrush(Color.FromRgb(130, 130, 130)),
        SeparatorBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)), // Dark separator
        TooltipBackgroundBrush = new SolidColorBrush(Color.FromRgb(48, 48, 48)),
        TooltipBorderBrush = new SolidColorBrush(Color.FromRgb(96, 96, 96)),
        TooltipTextBrush = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
    };

    /// <summary>
    /// Returns one of the two shared static palettes rather than building a new one, so callers get
    /// the same instance on every call for a given theme.
    /// </summary>
    public static EditHistoryPalette ForTheme(ThemeVariant theme)
    {
        // Only a theme equal to ThemeVariant.Dark selects the dark set; any other variant, such as
        // Light or Default, falls through to the light set.
        return theme == ThemeVariant.Dark ? darkPalette : lightPalette;
    }

    /// <summary>
    /// Being required and init-only, this and every other brush must be supplied in the object
    /// initializers above, and the compiler rejects an initializer that omits one.
    /// </summary>
    public required IBrush InsertBrush { get; init; }
    public required IBrush DeleteBrush { get; init; }
    public required IBrush BlankInsertDotBrush { get; init; }
    public required IBrush BlankDeleteDotBrush { get; init; }
    /// <summary>
    /// Alpha is kept low here (22 of 255 in the light set, 38 in the dark) so the color only tints
    /// whatever lies beneath, unlike the insert and delete brushes at 170 to 210.
    /// </summary>
    public required IBrush ActiveLineHighlightBrush { get; init; }
    public required IBrush ActiveTextBrush { get; init; }
    public required IBrush MetaBrush { get; init; }
    public required IBrush BadgeBrush { get; init; }
    public required IBrush SeparatorBrush { get; init; }
    public required IBrush TooltipBackgroundBrush { get; init; }
    public required IBrush TooltipBorderBrush { get; init; }
    public required IBrush TooltipTextBrush { get; init; }
}
