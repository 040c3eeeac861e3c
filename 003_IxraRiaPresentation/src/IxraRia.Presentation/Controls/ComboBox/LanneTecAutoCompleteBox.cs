/*
 * An AutoCompleteBox whose template must supply a clear button, a drop-down button and a
 * LanneTecTextBox under fixed part names. When the template is applied, the control looks these
 * parts up and wires the two buttons' Click handlers. Clear empties Text. The drop-down button
 * clears the text selection and opens the list only when it is closed. HasErrors and ErrorText are
 * stored for styles to read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Styling;
using IxraRia.Presentation.Controls.Buttons;
using IxraRia.Presentation.Controls.TextBoxes;
using IxraRia.Presentation.Utils;

namespace IxraRia.Presentation.Controls.ComboBox;

[TemplatePart("PART_TextBox", typeof(LanneTecTextBox))]
public class LanneTecAutoCompleteBox : AutoCompleteBox
{
    /// <summary>
    /// These names must match the names in the control template, because NameScope.Get throws when
    /// a part is missing.
    /// </summary>
    private const string ElementTextBox = "PART_TextBox";
    private const string ElementClearButton = "PART_ClearButton";
    private const string ElementOpenCloseDropDownButton = "PART_OpenCloseDropDownButton";

    /// <summary>
    /// Defines the <see cref="HasErrors"/> property.
    /// </summary>
    public static readonly StyledProperty<bool> HasErrorsProperty =
        AvaloniaProperty.Register<LanneTecAutoCompleteBox, bool>(nameof(HasErrors));

    /// <summary>
    /// Defines the <see cref="ErrorText"/> property.
    /// </summary>
    public static readonly StyledProperty<string?> ErrorTextProperty =
        AvaloniaProperty.Register<LanneTecAutoCompleteBox, string?>(nameof(ErrorText));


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
    
    private LanneTecIconButton? ClearButton { get; set; }

    private LanneTecIconButton? OpenCloseDropDownButton { get; set; }

    private LanneTecTextBox? TextBox { get; set; }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // The base runs first so its own template parts are set up before these lookups.
        base.OnApplyTemplate(e);

        ClearButton = e.NameScope.Get<LanneTecIconButton>(ElementClearButton);
        ClearButton.Click += ClearButtonOnClick;
        OpenCloseDropDownButton = e.NameScope.Get<LanneTecIconButton>(ElementOpenCloseDropDownButton);
        OpenCloseDropDownButton.Click += OpenCloseDropDownButtonOnClick;
        TextBox = e.NameScope.Get<LanneTecTextBox>(ElementTextBox);
    }

    private void ClearButtonOnClick(object? sender, RoutedEventArgs e)
    {
        // Focus comes first so the box keeps keyboard focus after the button takes the click.
        Focus();
        Text = string.Empty;
        // Marking the event handled stops the Click from bubbling further.
        e.Handled = true;
    }

    private void OpenCloseDropDownButtonOnClick(object? sender, RoutedEventArgs e)
    {
        Focus();
        // A click while the list is already open changes nothing in this handler.
        if (!IsDropDownOpen)
        {
            TextBox?.ClearSelection();
            IsDropDownOpen = true;
        }
    }
}
