using Avalonia.Media;

namespace IxraRia.Presentation.Controls.TextBoxes;

/// <summary>
/// The app's multi-line text box: the <see cref="LanneTecTextBox"/> (its error state and error text) that takes
/// new lines and wraps.
/// </summary>
public class LanneTecTextArea : LanneTecTextBox
{
    public LanneTecTextArea()
    {
        AcceptsReturn = true;
        TextWrapping = TextWrapping.Wrap;
    }
}
