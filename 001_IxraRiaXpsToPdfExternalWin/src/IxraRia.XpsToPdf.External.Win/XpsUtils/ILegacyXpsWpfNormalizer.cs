namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    /// <summary>
    /// Re-exports a legacy XPS package through WPF so that it complies with XPS. Throws on failure.
    /// </summary>
    internal interface ILegacyXpsWpfNormalizer
    {
        void Normalize(string sourceXpsPath, string destinationXpsPath);
    }
}
