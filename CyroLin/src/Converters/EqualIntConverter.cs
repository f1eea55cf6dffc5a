using System.Globalization;
using Avalonia.Data.Converters;

namespace CyroLin.Converters;

/// <summary>True when the int value equals the integer written as the converter parameter.</summary>
public class EqualIntConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int v && int.TryParse(parameter?.ToString(), out var p) && v == p;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
