/*
 * Avalonia user control typed to StartUpViewModel whose content comes entirely from its XAML
 * markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using IxraRia.Presentation.ViewModels;

namespace IxraRia.Presentation.Views;

public partial class StartUpView : ReactiveUserControl<StartUpViewModel>
{
    public StartUpView()
    {
        // Builds the control tree before any code touches named child controls.
        InitializeComponent();
    }

    /// <summary>
    /// Fills this instance from its associated XAML markup.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
