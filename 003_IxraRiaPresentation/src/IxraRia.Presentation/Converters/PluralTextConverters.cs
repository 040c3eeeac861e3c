/*
 * Binding converter that picks one of three format strings by count and fills the count into it.
 * The formats are styled properties set on the converter instance, and conversion works one way
 * only.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace IxraRia.Presentation.Converters;

/// <summary>
/// Converts a count to a display string chosen by number: "No items" / "1 item" / "2 items".
/// </summary>
internal sealed class CountToPluralTextConverter : AvaloniaObject, IValueConverter
{
    /// <summary>
    /// Styled properties on an AvaloniaObject let the three formats be set or bound in XAML where
    /// the converter is declared.
    /// </summary>
    public static readonly StyledProperty<string?> ZeroProperty =
        AvaloniaProperty.Register<CountToPluralTextConverter, string?>(nameof(Zero));

    public static readonly StyledProperty<string?> SingularProperty =
        AvaloniaProperty.Register<CountToPluralTextConverter, string?>(nameof(Singular));

    public static readonly StyledProperty<string?> PluralProperty =
        AvaloniaProperty.Register<CountToPluralTextConverter, string?>(nameof(Plural));

    public string? Zero { get => GetValue(ZeroProperty); set => SetValue(ZeroProperty, value); }
    public string? Singular { get => GetValue(SingularProperty); set => SetValue(SingularProperty, value); }
    public string? Plural { get => GetValue(PluralProperty); set => SetValue(PluralProperty, value); }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        // Null and anything not IConvertible yield UnsetValue, so the binding falls back instead
        // of the converter throwing.
        if (value is not IConvertible)
        {
            return AvaloniaProperty.UnsetValue;
        }

        // A double is rounded, so 2.6 gives 3; a string that is not a number, or a value past the
        // Int32 range, throws here.
        var count = System.Convert.ToInt32(value, culture);
        // Negative counts fall to Plural, and a count of 0 uses Plural when Zero is unset.
        var format = count switch
        {
            0 => Zero ?? Plural,
            1 => Singular,
            _ => Plural,
        };

        // The count is argument {0}, so with Plural "{0} items" a count of 3 gives "3 items"; a
        // null chosen format throws.
        return format is null
            ? throw new InvalidOperationException($"No format supplied for count {count}. Set the Zero/Singular/Plural properties.")
            : string.Format(culture, format, count);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        => throw new NotSupportedException();
}
