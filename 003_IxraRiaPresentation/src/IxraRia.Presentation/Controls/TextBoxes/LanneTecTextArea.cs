using Avalonia;
using Avalonia.Controls;

namespace IxraRia.Presentation.Controls.TextBoxes;

/// <summary>
/// The app's multi-line text box. <see cref="HasErrors"/> draws it in the error colour and <see cref="ErrorText"/>
/// is shown under it (as its data-validation error).
/// </summary>
public class LanneTecTextArea : TextBox
{
    public static readonly StyledProperty<bool> HasErrorsProperty =
        AvaloniaProperty.Register<LanneTecTextArea, bool>(nameof(HasErrors));

    public static readonly StyledProperty<string?> ErrorTextProperty =
        AvaloniaProperty.Register<LanneTecTextArea, string?>(nameof(ErrorText));

    public bool HasErrors
    {
        get => GetValue(HasErrorsProperty);
        set => SetValue(HasErrorsProperty, value);
    }

    public string? ErrorText
    {
        get => GetValue(ErrorTextProperty);
        set => SetValue(ErrorTextProperty, value);
    }

    // drawn as the theme's text box; HasErrors shows as its error state
    protected override Type StyleKeyOverride => typeof(TextBox);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == HasErrorsProperty)
        {
            PseudoClasses.Set(":error", change.GetNewValue<bool>());
        }
        else if (change.Property == ErrorTextProperty)
        {
            var errorText = change.GetNewValue<string?>();
            DataValidationErrors.SetErrors(this, string.IsNullOrEmpty(errorText) ? null : new object[] { errorText });
        }
    }
}
