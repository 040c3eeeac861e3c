using System.Threading.Tasks;
using IxraRia.Printer.External.Shared.Interfaces;

namespace IxraRia.Printer.External.Shared
{
    /// <summary>
    /// No-op status provider used on platforms without an implementation. Returns an
    /// empty <see cref="PrinterStatus"/> so callers can witness operational status
    /// uniformly without branching on platform.
    /// </summary>
    public sealed class UnsupportedPrinterStatusProvider : IPrinterStatusProvider
    {
        /// <summary>
        /// Already-completed task with the shared empty status: zero components, never null.
        /// </summary>
        public Task<PrinterStatus> QueryPrinterStatusAsync() =>
            Task.FromResult(PrinterStatus.Empty);
    }
}
