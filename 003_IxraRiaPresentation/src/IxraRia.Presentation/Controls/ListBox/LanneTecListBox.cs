namespace IxraRia.Presentation.Controls.ListBox;

/// <summary>
/// The app's list box (the firm list): cards instead of plain rows.
/// </summary>
public class LanneTecListBox : Avalonia.Controls.ListBox
{
}
