/*
 * Reactive user control whose view model type is MainViewModel.
 */
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using ReactiveUI;
using System.Reactive.Disposables;
using IxraRia.Presentation.ViewModels;
using IxraRia.Presentation.ViewModels.MultiFileUpload;

namespace IxraRia.Presentation.Views;

public partial class MainView : ReactiveUserControl<MainViewModel>
{
    public MainView()
    {
        // Builds the control tree declared in the paired AXAML markup file.
        InitializeComponent();
    }
}
