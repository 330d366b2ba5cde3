using System.Globalization;
using Avalonia.Data.Converters;

namespace VelroVan.Converters;

/// <summary>
/// Takes the percentage given as the parameter of the bound width.
/// </summary>
public class PercentageWidthConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not double width || !double.TryParse(parameter?.ToString(), CultureInfo.InvariantCulture, out var percentage))
            return value;
        return width * percentage / 100;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
