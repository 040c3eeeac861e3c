/*
 * Swaps a TextBlock selection box item whose Text is null for null before the base ComboBox
 * handles the change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace IxraRia.Presentation.Controls.ComboBox;

public class LanneTecComboBox : Avalonia.Controls.ComboBox
{
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property == SelectionBoxItemProperty)
        {
            if (change.NewValue is TextBlock { Text: null })
            {
                // The re-entry this causes carries null, which fails the pattern, so it stops
                // there.
                SelectionBoxItem = null;
            }
        }

        base.OnPropertyChanged(change);
    }
}
