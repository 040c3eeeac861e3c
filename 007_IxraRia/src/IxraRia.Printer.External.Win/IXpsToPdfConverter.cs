namespace IxraRia.Printer.External.Win;

/// <summary>
/// The outcome keeps a timeout apart from other failures, so a caller can handle the two
/// differently.
/// </summary>
public interface IXpsToPdfConverter
{
    /// <summary>
    /// Converts the XPS document into PDF.
    /// </summary>
    /// <returns>
    /// The outcome of the conversion. The caller decides what an unsuccessful outcome means.
    /// </returns>
    XpsToPdfConversionOutcome Convert(
        string sourcePath,
        string targetPath,
        bool rasterizeAsImages,
        TimeSpan timeout,
        CancellationToken cancellationToken);
}
