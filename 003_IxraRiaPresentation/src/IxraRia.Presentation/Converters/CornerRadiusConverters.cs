using Avalonia;
using Avalonia.Data.Converters;

namespace IxraRia.Presentation.Converters;

/// <summary>
/// Accepts a CornerRadius, int or double, and any other input, including null, yields null rather
/// than zero. BottomOnly with 8 gives (0, 0, 8, 8).
/// </summary>
public static class CornerRadiusConverters
{
    /// <summary>
    /// Masks only the bottom of an element: keeps its bottom corners, zeroes its top corners.
    /// </summary>
    public static FuncValueConverter<object?, CornerRadius?> BottomOnly { get; }
        = new(obj => obj is CornerRadius cr ? new CornerRadius(0, 0, cr.BottomRight, cr.BottomLeft)
                   : obj is int i ? new CornerRadius(0, 0, i, i)
                   : obj is double d ? new CornerRadius(0, 0, d, d)
                   : null);

    /// <summary>
    /// Masks every corner to the bound radius.
    /// </summary>
    public static FuncValueConverter<object?, CornerRadius?> All { get; }
        = new(obj => obj is CornerRadius cr ? cr
                   : obj is int i ? new CornerRadius(i)
                   : obj is double d ? new CornerRadius(d)
                   : null);
}
