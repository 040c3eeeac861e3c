using System.Globalization;
using Avalonia.Data.Converters;
using IxraRia.Presentation.Utils;

namespace IxraRia.Presentation.Converters;

/// <summary>
/// The automation id of a file-type icon: its icon type's description (e.g. "svg_pdf").
/// </summary>
public class FileIconAutomationIdConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is Enum iconType ? iconType.GetDescription() ?? iconType.ToString() : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
