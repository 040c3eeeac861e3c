using Avalonia.Controls;

namespace IxraRia.UiAutomation;

/// <summary>
/// Resolves a window id (Window.Name) to the live Avalonia Window. Returns the main
/// window when the id is null or empty. ResolveMain exposes the currently displayed
/// main window.
/// </summary>
public interface IWindowResolver
{
    /// <summary>
    /// Can return null, even for the main window; check before use.
    /// </summary>
    Window? Resolve(string? windowId);
    Window? ResolveMain();
}
