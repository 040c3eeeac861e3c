/*
 * Code-behind whose constructor builds this control from its AXAML markup.
 */
using Avalonia.Controls;
using IxraRia.Presentation.Assets.Lang;

namespace IxraRia.Presentation.Views;

public partial class TwoFactorView : UserControl
{
    public TwoFactorView()
    {
        InitializeComponent();
    }

}
