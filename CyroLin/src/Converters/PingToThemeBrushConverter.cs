/*
 * Maps a ping to a brush resource in the running application, so the colour follows the theme. The
 * single-value path resolves against the app's current variant. The multi-binding path takes the
 * ping from the first value and an optional theme variant from the second. The bands match the
 * quality text converter: up to 100, up to 220, and above.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;

namespace CyroLin.Converters
{
    /// <summary>
    /// Maps ping (ms) to a theme brush key: good → ok, mid → warn, bad → error.
    /// Accepts (ping) for single-value or (ping, themeVariant) for multi-binding.
    /// </summary>
    public class PingToThemeBrushConverter : IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => Resolve(value, null);

        /// <summary>
        /// If the second value is missing or is not a ThemeVariant, the variant is null and the
        /// app's actual variant is used.
        /// </summary>
        public object Convert(IList<object?> values, Type targetType, object parameter, CultureInfo culture)
            => Resolve(values.Count > 0 ? values[0] : null, values.Count > 1 ? values[1] as ThemeVariant : null);

        private static IBrush Resolve(object? value, ThemeVariant? variant)
        {
            string key;
            if (value is int ping && ping > 0)
            {
                // For example, 150 fails the first check and passes the second, so it gets the
                // warning key.
                key = ping <= 100 ? "VnOkBrush"
                    : ping <= 220 ? "VnWarnBrush"
                    : "VnErrorBrush";
            }
            else
            {
                key = "VnTextMutedBrush";
            }

            if (Application.Current is { } app &&
                app.TryGetResource(key, variant ?? app.ActualThemeVariant, out var res) &&
                res is IBrush brush)
            {
                return brush;
            }

            // This is reached when there is no application, the key is absent, or the resource is
            // not a brush.
            return Brushes.Gray;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
