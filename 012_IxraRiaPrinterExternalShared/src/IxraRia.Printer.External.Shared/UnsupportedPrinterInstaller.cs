using System.Threading.Tasks;
using IxraRia.Printer.External.Shared.Interfaces;

namespace IxraRia.Printer.External.Shared
{
    /// <summary>
    /// No-op installer used on platforms without an implementation. Paired with
    /// <see cref="UnsupportedPrinterStatusProvider"/> so callers have a uniform
    /// way to witness operational status regardless of platform.
    /// </summary>
    public sealed class UnsupportedPrinterInstaller : IPrinterInstaller
    {
        /// <summary>
        /// Always false; InstallAsync and RemoveAsync below do nothing and return completed
        /// NotSupported results.
        /// </summary>
        public bool IsSupported => false;

        public Task<PrinterInstallResult> InstallAsync() =>
            Task.FromResult(PrinterInstallResult.NotSupported);

        /// <summary>
        /// Removal is reported as unsuccessful too, not as a no-op success.
        /// </summary>
        public Task<PrinterInstallResult> RemoveAsync() =>
            Task.FromResult(PrinterInstallResult.NotSupported);
    }
}
