/*
 * Maps a BackgroundTaskStatus to an English label for display, and the conversion is one-way.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Converter;

/// <summary>
/// 任务状态文本转换器
/// </summary>
public class TaskStatusConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value counts as Pending. A value of an unrelated type, such as a string, makes
        // the cast throw InvalidCastException instead of reaching the fallback.
        var status = (BackgroundTaskStatus?)value ?? BackgroundTaskStatus.Pending;
        // Undefined enum values reach the discard arm and show "Unknown".
        return status switch
        {
            BackgroundTaskStatus.Cancelled => "Cancelled",
            BackgroundTaskStatus.Paused => "Paused",
            BackgroundTaskStatus.Running => "Running",
            BackgroundTaskStatus.Pending => "Pending",
            BackgroundTaskStatus.Completed => "Completed",
            BackgroundTaskStatus.Failed => "Failed",
            _ => "Unknown"
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
