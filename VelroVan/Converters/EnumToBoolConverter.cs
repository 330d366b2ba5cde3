using System.Globalization;
using Avalonia.Data.Converters;

namespace VelroVan.Converters;

/// <summary>
/// True when the bound enum value's name equals the converter parameter.
/// </summary>
public class EnumToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value != null && value.ToString() == parameter?.ToString();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
