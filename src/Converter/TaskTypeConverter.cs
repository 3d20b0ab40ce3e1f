/*
 * Converts between BackgroundTaskType and its display label, "PDF" or "Image", in both directions.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Converter;

/// <summary>
/// 任务类型转换器
/// </summary>
public class TaskTypeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value is treated as ImageOcr, so it shows "Image".
        var type = (BackgroundTaskType?)value ?? BackgroundTaskType.ImageOcr;
        return type switch
        {
            BackgroundTaskType.PdfOcr => "PDF",
            BackgroundTaskType.ImageOcr => "Image",
            _ => "Unknown"
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The cast throws for values that are not strings. Null, and any string other than "PDF",
        // including "pdf", converts back to ImageOcr.
        var str = (string?)value ?? "Image";
        return str switch
        {
            "PDF" => BackgroundTaskType.PdfOcr,
            "Image" => BackgroundTaskType.ImageOcr,
            _ => BackgroundTaskType.ImageOcr
        };
    }
}
