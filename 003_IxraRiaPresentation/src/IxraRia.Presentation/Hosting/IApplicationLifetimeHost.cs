/*
 * Disposable host contract: Start takes the application view model and main window, Shutdown stops
 * the host, and the events report exit and shutdown requests.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using IxraRia.Presentation.ViewModels;

namespace IxraRia.Presentation.Hosting;

public interface IApplicationLifetimeHost : IDisposable
{
    event EventHandler? Exited;
    event EventHandler<ShutdownRequestedEventArgs>? ShutdownRequested;

    void Start(ApplicationViewModel viewModel, Window mainWindow);
    void Shutdown();
}
