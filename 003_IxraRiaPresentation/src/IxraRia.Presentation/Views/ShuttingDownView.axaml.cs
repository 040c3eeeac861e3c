/*
 * Avalonia user control whose constructor only loads its XAML markup.
 */
using Avalonia.Controls;

namespace IxraRia.Presentation.Views;

public partial class ShuttingDownView : UserControl
{
    public ShuttingDownView()
    {
        // Without this call, the control would show none of its XAML content.
        this.InitializeComponent();
    }
}
