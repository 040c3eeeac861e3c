using System.Threading.Tasks;

namespace IxraRia.Printer.External.Shared.Interfaces
{
    /// <summary>
    /// Information about print queue. Should only be seen as a snapshot of queue.
    /// Provides additional information when print queue is not actively processing jobs.
    /// </summary>
    public interface IPrinterStatusProvider
    {
        /// <summary>
        /// The result is a snapshot; query again instead of holding it across queue changes.
        /// </summary>
        Task<PrinterStatus> QueryPrinterStatusAsync();
    }
}
