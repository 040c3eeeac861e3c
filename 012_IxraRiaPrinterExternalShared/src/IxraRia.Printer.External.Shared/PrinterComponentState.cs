namespace IxraRia.Printer.External.Shared
{
    /// <summary>
    /// Health of individual printer component as understood by this system
    /// (eg. queue itself, redirect port monitor, assigned printer, etc).
    /// Used to present user friendly information about health of this printer.
    /// </summary>
    public enum PrinterComponentState
    {
        /// <summary>
        /// Component is present, configured as we expect, and healthy.
        /// </summary>
        Normal,
        /// <summary>
        /// Component is present but not what we'd expect from standard configuration.
        /// Indicates that there may be additional work or information expected by admin before this printer is ready
        /// to begin live usage.
        /// </summary>
        Misconfigured,
        /// <summary>
        /// Component has been impaired by malfunction or error.
        /// Printer cannot operate until remedied.
        /// </summary>
        Warning,
    }
}
