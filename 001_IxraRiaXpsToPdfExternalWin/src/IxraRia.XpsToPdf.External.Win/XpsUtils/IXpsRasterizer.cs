namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    /// <summary>
    /// Renders every page of an XPS file as an image at <c>dpi</c> into an image-only PDF. Throws on failure.
    /// </summary>
    internal interface IXpsRasterizer
    {
        void Rasterize(string xpsPath, string pdfPath, double dpi);
    }
}
