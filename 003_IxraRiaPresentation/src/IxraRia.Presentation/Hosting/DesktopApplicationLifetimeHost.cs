/*
 * Wraps Avalonia's classic desktop lifetime. Start looks the lifetime up from the running
 * application, hands it to the platform shell, installs the main window and relays its Exit and
 * ShutdownRequested events as this host's own. Start must run once Avalonia has created that
 * lifetime. Shutdown before Start does nothing, and Dispose unhooks the relays.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.ViewModels;

namespace IxraRia.Presentation.Hosting;

/// <summary>
/// Desktop implementation of the app's lifetime seam. Owns the hand-off to Avalonia's classic desktop lifetime;
/// every Avalonia application-lifetime type stays in this project.
/// </summary>
public sealed class DesktopApplicationLifetimeHost : IApplicationLifetimeHost
{
    private readonly IPlatformShell _platformShell;
    /// <summary>
    /// Null before Start and again after Dispose, which is what Shutdown and Dispose check.
    /// </summary>
    private IClassicDesktopStyleApplicationLifetime? _lifetime;

    public DesktopApplicationLifetimeHost(IPlatformShell platformShell)
    {
        _platformShell = platformShell;
    }

    public event EventHandler? Exited;

    public event EventHandler<ShutdownRequestedEventArgs>? ShutdownRequested;

    /// <summary>Assigns the main window, discovers the lifetime and initializes platform integrations.</summary>
    public void Start(ApplicationViewModel viewModel, Window mainWindow)
    {
        // Throws when no application is running or its lifetime is not the classic desktop kind.
        _lifetime = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime
                    ?? throw new InvalidOperationException("The desktop lifetime host requires a classic desktop application lifetime.");

        _platformShell.Initialize(_lifetime, viewModel);

        _lifetime.MainWindow = mainWindow;
        _lifetime.Exit += OnLifetimeExit;
        _lifetime.ShutdownRequested += OnLifetimeShutdownRequested;
    }

    public void Shutdown()
    {
        _lifetime?.Shutdown();
    }

    public void Dispose()
    {
        if (_lifetime is not null)
        {
            _lifetime.Exit -= OnLifetimeExit;
            _lifetime.ShutdownRequested -= OnLifetimeShutdownRequested;
            _lifetime = null;
        }

        // The shell is disposed even when Start never ran.
        _platformShell.Dispose();
    }

    private void OnLifetimeExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        Exited?.Invoke(this, EventArgs.Empty);
    }

    private void OnLifetimeShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        // The same args object is passed on, so a handler that sets Cancel affects the lifetime's
        // own shutdown.
        ShutdownRequested?.Invoke(this, e);
    }
}
