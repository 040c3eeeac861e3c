using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using IxraRia.Presentation.Hosting;

namespace IxraRia.Presentation;

/// <summary>
/// The Avalonia application: the theme, the app's styles and resources (App.axaml), and the composition the host hands in.
/// </summary>
public partial class App : Avalonia.Application
{
    private readonly AppComposition _composition;

    /// <summary>
    /// The design-time form (the previewer): no arguments, no platform configurations.
    /// </summary>
    public App()
        : this(AppComposition.Empty)
    {
    }

    public App(AppComposition composition)
    {
        _composition = composition;
    }

    /// <summary>
    /// The area of the main window that dialogs and notifications are laid over.
    /// </summary>
    public static Control? CurrentContentArea { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
