using System.Globalization;
using Avalonia.Data.Converters;

namespace IxraRia.Presentation.Converters;

/// <summary>
/// Formats a <see cref="TimeSpan"/> with <see cref="StringFormat"/> (the span is its argument {0});
/// gives <see cref="FallbackValue"/> when there is no span.
/// </summary>
public class TimeSpanToFormattedStringConverter : IValueConverter
{
    public string? StringFormat { get; set; }

    public string? FallbackValue { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not TimeSpan timeSpan)
        {
            return FallbackValue;
        }

        return StringFormat is null
            ? timeSpan.ToString()
            : string.Format(culture, StringFormat, timeSpan);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
