/*
 * Multi-binding converter that chooses the top of a word's popup. With an OcrWord and a bool bound
 * in that order, true returns AdjustedTopPopR130 and false returns AdjustedTopPop130. Values of
 * other types give 0.0.
 */
using Avalonia.Data.Converters;
using Peltebex.ProofMate.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Peltebex.ProofMate.Converter
{
    /// <summary>
    /// 文字框位置 = ItemBorder_top ± 内部偏移
    /// </summary>
    public class AdjustedTopMultiConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values[0] is OcrWord ocrWord &&
                values[1] is bool isRotated)
            {
                return isRotated ? ocrWord.AdjustedTopPopR130 : ocrWord.AdjustedTopPop130;
            }
            return 0.0;
        }
    }
}
