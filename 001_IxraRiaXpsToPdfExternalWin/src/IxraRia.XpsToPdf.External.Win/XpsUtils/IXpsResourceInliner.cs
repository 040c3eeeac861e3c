namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    /// <summary>
    /// Writes a copy of an XPS package with its external resource dictionaries inlined. Throws on failure.
    /// </summary>
    internal interface IXpsResourceInliner
    {
        void Inline(string sourceXpsPath, string destinationXpsPath);
    }
}
