/*
 * Logical AND over a multi-binding: the result is true only when the list is non-empty and every
 * value is the bool true.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Peltebex.ProofMate.Converter
{
    /// <summary>
    /// 多值与转换器 - 当所有绑定值都为 true 时返回 true
    /// </summary>
    public class BooleanAndMultiConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values == null || values.Count == 0)
                return false;

            // Stops at the first false. Any non-bool value, null included, counts as false, so an
            // unset binding value keeps the result false.
            foreach (var value in values)
            {
                if (value is bool boolValue)
                {
                    if (!boolValue)
                        return false;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }
    }
}
