using Avalonia.Data.Converters;

namespace IxraRia.Presentation.Converters;

/// <summary>
/// Non-string values are skipped, so a bound number never wins the fallback.
/// </summary>
public static class AppStringConverters
{
    /// <summary>
    /// Returns the first non-null string among the bound values.
    /// </summary>
    public static FuncMultiValueConverter<object?, string?> MultiFallback { get; } =
        new(list => list.OfType<string>().FirstOrDefault());
}
