// Stand-in for PdfSharp.Xps.XpsConverter (the PdfSharp.Xps library, XPS to vector PDF on PDFsharp),
// which is not served here. It has only the member that LanneTecXpsToPdf calls, and it refuses every
// conversion, so the converter takes its own fallback to the rasterized (image) PDF.
using System;

namespace PdfSharp.Xps
{
    public static class XpsConverter
    {
        /// <summary>
        /// Converts the document at <paramref name="docIndex"/> of the XPS file <paramref name="xpsFilename"/>
        /// to the PDF file <paramref name="pdfFilename"/>. The stand-in always throws.
        /// </summary>
        /// <exception cref="NotSupportedException">Always: vector conversion is not available in this build.</exception>
        public static void Convert(string xpsFilename, string pdfFilename, int docIndex)
        {
            throw new NotSupportedException(
                "PdfSharp.Xps is not available in this build: vector XPS to PDF conversion of " +
                $"'{xpsFilename}' is not supported.");
        }
    }
}
