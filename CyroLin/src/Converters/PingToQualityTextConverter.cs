using System;
using System.Globalization;
using Avalonia.Data.Converters;
using CyroLin.Services;

namespace CyroLin.Converters
{
    public class PingToQualityTextConverter : IValueConverter
    {
        // Localizations are resolved lazily from the service container on each
        // call so the text follows the active language without rebuild.
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Without a registered localization service the raw key is returned as the label.
            var loc = App.Services.GetService(typeof(ILocalizationService)) as ILocalizationService;
            string dci(string k) => loc?[k] ?? k;

            // Non-int values, zero and negative pings are all treated as unknown.
            if (value is int ping && ping > 0)
            {
                // Thresholds are inclusive: 100 ms is good, 101 to 220 ms medium, 221 ms and above
                // bad.
                if (ping <= 100) return dci("Servers_Quality_Good");
                if (ping <= 220) return dci("Servers_Quality_Medium");
                return dci("Servers_Quality_Bad");
            }
            return dci("Servers_Quality_Unknown");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
