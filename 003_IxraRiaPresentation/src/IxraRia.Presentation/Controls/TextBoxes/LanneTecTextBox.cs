using Avalonia;
using Avalonia.Controls;

namespace IxraRia.Presentation.Controls.TextBoxes;

/// <summary>
/// The app's single-line text box. <see cref="HasErrors"/> draws it in the error colour and <see cref="ErrorText"/>
/// is shown under it (as its data-validation error); <see cref="IsPassword"/> masks what is typed.
/// </summary>
public class LanneTecTextBox : TextBox
{
    public static readonly StyledProperty<bool> HasErrorsProperty =
        AvaloniaProperty.Register<LanneTecTextBox, bool>(nameof(HasErrors));

    public static readonly StyledProperty<string?> ErrorTextProperty =
        AvaloniaProperty.Register<LanneTecTextBox, string?>(nameof(ErrorText));

    public static readonly StyledProperty<bool> IsPasswordProperty =
        AvaloniaProperty.Register<LanneTecTextBox, bool>(nameof(IsPassword));

    private const char PasswordMask = '•';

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

    public bool IsPassword
    {
        get => GetValue(IsPasswordProperty);
        set => SetValue(IsPasswordProperty, value);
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
        else if (change.Property == IsPasswordProperty)
        {
            PasswordChar = change.GetNewValue<bool>() ? PasswordMask : default;
        }
    }
}
