using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Metadata;

namespace IxraRia.Presentation.Converters;

/// <summary>
/// Converts a value to the <see cref="SwitchConverterCase.Value"/> of the first case whose selector matches it,
/// or to <see cref="Default"/> when none does.
/// </summary>
public class SwitchConverter : IValueConverter
{
    [Content]
    public List<SwitchConverterCase> Cases { get; } = [];

    public object? Default { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var match = Cases.FirstOrDefault(switchCase => switchCase.Matches(value));
        return match is null ? Default : match.Value;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// One case of a <see cref="SwitchConverter"/>: the value it gives when the bound value matches its selector.
/// </summary>
public class SwitchConverterCase
{
    /// <summary>
    /// The value to match: an object (e.g. an enum member) compared for equality, or text compared with the bound value's text.
    /// </summary>
    public object? Selector { get; set; }

    public object? Value { get; set; }

    internal bool Matches(object? value)
    {
        if (Equals(value, Selector))
        {
            return true;
        }

        return Selector is string text && value is not null
            && string.Equals(value.ToString(), text, StringComparison.OrdinalIgnoreCase);
    }
}
