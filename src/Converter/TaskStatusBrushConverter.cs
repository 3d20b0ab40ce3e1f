/*
 * Maps a BackgroundTaskStatus to a colored brush for display, using black for null, non-status
 * values or unlisted statuses.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Converter;

/// <summary>
/// 任务状态颜色转换器
/// </summary>
public class TaskStatusBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any value that is not a BackgroundTaskStatus, including null, gets black instead of an
        // error.
        if (value is not BackgroundTaskStatus status) return Brushes.Black;

        // Each call parses a new brush from its hex string. Pending and Cancelled share the same
        // orange.
        return status switch
        {
            BackgroundTaskStatus.Pending => Brush.Parse("#FF9800"),
            BackgroundTaskStatus.Running => Brush.Parse("#2196F3"),
            BackgroundTaskStatus.Completed => Brush.Parse("#4CAF50"),
            BackgroundTaskStatus.Failed => Brush.Parse("#F44336"),
            BackgroundTaskStatus.Cancelled => Brush.Parse("#FF9800"),
            BackgroundTaskStatus.Paused => Brush.Parse("#9C27B0"),
            _ => Brushes.Black
        };
    }

    /// <summary>
    /// The conversion is one-way, so two-way bindings cannot write a brush back into a status.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
