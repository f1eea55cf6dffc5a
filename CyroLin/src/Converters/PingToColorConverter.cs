/*
 * Picks one of five brushes for a ping in milliseconds by checking bands in ascending order: up to
 * 50, 100, 200 and 350, then above. For example, 120 fails the first two checks and lands in the
 * third band. Zero, negative or non-int values get a separate translucent brush.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace CyroLin.Converters
{
    public class PingToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int ping && ping > 0)
            {
                if (ping <= 50)  return SolidColorBrush.Parse("#FF00E676");
                if (ping <= 100) return SolidColorBrush.Parse("#FF66BB6A");
                if (ping <= 200) return SolidColorBrush.Parse("#FFFFEB3B");
                if (ping <= 350) return SolidColorBrush.Parse("#FFFFB74D");
                return SolidColorBrush.Parse("#FFFF5252");
            }
            return SolidColorBrush.Parse("#66FFFFFF");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
