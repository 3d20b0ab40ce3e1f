/*
 * Turns a bound double into a ScaleTransform with the same factor on both axes, using 1.0 for any
 * other input. ConvertBack returns only ScaleX, or 1.0 when the value is not a ScaleTransform.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace Peltebex.ProofMate.Converter
{
    public class ScaleTransformConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is double scale)
            {
                return new ScaleTransform(scale,scale);
            }
            return new ScaleTransform(1.0, 1.0);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is ScaleTransform transform)
            {
                return transform.ScaleX;
            }
            return 1.0;
        }
    }
}
