using System;
using System.IO;
using System.IO.Packaging;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using IxraRia.XpsToPdf.External.Win.Logging;
using IxraRia.XpsToPdf.External.Win.Utils;

namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    /// <summary>
    /// Normalises legacy XPS via WPF.
    ///
    /// WPF has many issues with XPS that do not comply with OpenXPS.
    ///
    /// Problems:
    ///  - Does not seem to handle landscape well.
    ///  - The print ticket must be injected into the FixedPage.
    ///
    /// This shim fixes many issues by loading legacy XPS files into WPF and exporting them
    /// again. Do NOT use it for OpenXPS documents, as it'd break them.
    /// </summary>
    internal sealed class LegacyXpsWpfNormalizer : ILegacyXpsWpfNormalizer
    {
        /// Be careful when cleaning this code up as the documents are sometimes
        /// not FixedDocuments, but FixedDocumentSequences.
        public void Normalize(string sourceXpsPath, string destinationXpsPath)
        {
            using (PerformanceWatcher.Measure(nameof(LegacyXpsWpfNormalizer) + "." + nameof(Normalize)))
            {
                // WPF opens the package by path, so a path too long for it is copied to a shorter
                // temporary path first.
                using (var loadable = new WpfLoadableXpsFile(sourceXpsPath))
                {
                    using (var doc = new XpsDocument(loadable.Path, FileAccess.Read))
                    {
                        // A null sequence throws. PdfConverter catches this and returns Failure.
                        var docSeq = doc.GetFixedDocumentSequence() ??
                                     throw new InvalidOperationException(
                                         "Could not load FixedDocumentSequence in " + sourceXpsPath +
                                         " - likely an OpenXPS document; this normaliser handles legacy XPS only.");
                        WriteToXpsFile(
                            docSeq: docSeq,
                            destinationFilePath: destinationXpsPath);
                    }
                }
            }
        }

        private static void WriteToXpsFile(
            FixedDocumentSequence docSeq,
            string destinationFilePath)
        {
            // FileMode.Create truncates any existing destination. Package.Open with ReadWrite
            // needs a stream that can read as well as write.
            using (var fs = new FileStream(destinationFilePath, FileMode.Create, FileAccess.ReadWrite))
            {
                using (var package = Package.Open(fs, FileMode.Create, FileAccess.ReadWrite))
                {
                    // The nested usings dispose the document, then the package, then the stream,
                    // so the package is flushed before the file closes.
                    using (var doc = new XpsDocument(package, CompressionOption.SuperFast))
                    {
                        var xpsDocWriter = XpsDocument.CreateXpsDocumentWriter(doc);
                        xpsDocWriter.Write(docSeq.DocumentPaginator);
                    }
                }
            }
        }
    }
}
