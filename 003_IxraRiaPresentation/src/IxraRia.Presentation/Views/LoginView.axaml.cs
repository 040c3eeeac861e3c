/*
 * Avalonia user control typed to LoginViewModel through ReactiveUI; its constructor only loads its
 * markup.
 */
using Avalonia.ReactiveUI;
using IxraRia.Presentation.ViewModels;

namespace IxraRia.Presentation.Views;

public partial class LoginView : ReactiveUserControl<LoginViewModel>
{
    public LoginView()
    {
        InitializeComponent();
    }
}
