#nullable enable


namespace IxraRia.Printer.External.Shared
{
    /// <summary>
    /// Contains state or error information about a printer component.
    /// </summary>
    /// <param name="State">State of this component.</param>
    /// <param name="Description">If component state is not normal, contains human readable description of the issue.</param>
    public record PrinterComponentInfo(PrinterComponentState State, string? Description = null)
    {
        /// <summary>
        /// One shared instance; record equality still lets callers compare other Normal values
        /// against it.
        /// </summary>
        public static PrinterComponentInfo Normal { get; } = new(PrinterComponentState.Normal);

        /// <summary>
        /// These factories always set Description; Normal is the only factory that leaves it null.
        /// </summary>
        public static PrinterComponentInfo Misconfigured(string description) =>
            new (PrinterComponentState.Misconfigured, description);

        public static PrinterComponentInfo Warning(string description) =>
            new (PrinterComponentState.Warning, description);
    }
}
