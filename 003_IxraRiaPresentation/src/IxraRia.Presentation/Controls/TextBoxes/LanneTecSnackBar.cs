using Avalonia;
using Avalonia.Controls.Primitives;

namespace IxraRia.Presentation.Controls.TextBoxes;

/// <summary>
/// An inline message bar above a form (e.g. the sign-in error): an alert icon and its <see cref="Text"/>.
/// </summary>
public class LanneTecSnackBar : TemplatedControl
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<LanneTecSnackBar, string?>(nameof(Text));

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
