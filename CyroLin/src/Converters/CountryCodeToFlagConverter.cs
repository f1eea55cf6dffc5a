/*
 * Loads a flag image for a country code from the app's embedded SVG assets. Each image is kept per
 * code in a static cache that all instances share. Input is trimmed and lower-cased to build the
 * asset name, and blank input is treated as "unknown". If the load fails, the "unknown" asset is
 * used instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Svg.Model;

namespace CyroLin.Converters
{
    /// <summary>
    /// Converts ISO-3166-1 alpha-2 country codes (e.g. "US", "RU") into
    /// Avalonia IImage using embedded SVG flags (Assets/Flags/*.svg).
    /// Returns an SVG image; falls back to a generic placeholder for unknown codes.
    /// </summary>
    public class CountryCodeToFlagConverter : IValueConverter
    {
        /// <summary>
        /// The key is the normalised code. A code that failed to load keeps its cached fallback
        /// image and is not loaded again.
        /// </summary>
        private static readonly Dictionary<string, IImage> Cache = new(StringComparer.OrdinalIgnoreCase);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string code = (value as string)?.Trim().ToLowerInvariant() ?? string.Empty;
            if (string.IsNullOrEmpty(code)) code = "unknown";

            if (Cache.TryGetValue(code, out var cached))
                return cached;

            // If both loads fail, null is stored and returned for this code.
            IImage image = TryLoadFlag(code) ?? TryLoadFlag("unknown");
            Cache[code] = image;
            return image;
        }

        private static IImage? TryLoadFlag(string code)
        {
            try
            {
                string uri = $"avares://CyroLin/Assets/Flags/{code}.svg";
                var source = SvgSource.Load(uri, null, default(SvgParameters?));
                return new SvgImage { Source = source };
            }
            catch
            {
                // Any load exception ends up here, so the caller can move on to the fallback.
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
