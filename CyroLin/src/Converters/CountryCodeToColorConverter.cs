/*
 * Turns a country code into a brush for a binding. Known codes get a fixed colour from a table
 * that ignores case. Other strings of two or more characters get a colour picked from a small
 * palette by hash. Anything else, including null or non-string input, gets one default brush.
 * Conversion back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace CyroLin.Converters
{
    public class CountryCodeToColorConverter : IValueConverter
    {
        /// <summary>
        /// Lookup ignores case, so "ru" and "RU" resolve to the same entry.
        /// </summary>
        private static readonly Dictionary<string, string> CountryColors = new(StringComparer.OrdinalIgnoreCase)
        {
            // Россия
            ["RU"] = "#FF1A6FD4",
            // США и др.
            ["US"] = "#FF3C4FA0", ["DE"] = "#FFDD2C00", ["FR"] = "#FF1565C0",
            ["GB"] = "#FFD32F2F", ["NL"] = "#FFFF6D00", ["JP"] = "#FFC62828",
            ["SG"] = "#FFAD1457", ["PL"] = "#FFE53935", ["AZ"] = "#FF00838F",
            ["TR"] = "#FFD32F2F", ["FI"] = "#FF0D47A1", ["SE"] = "#FF1565C0",
            ["CA"] = "#FFC62828", ["AU"] = "#FF1B5E20", ["KR"] = "#FF283593",
            ["IN"] = "#FFFF6F00", ["BR"] = "#FF2E7D32", ["IT"] = "#FF2E7D32",
            ["ES"] = "#FFEF6C00", ["CH"] = "#FFD32F2F", ["AT"] = "#FFD32F2F",
            ["CZ"] = "#FF1565C0", ["RO"] = "#FF1565C0", ["UA"] = "#FF1565C0",
            ["HK"] = "#FFC62828", ["TW"] = "#FF1A237E", ["IE"] = "#FF2E7D32",
            ["NO"] = "#FFD32F2F", ["DK"] = "#FFC62828", ["KZ"] = "#FF00838F",
            ["LV"] = "#FF9E3039",
        };

        /// <summary>
        /// Eight entries, and the hash modulo eight picks one: a hash of 10 gives index 2.
        /// </summary>
        private static readonly string[] FallbackPalette =
        {
            "#FF5C6BC0", "#FF26A69A", "#FFEF5350",
            "#FF7E57C2", "#FF66BB6A", "#FFFF7043",
            "#FF42A5F5", "#FFAB47BC",
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-string value becomes an empty string. That string misses the table and
            // fails the length check, so it falls through to the default brush.
            string code = value as string ?? string.Empty;

            if (CountryColors.TryGetValue(code, out string hex))
                return SolidColorBrush.Parse(hex);

            if (code.Length >= 2)
            {
                // String hash codes are randomized per process in .NET, so the fallback colour for
                // a code can change between runs. The hash is taken as unsigned, so every value,
                // int.MinValue included, gives an index.
                int index = (int)((uint)code.GetHashCode() % (uint)FallbackPalette.Length);
                return SolidColorBrush.Parse(FallbackPalette[index]);
            }

            // This default is the same colour as the first palette entry.
            return SolidColorBrush.Parse("#FF5C6BC0");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
