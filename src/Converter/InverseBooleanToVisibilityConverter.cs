/*
 * Inverts a bool for binding. Convert gives false only for true, and gives true for false, null or
 * any non-bool. ConvertBack gives true only for false.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace Peltebex.ProofMate.Converter
{
    /// <summary>
    /// 反向布尔值转可见性转换器，将 true 转换为 false，将 false 转换为 true。
    /// </summary>
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is bool b && !b;
        }
    }
}
