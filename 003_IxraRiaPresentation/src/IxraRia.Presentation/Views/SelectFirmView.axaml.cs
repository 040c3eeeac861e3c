/*
 * Avalonia user control that builds its visual tree from its paired XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxraRia.Presentation.Views;

public partial class SelectFirmView : UserControl
{
    public SelectFirmView()
    {
        this.InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
