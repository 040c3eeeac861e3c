using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.ViewModels;

namespace IxraRia.Presentation.Core.Win;

/// <summary>
/// The Windows shell of the application: its notification-area icon, which brings the main window back after the
/// window was hidden (closing the main view only hides it).
/// </summary>
public sealed class WindowsPlatformShell(IApplicationWindowController windowController) : IPlatformShell
{
    private const string ToolTipText = "LanneTec";
    private const string IconResourceName = "IxraRia.Presentation.Desktop.tray-icon.png";

    private readonly ILogger _logger = LogManager.GetLogger();
    private TrayIcon? _trayIcon;

    public void Initialize(IClassicDesktopStyleApplicationLifetime lifetime, ApplicationViewModel viewModel)
    {
        using Stream iconStream = typeof(WindowsPlatformShell).Assembly.GetManifestResourceStream(IconResourceName)!;

        _trayIcon = new TrayIcon
        {
            Icon = new WindowIcon(iconStream),
            ToolTipText = ToolTipText,
        };
        _trayIcon.Clicked += OnTrayIconClicked;

        TrayIcon.SetIcons(Avalonia.Application.Current!, [_trayIcon]);
        _logger.Info("Notification-area icon set up");
    }

    public void Dispose()
    {
        if (_trayIcon is null)
            return;

        _trayIcon.Clicked -= OnTrayIconClicked;
        _trayIcon.Dispose();
        _trayIcon = null;
    }

    private void OnTrayIconClicked(object? sender, EventArgs e)
    {
        windowController.Show();
    }
}
