namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    /// <summary>
    /// Converts an XPS file to a vector PDF. Throws when the file cannot be converted.
    /// </summary>
    internal interface IXpsVectorConverter
    {
        void Convert(string xpsPath, string pdfPath);
    }
}
