/*
 * Message box dialog whose constructor fills in the title and message; OK sets Result to true and
 * Cancel sets it to false, then both raise Close.
 */
using Avalonia.Interactivity;
using IxraRia.Presentation.Assets.Lang;

namespace IxraRia.Presentation.Views.Dialogs;

public partial class MessageBoxControl : DialogBase
{
    public MessageBoxControl()
    {
    }

    public MessageBoxControl(string title, string message, string? customOkText = null, bool showCancelButton = true)
    {
        InitializeComponent();

        MessageBoxHeaderTxt.Text = title;
        MessageBoxTxt.Text = message;

        // A null or empty customOkText keeps the OK button's existing text.
        if (!string.IsNullOrEmpty(customOkText))
        {
            OkButton.Text = customOkText;
        }

        // With Cancel hidden, OK is the only button that closes the dialog.
        CancelButton.IsVisible = showCancelButton;
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = true;
        InvokeClose();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = false;
        InvokeClose();
    }
}
