/*
 * Turns an XPS file into a PDF made of page images: WPF renders each page of the fixed document
 * sequence into a bitmap at the requested dpi, and that bitmap is encoded as PNG and stretched
 * over a PDFsharp page sized to the XPS page in points. XpsDocument reads the path exposed by the
 * WpfLoadableXpsFile, and both stay open until the PDF is saved. The output holds no text or
 * vector content.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using IxraRia.XpsToPdf.External.Win.Logging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    internal sealed class WpfXpsRasterizer : IXpsRasterizer
    {
        private static readonly ILogger Logger = LogManager.GetLogger();

        // WPF lays out at 96 logical units per inch; PDF user space is 72 points per inch.
        private const double WpfLogicalDpi = 96d;
        private const double PdfPointsPerInch = 72d;

        public void Rasterize(string xpsPath, string pdfPath, double dpi)
        {
            using (var loadableFile = new WpfLoadableXpsFile(xpsPath))
            using (var xpsDocument = new XpsDocument(loadableFile.Path, FileAccess.Read))
            {
                // A package without a fixed document sequence stops the conversion with an
                // exception instead of yielding an empty PDF.
                var paginator = (xpsDocument.GetFixedDocumentSequence()
                    ?? throw new InvalidOperationException("Failed to load XPS document sequence (unsupported XPS variant, such as OpenXPS)."))
                    .DocumentPaginator;
                // Pagination is completed up front, so PageCount is final for both the log line
                // and the loop bound.
                paginator.ComputePageCount();

                using (var pdfDocument = new PdfDocument())
                {
                    Logger.Info($"Rasterizing {paginator.PageCount} page(s).");
                    for (var pageIndex = 0; pageIndex < paginator.PageCount; pageIndex++)
                    {
                        var docPage = paginator.GetPage(pageIndex);
                        var logicalWidth = docPage.Size.Width;   // 1/96 in
                        var logicalHeight = docPage.Size.Height; // 1/96 in

                        // Pixel dimensions of the raster come from dpi (device resolution);
                        // the logical size only defines the PDF point size of the page.
                        var pixelWidth = Math.Max(1, (int)Math.Round(logicalWidth * dpi / WpfLogicalDpi));
                        var pixelHeight = Math.Max(1, (int)Math.Round(logicalHeight * dpi / WpfLogicalDpi));

                        // The bitmap uses the same dpi as the pixel sizes, so the page's logical
                        // extent maps onto exactly those pixels. For example, a page 793.7 units
                        // wide at 300 dpi gives round(2480.3) = 2480 pixels, and Math.Max keeps a
                        // zero-size page at one pixel.
                        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
                        var visual = new DrawingVisual();
                        using (var dc = visual.RenderOpen())
                        {
                            dc.DrawRectangle(new VisualBrush(docPage.Visual), null,
                                new Rect(0, 0, logicalWidth, logicalHeight));
                        }

                        bitmap.Render(visual);
                        bitmap.Freeze();

                        var pdfPage = pdfDocument.AddPage();
                        // Page size comes from the logical size alone: 793.7 units × 72 / 96 =
                        // 595.3 pt at any dpi, so dpi changes only the sharpness of the image.
                        pdfPage.Width = XUnit.FromPoint(logicalWidth * PdfPointsPerInch / WpfLogicalDpi);
                        pdfPage.Height = XUnit.FromPoint(logicalHeight * PdfPointsPerInch / WpfLogicalDpi);

                        using (var pngStream = EncodeAsPng(bitmap))
                        using (var xImage = XImage.FromStream(pngStream))
                        using (var graphics = XGraphics.FromPdfPage(pdfPage))
                        {
                            // The image is stretched over the whole page from the top-left corner.
                            graphics.DrawImage(xImage, 0, 0, pdfPage.Width, pdfPage.Height);
                        }
                    }

                    // Nothing is written until every page has rendered, so a failure on any page
                    // leaves no PDF from this call.
                    pdfDocument.Save(pdfPath);
                }
            }
        }

        // The served PDFsharp (Core build) has no XImage.FromBitmapSource; the page bitmap is handed over as PNG.
        private static MemoryStream EncodeAsPng(BitmapSource bitmap)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            var stream = new MemoryStream();
            encoder.Save(stream);
            // Rewound so the reader starts at the PNG header; the caller owns and disposes the
            // stream.
            stream.Position = 0;
            return stream;
        }
    }
}
