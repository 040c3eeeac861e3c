using System;
using System.IO;
using IxraRia.Common.IO;

namespace IxraRia.Printer.External.Shared
{
    /// <summary>
    /// Utility methods for document name processing and validation.
    /// </summary>
    public static class DocumentNameUtils
    {
        private const string PdfExtension = ".pdf";
        /// <summary>
        /// Name length at which a trailing .pd or .p is read as a cut-off .pdf extension.
        /// </summary>
        private const int TruncatedDocumentNameLength = 31;

        /// <summary>
        /// Converts a printed document name to a valid PDF filename.
        /// Handles both explicit .pdf extensions and truncated extensions (e.g., .pd).
        /// </summary>
        /// <param name="printedDocumentName">Document name from the print job</param>
        /// <returns>Valid PDF filename with .pdf extension</returns>
        public static string GetPdfFileName(string printedDocumentName)
        {
            // Drop an existing or cut-off .pdf extension before PdfExtension is appended, e.g.
            // "Report.PDF" is reduced to "Report".
            string docName = EndsInPdfExtension(printedDocumentName) ?
                Path.GetFileNameWithoutExtension(printedDocumentName) : printedDocumentName;

            string fileName = FileUtils.MakeValidFileName(docName, "Default");
            return fileName + PdfExtension;
        }

        private static bool EndsInPdfExtension(string printedDocumentName)
        {
            string extension = Path.GetExtension(printedDocumentName);

            // The comparison ignores case, so .PDF and .Pdf also count.
            if (string.Equals(extension, PdfExtension, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Handle truncated document names from certain print drivers
            return printedDocumentName.Length == TruncatedDocumentNameLength &&
                   (string.Equals(extension, ".pd", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".p", StringComparison.OrdinalIgnoreCase));
        }
    }
}
