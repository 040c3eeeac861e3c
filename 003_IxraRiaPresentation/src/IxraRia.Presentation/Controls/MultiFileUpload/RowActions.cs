/*
 * Declares an attached double, RevealOpacity, on any Control, with static accessors; nothing here
 * reads it, and unset controls report the default 0.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;

namespace IxraRia.Presentation.Controls.MultiFileUpload;

public sealed class RowActions
{
    public static readonly AttachedProperty<double> RevealOpacityProperty =
        AvaloniaProperty.RegisterAttached<RowActions, Control, double>("RevealOpacity");

    public static double GetRevealOpacity(Control control) => control.GetValue(RevealOpacityProperty);

    public static void SetRevealOpacity(Control control, double value) => control.SetValue(RevealOpacityProperty, value);
}
