using System.Globalization;
using Avalonia.Data.Converters;

namespace IxraRia.Presentation.Converters;

/// <summary>
/// True when the bound enum value equals the converter parameter: an enum member, or the member's name as text.
/// </summary>
public class EnumEqualsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null || parameter is null)
        {
            return false;
        }

        return parameter is string name
            ? string.Equals(value.ToString(), name, StringComparison.Ordinal)
            : value.Equals(parameter);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
