/*
 * Converts a saved font setting into a comma-separated Avalonia font family fallback chain. The
 * chain starts with the normalized saved font, then adds the Tibetan-capable fonts for the current
 * platform, then two fixed fallbacks, and skips every name already present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Peltebex.ProofMate.Converter;

public class StringToFontFamilyConverter : IValueConverter
{
    private const string CustomFontFilePrefix = "fonts:my#";
    public const string DefaultFontName = "zangyutongv2";

    private const string CrossPlatformFallbackFont = "zangyutongv2";
    private const string ComplexTextFallbackFont = "Microsoft Himalaya";

    private static readonly string[] MacTibetanFonts =
    [
        "Kailasa_Tibetan_GUI",
        "Microsoft Himalaya",
        "Qomolangma-UCAI",
        "Noto Serif Tibetan"
    ];

    private static readonly string[] CrossPlatformTibetanFonts =
    [
        "Noto Serif Tibetan",
        "Qomolangma-UCAI",
        "Microsoft Himalaya",
        "Noto Serif Tibetan"
    ];

    /// <summary>
    /// Resolves a saved UI font setting to a Tibetan-capable Avalonia font family.
    /// </summary>
    [SuppressMessage(category: "TrimAnalysis", checkId: "IL2026")]
    [SuppressMessage(category: "TrimAnalysis", checkId: "IL3050")]
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var configuredFont = value as string;
        return Resolve(configuredFont);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var str = value as string;
        // Values that are not strings are turned into their ToString text, and null becomes an
        // empty string.
        if (value is not string) str = value?.ToString() ?? string.Empty;
        return str;
    }

    public static FontFamily Resolve(string? configuredFont)
    {
        // Avalonia reads the comma-separated names as an ordered fallback list.
        return new(BuildFallbackChain(configuredFont));
    }

    public static string BuildFallbackChain(string? configuredFont)
    {
        // The normalized setting always comes first, so a user's choice is tried before any
        // built-in font.
        var fonts = new List<string> { NormalizeSavedFont(configuredFont) };

        // Example on macOS with the saved font "Kailasa_Tibetan_GUI": the list becomes
        // Kailasa_Tibetan_GUI, Microsoft Himalaya, Qomolangma-UCAI, Noto Serif Tibetan. The first
        // name is skipped because it is already present, and zangyutongv2 is appended last.
        foreach (var font in OperatingSystem.IsMacOS() ? MacTibetanFonts : CrossPlatformTibetanFonts)
            AddFontOnce(fonts, font);

        AddFontOnce(fonts, ComplexTextFallbackFont);
        AddFontOnce(fonts, CrossPlatformFallbackFont);

        // Example with a null setting on other platforms: "zangyutongv2,Noto Serif
        // Tibetan,Qomolangma-UCAI,Microsoft Himalaya", because the duplicate entries are dropped.
        return string.Join(',', fonts);
    }

    private static void AddFontOnce(ICollection<string> fonts, string fontName)
    {
        // The duplicate check is ordinal and case-sensitive, unlike the case-insensitive
        // comparisons in NormalizeSavedFont.
        if (!fonts.Contains(fontName, StringComparer.Ordinal)) fonts.Add(fontName);
    }

    [SuppressMessage(category: "TrimAnalysis", checkId: "IL2026")]
    [SuppressMessage(category: "TrimAnalysis", checkId: "IL3050")]
    private static string NormalizeSavedFont(string? configuredFont)
    {
        // Null, empty or whitespace-only settings fall back to the cross-platform font.
        if (string.IsNullOrWhiteSpace(configuredFont)) return CrossPlatformFallbackFont;

        var savedFont = configuredFont.Trim();
        if (savedFont.Equals(DefaultFontName, StringComparison.OrdinalIgnoreCase)) return CrossPlatformFallbackFont;

        // Only exact, case-insensitive matches of these two names are replaced with the
        // complex-text fallback. Other names are returned trimmed but otherwise unchanged.
        if (savedFont.Equals("Noto Serif Tibetan", StringComparison.OrdinalIgnoreCase) ||
            savedFont.Equals(CustomFontFilePrefix, StringComparison.OrdinalIgnoreCase))
            return ComplexTextFallbackFont;

        return savedFont;
    }
}
