/*
 * Computes the top of an extra box of a given height that is attached to an OcrWord. The box goes
 * below the word normally, or above it when the bound bool is true. If that side would cross the
 * image edges, it flips to the other side, then clamps into the image height when both the image
 * and the height are known. Missing optional values mean a height of 0 and an unbounded image.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Peltebex.ProofMate.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Peltebex.ProofMate.Converter
{
    public class AdjustedTopSmartMultiConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type? targetType, object? parameter, CultureInfo? culture)
        {
            if (values.Count < 2)
                return 0.0;

            if (values[0] is not OcrWord ocrBox ||
                values[1] is not bool isRotated)
                return 0.0;

            var extraHeight =
                values.Count > 2 && values[2] is double h
                ? h
                : 0.0;

            var imageHeight =
                values.Count > 3 &&
                values[3] is Avalonia.Media.IImage image
                ? image.Size.Height
                : double.PositiveInfinity;

            var t = ocrBox.AdjustedTop;
            var b = t + ocrBox.AdjustedHeight;

            // The gap is at least 2. For example, top 100, word height 20, box height 30 and gap 2
            // put the below slot at 122 and the above slot at 68.
            var offset = Math.Max(2, GlobalConstants.BorderExpansion);
            var belowTop = b + offset;
            var aboveTop = t - extraHeight - offset;

            var preferred = isRotated ? aboveTop : belowTop;

            // With an image 140 high, the below slot at 122 would end at 152, so the box flips to
            // 68. The flipped slot is not tested again; the clamp after this handles it.
            if (IsOutOfBounds(preferred, extraHeight, imageHeight))
                preferred = isRotated ? belowTop : aboveTop;

            // This clamp is skipped for an unknown image or a zero height. maxTop is floored at 0
            // so Math.Clamp never sees a max below its min.
            if (!double.IsInfinity(imageHeight) && extraHeight > 0)
            {
                var maxTop = Math.Max(0, imageHeight - extraHeight);
                preferred = Math.Clamp(preferred, 0, maxTop);
            }

            return preferred;
        }

        private static bool IsOutOfBounds(
            double top,
            double height,
            double imageHeight)
        {
            // Without an image height or a positive box height, only the top edge can be crossed.
            if (double.IsInfinity(imageHeight) || height <= 0)
                return top < 0;

            return top < 0 || top + height > imageHeight;
        }
    }
}
