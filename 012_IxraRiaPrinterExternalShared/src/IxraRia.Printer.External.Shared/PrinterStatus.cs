#nullable enable

using System.Collections.Generic;

namespace IxraRia.Printer.External.Shared
{
    /// <summary>
    /// Known operational state of the printer as understood by this system. Should only be seen as a snapshot of printer.
    /// Provides additional information when print queue is not actively processing jobs.
    /// </summary>
    public record PrinterStatus(IReadOnlyDictionary<string, PrinterComponentInfo> Components)
    {
        /// <summary>
        /// Shared instance with no components. Record equality compares Components by reference, so
        /// other empty statuses do not equal this.
        /// </summary>
        public static PrinterStatus Empty { get; } = new(new Dictionary<string, PrinterComponentInfo>());
    }
}
