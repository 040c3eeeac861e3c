using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using IxraRia.XpsToPdf.External.Win.Logging;
using IxraRia.XpsToPdf.External.Win.Models;
using IxraRia.XpsToPdf.External.Win.Utils;
using IxraRia.XpsToPdf.External.Win.XpsUtils;

namespace IxraRia.XpsToPdf.External.Win
{
    /// <summary>
    /// Converts XPS documents into PDF.
    /// </summary>
    internal sealed class PdfConverter
    {
        /// <summary>
        /// Default DPI for raster conversion of XPS to PDF.
        /// </summary>
        private const double BitmapRasterizationDefaultDpi = 150;

        /// <summary>
        /// The four strategies are injected, so each fallback step can be replaced or stubbed on
        /// its own.
        /// </summary>
        private readonly IXpsVectorConverter        _vectorConverter;
        private readonly IXpsResourceInliner        _resourceInliner;
        private readonly ILegacyXpsWpfNormalizer    _wpfNormalizer;
        private readonly IXpsRasterizer             _rasterizer;

        private readonly ILogger _logger = LogManager.GetLogger();

        /// <param name="vectorConverter">Converts an XPS (or shimmed XPS) file to PDF using the vector path.</param>
        /// <param name="resourceInliner">Inlines XPS document resources (fonts) into a shimmed XPS file.</param>
        /// <param name="wpfNormalizer">Normalises a non-OpenXPS-compliant legacy XPS into an OpenXPS-compliant form.</param>
        /// <param name="rasterizer">Rasterizes an XPS document into a PDF as images.</param>
        public PdfConverter(
            IXpsVectorConverter vectorConverter,
            IXpsResourceInliner resourceInliner,
            ILegacyXpsWpfNormalizer wpfNormalizer,
            IXpsRasterizer rasterizer)
        {
            _vectorConverter = vectorConverter;
            _resourceInliner = resourceInliner;
            _wpfNormalizer   = wpfNormalizer;
            _rasterizer      = rasterizer;
        }

        /// <summary>
        /// Converts an XPS file to a PDF file.
        /// </summary>
        /// <param name="xpsPath">The path to the XPS file.</param>
        /// <param name="pdfPath">The destination path for the PDF file.</param>
        /// <param name="rasterizeAsImages">If true, always rasterize output as an image-based PDF.</param>
        public XpsConversionResult ConvertXpsToPdf(string xpsPath, string pdfPath, bool rasterizeAsImages = false)
        {
            // Both paths are checked before any file on disk is touched.
            PathSecurity.ValidatePathDoesNotContainTraversals(xpsPath);
            PathSecurity.ValidatePathDoesNotContainTraversals(pdfPath);

            // A missing input gives a normal Failure result, not an exception, so Main prints its
            // usual failure message.
            if (!File.Exists(xpsPath))
            {
                _logger.Error($"XPS file '{xpsPath}' does not exist.");
                return XpsConversionResult.Failure;
            }

            var inputSize = new FileInfo(xpsPath).Length;
            _logger.Info("Attempting XPS to PDF conversion: " +
                        $"'{xpsPath}' ({inputSize:N0} bytes) -> '{pdfPath}'.");

            // Nothing wraps this call in a try, so anything it throws leaves ConvertXpsToPdf. The
            // summary is read once here and reused for routing the vector strategies.
            var summary = XpsPackageInspector.ReadSummary(xpsPath);
            _logger.Info($"XPS flavour detected: {summary.Flavour}.");

            // Non-legacy flavours only get a warning. Conversion still goes ahead with the same
            // pipeline.
            if (summary.Flavour != XpsFlavour.LegacyXps)
            {
                _logger.Warn($"XPS type '{summary.Flavour}' is not properly supported. " +
                             "Pipeline is designed around legacy XPS (mxdwdrv.dll), so conversion may work incorrectly.");
            }

            if (summary.PrintTicket != null)
            {
                _logger.Info($"XPS print ticket: {summary.PrintTicket}.");
            }
            else
            {
                _logger.Warn("Cannot find XPS print ticket. Was this XPS produced by the LanneTec printer?");
            }

            _logger.Info($"XPS contents: {summary}.");

            // An explicit raster request skips every vector attempt. Requested and fallback
            // rasterization both use the 150 DPI default.
            if (rasterizeAsImages)
                return ConvertXpsToPdfAsImage(xpsPath, pdfPath, BitmapRasterizationDefaultDpi);

            return ConvertXpsToPdfAsVectorWithImageFallback(xpsPath, pdfPath, summary);
        }

        /// <summary>
        /// Tries the vector path first; on failure, falls back to image rasterization.
        /// </summary>
        private XpsConversionResult ConvertXpsToPdfAsVectorWithImageFallback(
            string xpsPath, string pdfPath, XpsPackageSummary summary)
        {
            // Rasterization runs after any vector failure, including non-legacy inputs that fail
            // inlining. If rasterization also fails, the result is Failure.
            var vectorResult = ConvertXpsToPdfAsVector(xpsPath, pdfPath, summary);
            if (vectorResult.Succeeded)
                return vectorResult;

            _logger.Warn("Vector conversion failed; falling back to image rasterization. " +
                         "Text in the output PDF will not be selectable.");
            return ConvertXpsToPdfAsImage(xpsPath, pdfPath, BitmapRasterizationDefaultDpi);
        }

