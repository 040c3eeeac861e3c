using Microsoft.Extensions.DependencyInjection;
using IxraRia.Printer.External.Shared.Interfaces;
using IxraRia.Printer.External.Win.Services;

namespace IxraRia.Printer.External.Win;

/// <summary>
/// Registration for the Windows print pipeline.
/// </summary>
public static class WinPrinterServices
{
    public static void AddWinPrinter(this IServiceCollection services)
    {
        // Singletons: the singleton PrintingService holds them for the life of the application.
        services.AddSingleton<PrintingConfiguration>();
        services.AddSingleton<IPrintJobManager, PrintJobManager>();
        services.AddSingleton<IXpsToPdfConverter, XpsToPdfConverter>();
        services.AddSingleton<ICommandLineService, CommandLineService>();
        services.AddSingleton<IPrintingService, PrintingService>();
        services.AddSingleton<IPrinterStatusProvider, WindowsPrinterStatusProvider>();
    }
}
