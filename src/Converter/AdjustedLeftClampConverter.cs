/*
 * Binding converter that turns an OcrWord into the left coordinate of a box placed beside it. It
 * starts from the word's AdjustedLeft and, when a box width and an image are also bound, clamps
 * the value so the box stays within the image's width.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Peltebex.ProofMate.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Peltebex.ProofMate.Converter
{
    /// <summary>
    /// 按左侧坐标计算并对超界添加框进行修正
    /// </summary>
    public class AdjustedLeftClampConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type? targetType, object? parameter, CultureInfo? culture)
        {
            if (values.Count < 1 || values[0] is not OcrWord ocrBox)
                return 0.0;

            double left = ocrBox.AdjustedLeft;

            double addBoxWidth = 0.0;
            if (values.Count > 1 && values[1] is double lw)
                addBoxWidth = lw;

            // 自动左移
            if (values.Count > 2 &&
                values[2] is Avalonia.Media.IImage image &&
                addBoxWidth > 0)
            {
                var imageWidth = image.Size.Width;

                // Flooring at 0 keeps Math.Clamp from getting a max below its min when the box is
                // wider than the image. For example, left 950, box width 120 and image width 1000
                // give maxLeft 880, so left becomes 880.
                var maxLeft = Math.Max(0, imageWidth - addBoxWidth);
                left = Math.Clamp(left, 0, maxLeft);
            }

            return left;
        }
    }
}
