namespace IxraRia.Presentation.Interfaces;

/// <summary>
/// Per-platform switch controlling whether a Show-from-hidden flow is allowed to drive
/// the window's <see cref="Avalonia.Controls.WindowState"/> and <c>Activate()</c>.
/// </summary>
public interface IWindowActivationPolicy
{
    /// <summary>
    /// When false, a Show-from-hidden flow leaves WindowState and Activate() alone.
    /// </summary>
    bool AllowForegroundActivation { get; }
}
