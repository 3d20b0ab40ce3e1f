/*
 * Given an OcrWord and a bool bound in that order, a true bool returns AdjustedTopOver2 and a
 * false bool returns AdjustedTopOver. Values of other types give 0.0.
 */
using Avalonia.Data.Converters;
using Peltebex.ProofMate.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Peltebex.ProofMate.Converter
{
    /// <summary>
    /// 当文字框超界时，按框类型设置坐标
    /// </summary>
    public class AdjustedTopOverMultiConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values[0] is OcrWord ocrWord &&
                values[1] is bool isRotated)
            {
                return isRotated ? ocrWord.AdjustedTopOver2 : ocrWord.AdjustedTopOver;
            }
            return 0.0;
        }
    }
}
