namespace IxraRia.Printer.External.Shared.Interfaces
{
    /// <summary>
    /// Interface for providing print preferences to print processors.
    /// Allows print processors to retrieve user-configured print options.
    /// </summary>
    public interface IPrintPreferencesProvider
    {
        /// <summary>
        /// Gets whether documents should be printed as images.
        /// </summary>
        bool PrintDocumentsAsImages { get; }
    }
}
