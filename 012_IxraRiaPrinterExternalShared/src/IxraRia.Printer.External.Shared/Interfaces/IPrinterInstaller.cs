using System.Threading.Tasks;

namespace IxraRia.Printer.External.Shared.Interfaces
{
    /// <summary>
    /// Manages the system printer driver (virtual or otherwise) from the administrator's
    /// perspective. Distinct from <see cref="IPrintingService"/>, which handles job
    /// processing and lifecycle events for a running printer driver.
    /// </summary>
    public interface IPrinterInstaller
    {
        /// <summary>
        /// Whether this installer has a real implementation on the current platform.
        /// Callers can check this on a bound instance to decide whether to wire the
        /// driver into a service.
        /// </summary>
        bool IsSupported { get; }

        /// <summary>
        /// Install the system printer driver, if not already installed, and grant
        /// the service account permission to bind it. Safe to call repeatedly;
        /// already-installed or already-authorized states are treated as success.
        /// </summary>
        Task<PrinterInstallResult> InstallAsync();

        /// <summary>
        /// Remove the system printer driver. No-ops if not currently present.
        /// </summary>
        Task<PrinterInstallResult> RemoveAsync();
    }
}
