using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace IxraRia.UiAutomation;

/// <summary>
/// <see cref="IWindowResolver"/> backed by the running Avalonia application's window
/// list. Resolves by automation id when one is given; otherwise returns the active
/// window, falling back to the main window.
/// </summary>
public sealed class AvaloniaWindowResolver : IWindowResolver
{
    /// <inheritdoc />
    public Window? Resolve(string? windowId)
    {
        if (Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Null when no application is running or its lifetime is not a classic desktop one, so
            // there is no window list to search.
            return null;
        }

        if (!string.IsNullOrEmpty(windowId))
        {
            foreach (var window in lifetime.Windows)
            {
                if (AutomationProperties.GetAutomationId(window) == windowId)
                {
                    return window;
                }
            }

            // An explicit id that matches no window yields null. It never falls back to the active
            // or main window.
            return null;
        }

        foreach (var window in lifetime.Windows)
        {
            if (window.IsActive)
            {
                return window;
            }
        }

        // Reached when no window is active, for example when the app lacks focus. MainWindow may
        // itself be null.
        return lifetime.MainWindow;
    }

    /// <inheritdoc />
    public Window? ResolveMain()
    {
        return (Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }
}
