/*
 * Avalonia user control whose constructor builds the child controls declared in its paired XAML
 * markup.
 */
using Avalonia.Controls;

namespace IxraRia.Presentation.Views;

public partial class HomePageView : UserControl
{
    public HomePageView()
    {
        InitializeComponent();
    }
    
}
