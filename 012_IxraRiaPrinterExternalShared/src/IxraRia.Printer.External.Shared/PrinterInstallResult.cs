#nullable enable

namespace IxraRia.Printer.External.Shared
{
    /// <summary>
    /// Outcome of an install or remove operation against the system printer driver.
    /// Designed so UI and diagnostics code can consume failures uniformly without
    /// taking a dependency on platform-specific exception types.
    /// </summary>
    public record PrinterInstallResult(bool Succeeded, string? Reason = null)
    {
        public static PrinterInstallResult Success { get; } = new(true);

        /// <summary>
        /// Succeeded is false as with Failure, but Reason stays null, which tells the two apart.
        /// </summary>
        public static PrinterInstallResult NotSupported { get; } = new(false);

        public static PrinterInstallResult Failure(string reason) => new(false, reason);
    }
}
