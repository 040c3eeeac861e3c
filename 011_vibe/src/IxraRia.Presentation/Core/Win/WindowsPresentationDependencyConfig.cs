using Microsoft.Extensions.DependencyInjection;
using IxraRia.Common.DependencyInjection;
using IxraRia.Presentation.Interfaces;
using IxraRia.Printer.External.Shared;
using IxraRia.Printer.External.Shared.Interfaces;
using IxraRia.Printer.External.Win;

namespace IxraRia.Presentation.Core.Win;

/// <summary>
/// The registrations of the Windows head: its shell, the window attention signal, the mouse hook of the snack bar and
/// the print pipeline.
/// </summary>
public sealed class WindowsPresentationDependencyConfig : IDependencyConfig
{
    public WindowsPresentationDependencyConfig()
    {
        Dependencies = new ServiceCollection()
            .AddSingleton<IPlatformShell, WindowsPlatformShell>()
            .AddSingleton<IWindowAttentionSignal, WindowsWindowAttentionSignal>()
            .AddSingleton<IGlobalMouseHook, WindowPointerMouseHook>()
            // No installer of the virtual printer exists for this head.
            .AddSingleton<IPrinterInstaller, UnsupportedPrinterInstaller>();

        Dependencies.AddWinPrinter();
    }

    public IServiceCollection Dependencies { get; }
}