        /// <summary>
        /// Attempts to convert an XPS file into a vector PDF.
        /// </summary>
        /// <param name="xpsPath">The path to the XPS file.</param>
        /// <param name="pdfPath">The destination path for the PDF file.</param>
        /// <param name="summary">Pre-computed XPS package summary.</param>
        /// <returns>The conversion result.</returns>
        private XpsConversionResult ConvertXpsToPdfAsVector(string xpsPath, string pdfPath, XpsPackageSummary summary)
        {
            // Order matters. Legacy input without external resources tries direct first, then
            // normalization. All other input is inlined first. Normalization runs only for legacy
            // input, because the normalizer breaks OpenXPS.
            if (summary.Flavour == XpsFlavour.LegacyXps && !summary.HasExternalResources)
            {
                if (TryConvertDirect(xpsPath, pdfPath))
                    return XpsConversionResult.ForStrategy(XpsConversionStrategy.Direct);

                _logger.Info("Direct conversion failed; retrying with WPF normalization.");
                return NormalizeThenConvert(xpsPath, pdfPath);
            }

            _logger.Info("Routing through XPS resource inliner.");
            // Inlining returns a bool, not a result, so a failure here can still fall through to
            // normalization.
            if (InlineResourcesThenConvert(xpsPath, pdfPath))
                return XpsConversionResult.ForStrategy(XpsConversionStrategy.InlineResources);

            // WPF normalization can help for Legacy XPS.
            if (summary.Flavour == XpsFlavour.LegacyXps)
            {
                _logger.Info("Resource inlining path failed; " +
                             "falling back to WPF normalization.");
                return NormalizeThenConvert(xpsPath, pdfPath);
            }

            _logger.Error("Resource inlining failed for non-legacy XPS " +
                          $"({summary.Flavour}); WPF normalization cannot help here.");
            return XpsConversionResult.Failure;
        }

        /// <summary>
        /// Inlines XPS resources, then converts the shimmed file to PDF.
        /// </summary>
        private bool InlineResourcesThenConvert(string xpsPath, string pdfPath)
        {
            // The using disposes the temporary file on every return path, including failures.
            using (var inlinedFile = new XpsTempFile(xpsPath))
            {
                _logger.Info("Inlining XPS resources...");

                try
                {
                    // A throw here is logged as a warning only, because a later strategy still
                    // follows.
                    _resourceInliner.Inline(xpsPath, inlinedFile.Path);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Failed to inline XPS resources.");
                    return false;
                }

                // The inliner can return without throwing and still write nothing. This stops the
                // converter being handed a path that does not exist.
                if (!File.Exists(inlinedFile.Path))
                {
                    _logger.Warn("Resource inlining reported success but produced no file at: " +
                                 $"'{inlinedFile.Path}'.");
                    return false;
                }

                _logger.Info("Converting XPS with inlined resources to PDF...");
                // Timing starts after inlining, so the logged elapsed time covers only the vector
                // conversion.
                var sw = Stopwatch.StartNew();
                try
                {
                    _vectorConverter.Convert(inlinedFile.Path, pdfPath);
                    _logger.Info("Successfully converted XPS to PDF after resource inlining " +
                                 $"in {sw.Elapsed}.");
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Conversion failed after resource inlining " +
                                      $"(elapsed {sw.Elapsed}).");
                    return false;
                }
            }
        }

        /// <summary>
        /// Attempts direct conversion using the vector path. Returns true on success.
        /// </summary>
        private bool TryConvertDirect(string xpsPath, string pdfPath)
        {
            _logger.Info("Converting XPS to PDF directly.");
            try
            {
                // Any exception counts as failure. The caller then tries normalization rather than
                // rethrowing.
                _vectorConverter.Convert(xpsPath, pdfPath);
                _logger.Info("Successfully converted XPS to PDF directly.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Direct XPS to PDF conversion failed.");
                return false;
            }
        }

        /// <summary>
        /// Normalizes the XPS via WPF then converts vector path.
        /// </summary>
        private XpsConversionResult NormalizeThenConvert(string xpsPath, string pdfPath)
        {
            // Normalization is the last vector option, so it returns a final result. Its Failure
            // still leads to rasterization when called from the vector path.
            using (var normalizedFile = new XpsTempFile(xpsPath))
            {
                _logger.Info("Normalizing XPS via WPF...");
                try
                {
                    _wpfNormalizer.Normalize(xpsPath, normalizedFile.Path);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to normalize XPS.");
                    return XpsConversionResult.Failure;
                }

                // Same check as after inlining: the step may return without writing its output.
                if (!File.Exists(normalizedFile.Path))
                {
                    _logger.Error("Normalization reported success but produced no file at: " +
                                  $"'{normalizedFile.Path}'.");
                    return XpsConversionResult.Failure;
                }

                _logger.Info("Converting normalized XPS to PDF...");
                try
                {
                    _vectorConverter.Convert(normalizedFile.Path, pdfPath);
                    _logger.Info("Successfully converted XPS to PDF after WPF normalization.");
                    return XpsConversionResult.ForStrategy(XpsConversionStrategy.WpfNormalize);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "XPS to PDF conversion failed after WPF normalization.");
                    return XpsConversionResult.Failure;
                }
            }
        }

        /// <summary>
        /// Converts the XPS to image-based PDF by rasterizing.
        /// </summary>
        private XpsConversionResult ConvertXpsToPdfAsImage(string xpsPath, string pdfPath, double dpi)
        {
            _logger.Info($"Attempting rasterized XPS to PDF conversion with '{dpi}' DPI.");

            try
            {
                // Catches everything and maps it to Failure. Nothing is tried after rasterization.
                _rasterizer.Rasterize(xpsPath, pdfPath, dpi);
                _logger.Info("Successfully converted XPS to PDF via rasterization.");
                return XpsConversionResult.ForStrategy(XpsConversionStrategy.Image);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in rasterized XPS to PDF conversion.");
                return XpsConversionResult.Failure;
            }
        }
    }
}
