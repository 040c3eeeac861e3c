using Avalonia.Controls;

namespace IxraRia.Presentation.Interfaces;

/// <summary>
/// Side channel for requesting the user's attention for a window.
/// </summary>
public interface IWindowAttentionSignal
{
    /// <summary>
    /// The window parameter is non-nullable and identifies the window that needs attention.
    /// </summary>
    void Request(Window window);
}
