/*
 * A CheckBox that adds Title and Hint strings as styled properties, which templates can bind. The
 * class only stores them.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

namespace IxraRia.Presentation.Controls.CheckBox;

/// <summary>
/// Not backed by UnitTest as a XAML only control
/// </summary>
public class LanneTecCheckBoxCard : Avalonia.Controls.CheckBox
{
    /// <summary>
    /// Neither string has a default, so both are null until set.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<LanneTecCheckBoxCard, string>(nameof(Title));
    public static readonly StyledProperty<string> HintProperty = AvaloniaProperty.Register<LanneTecCheckBoxCard, string>(nameof(Hint));

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Hint
    {
        get => GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }
}
