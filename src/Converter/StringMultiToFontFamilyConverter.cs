/*
 * Turns a font-family path and an index from a multi-binding into a FontFamily, or the default
 * family when the path is "normal".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Peltebex.ProofMate.Converter;

public class StringMultiToFontFamilyConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or non-string first value is treated the same as "normal".
        var fontFamilyPath = values[0] as string ?? "normal";
        if (fontFamilyPath == "normal")
            return FontFamily.Default;

        // The second binding value picks one family from the provider registered under the path.
        var index = System.Convert.ToInt32(values[1]);
        return UserDefineFontProvider.Instances[fontFamilyPath].FontFamilies[index];
    }
}
