using System.Globalization;
using Avalonia.Data.Converters;

namespace IxraRia.Presentation.Converters;

/// <summary>
/// The automation id of a folder's client-access icon, named by the access (e.g. "folderAccessReadWrite").
/// </summary>
public class FolderAccessAutomationIdConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is Enum access ? $"folderAccess{access}" : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
