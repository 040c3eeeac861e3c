/*
 * Multi-value binding converter that returns false as soon as any bound value is true, and true
 * otherwise, so an empty list gives true.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace IxraRia.Presentation.Converters;

public class AllFalseConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        foreach (var value in values)
        {
            if (value is bool boolValue && boolValue)
            {
                return false;
            }

            // A string counts when bool.TryParse reads it as true, ignoring case; nulls and other
            // types are skipped.
            if (value is string stringValue && bool.TryParse(stringValue, out var parsed) && parsed)
            {
                return false;
            }
        }

        return true;
    }
}
