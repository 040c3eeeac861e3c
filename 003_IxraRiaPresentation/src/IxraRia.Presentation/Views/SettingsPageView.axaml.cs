/*
 * Avalonia ReactiveUI control typed to SettingsViewModel; its constructor only loads the paired
 * markup.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.ReactiveUI;
using ReactiveUI;
using IxraRia.Presentation.ViewModels;

namespace IxraRia.Presentation.Views;

public partial class SettingsPageView : ReactiveUserControl<SettingsViewModel>
{
    public SettingsPageView()
    {
        // Builds the controls declared in the paired AXAML file.
        InitializeComponent();
    }
}
