/*
 * Picks an item's foreground brush by whether it is marked for adding. True selects the accent red
 * resource key, and anything else selects the neutral dark key. The key is looked up in the
 * application resources for the current theme variant. A fixed color is used only when the lookup
 * fails or does not yield a brush.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace Peltebex.ProofMate.Converter
{
    /// <summary>
    /// 根据是否准备添加至文档明细的状态，返回前景色。
    /// 准备添加(true) -> 红色；未添加(false) -> #1C1F23
    /// </summary>
    public class PendingDetailForegroundConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            bool isPrepared = value is bool b && b;

            // 优先读取主题资源，便于后续支持深色/浅色主题
            var key = isPrepared ? "App.Brush.AccentRed" : "App.Brush.NeutralDark";
            // Application.Current may be null, and comparing with true treats that case as a
            // failed lookup.
            if (Application.Current?.Resources.TryGetResource(key, Application.Current?.ActualThemeVariant, out var res) == true)
            {
                if (res is IBrush brush)
                    return brush;
            }

            // 兜底固定色
            if (!isPrepared)
                return new SolidColorBrush(Color.FromRgb(0x1C, 0x1F, 0x23));//1C1F23

            return new SolidColorBrush(Color.FromRgb(0xF5, 0x3F, 0x3F)); // Colors fallback: Red 500
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
