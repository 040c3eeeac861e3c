using System;
using PdfSharp.Xps;
using IxraRia.XpsToPdf.External.Win.Utils;

namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    /// <summary>
    /// Converts an XPS file to PDF using the vector path.
    /// </summary>
    internal sealed class PdfSharpXpsVectorConverter : IXpsVectorConverter
    {
        public void Convert(string xpsPath, string pdfPath)
        {
            using (PerformanceWatcher.Measure("PdfSharp.Xps.XpsConverter.Convert"))
            {
                // Exceptions are not caught here. PdfConverter treats any throw as a failed vector
                // attempt.
                XpsConverter.Convert(xpsPath, pdfPath, 0);
            }
        }
    }
}
