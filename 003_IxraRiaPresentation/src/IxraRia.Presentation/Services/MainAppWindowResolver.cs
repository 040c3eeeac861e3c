using Avalonia.Controls;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Views;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Resolves the application's main window: the <see cref="ApplicationWindow"/> that was created last.
/// </summary>
public sealed class MainAppWindowResolver : IMainWindowResolver
{
    public Window? Resolve() => ApplicationWindow.MainAppWindow;
}
