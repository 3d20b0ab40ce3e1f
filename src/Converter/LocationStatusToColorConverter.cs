/*
 * Maps a LocationStatusEnum to a display brush: Normal is green, Edit is orange and Miss is red.
 * Any other value, null or non-enum input gives gray. A new SolidColorBrush is created on each
 * call. The mapping is one-way, since ConvertBack throws NotSupportedException.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using Peltebex.ProofMate.Models;
using System;
using System.Globalization;

namespace Peltebex.ProofMate.Converter
{
    public class LocationStatusToColorConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is LocationStatusEnum status)
            {
                return status switch
                {
                    LocationStatusEnum.Normal => new SolidColorBrush(Colors.Green),
                    LocationStatusEnum.Edit => new SolidColorBrush(Colors.Orange),
                    LocationStatusEnum.Miss => new SolidColorBrush(Colors.Red),
                    _ => new SolidColorBrush(Colors.Gray)
                };
            }
            return new SolidColorBrush(Colors.Gray);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
