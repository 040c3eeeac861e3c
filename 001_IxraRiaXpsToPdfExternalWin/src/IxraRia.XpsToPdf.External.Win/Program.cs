/*
 * Parses the command line, configures logging, runs one XPS-to-PDF conversion through PdfConverter
 * with the concrete vector, inliner, normalizer and rasterizer implementations, and can write a
 * JSON report. The two paths are positional and must come first, and every later argument must be
 * a known option. The exit code is 0 on success and -1 for bad arguments, a logging setup failure,
 * a failed conversion or any exception; a failed report write only prints a warning.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using IxraRia.XpsToPdf.External.Win.Logging;
using IxraRia.XpsToPdf.External.Win.Models;
using IxraRia.XpsToPdf.External.Win.Utils;
using IxraRia.XpsToPdf.External.Win.XpsUtils;

namespace IxraRia.XpsToPdf.External.Win
{
    /// <summary>
    /// The main entry point for the XPS to PDF converter console application.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed after every argument error; the leading line break in the verbatim string puts
        /// the command on its own line after "Usage:".
        /// </summary>
        private static readonly string Usage = @"
BelveVan.exe <xpsFilePath> <outputFilePath> [--rasterize] [--out-report <reportFilePath>]
";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        /// <returns>0 if the conversion succeeded, otherwise -1.</returns>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Wrong number of arguments");
                Console.WriteLine($"Usage:{Usage}");
                return -1;
            }

            var xpsFileName    = args[0];
            var pdfFileName    = args[1];
            var convertAsImage = false;
            string? reportFilePath = null;

            // Options are read only from the third argument on, so "--rasterize a.xps b.pdf" takes
            // "--rasterize" as the XPS path and "a.xps" as the output, then rejects "b.pdf" as an
            // unknown option.
            for (var i = 2; i < args.Length; i++)
            {
                var arg = args[i];

                if (string.Equals(arg, "--rasterize", StringComparison.OrdinalIgnoreCase))
                {
                    convertAsImage = true;
                    continue;
                }

                if (string.Equals(arg, "--out-report", StringComparison.OrdinalIgnoreCase))
                {
                    // Consumes the next argument as the report path; if --out-report is the last
                    // argument there is no value and the run stops.
                    i++;
                    if (i >= args.Length)
                    {
                        Console.WriteLine("Missing argument for --out-report");
                        Console.WriteLine($"Usage:{Usage}");
                        return -1;
                    }

                    var candidate = args[i];
                    try
                    {
                        // An empty value skips validation and leaves reportFilePath empty, which
                        // WriteReport treats as no report; a repeated --out-report keeps the last
                        // value.
                        if (!string.IsNullOrEmpty(candidate))
                            PathSecurity.ValidatePathDoesNotContainTraversals(candidate);
                        reportFilePath = candidate;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Parameter out-report: {ex.Message}");
                        return -1;
                    }
                    continue;
                }

                Console.WriteLine($"Unknown option: {arg}");
                Console.WriteLine($"Usage:{Usage}");
                return -1;
            }

            // Logging is set up only after argument parsing succeeds, and a failure here returns
            // before LogManager.Release is ever reached.
            try
            {
                var logDir = IxraRiaInfo.AppDataLogsDir;
                LogManager.Configure(logDir);
                Console.WriteLine($"Logging configured to '{logDir}'.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to configure logging. Exception:\n{ex}");
                return -1;
            }

            try
            {
                // Relative paths become full paths before PdfConverter validates them and checks
                // that the input exists.
                var xpsPath = WindowsFileSystem.ResolveFullPath(xpsFileName);
                var pdfPath = WindowsFileSystem.ResolveFullPath(pdfFileName);

                var converter = new PdfConverter(
                    vectorConverter: new PdfSharpXpsVectorConverter(),
                    resourceInliner: new XpsResourceInliner(),
                    wpfNormalizer:   new LegacyXpsWpfNormalizer(),
                    rasterizer:      new WpfXpsRasterizer());

                var result = converter.ConvertXpsToPdf(xpsPath, pdfPath, convertAsImage);
                if (!result.Succeeded)
                {
                    Console.WriteLine("Failed to convert XPS to PDF");
                    return -1;
                }

                // Reached only when the conversion succeeded, so a failed conversion never writes
                // a report.
                WriteReport(result, reportFilePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception occurred: {ex}.");
                return -1;
            }
            finally
            {
                // Runs on success, on the failure return and after an exception, so logging is
                // released on every exit except a logging setup failure.
                LogManager.Release();
            }

            Console.WriteLine("Successfully converted XPS to PDF");
            return 0;
        }

        /// <summary>
        /// Serializes the conversion result to JSON and writes it to <paramref name="reportPath"/>.
        /// No-op when <paramref name="reportPath"/> is null or empty. Writes a warning to the console on failure.
        /// </summary>
        private static void WriteReport(XpsConversionResult result, string? reportPath)
        {
            try
            {
                // The check sits inside the try, and any exception from serializing or writing
                // becomes a console warning, so Main still returns 0.
                if (string.IsNullOrEmpty(reportPath))
                    return;

                File.WriteAllText(reportPath, XpsConversionReportSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WARNING: Failed to write report: {ex}");
            }
        }
    }
}
