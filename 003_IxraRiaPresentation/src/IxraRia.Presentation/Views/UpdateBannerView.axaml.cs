/*
 * Avalonia user control whose layout comes from its paired markup file.
 */
using Avalonia.Controls;

namespace IxraRia.Presentation.Views;

public partial class UpdateBannerView : UserControl
{
    public UpdateBannerView()
    {
        // Named child controls don't exist until this call runs.
        InitializeComponent();
    }
}
