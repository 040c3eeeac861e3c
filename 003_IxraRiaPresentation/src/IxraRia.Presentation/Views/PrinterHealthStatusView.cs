/*
 * Code-behind for a user control; its constructor builds the control's visual tree by loading the
 * XAML paired with this class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using IxraRia.Presentation.Controls.Buttons;

#pragma warning disable CA1416

namespace IxraRia.Presentation.Views;

public partial class PrinterHealthStatusView : UserControl
{
    public PrinterHealthStatusView()
    {
        // Without this call the control has no content.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
