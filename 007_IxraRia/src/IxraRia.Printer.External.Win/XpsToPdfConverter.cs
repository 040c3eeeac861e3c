/*
 * Converts an XPS file to PDF by running an external converter executable that sits beside this
 * assembly, and maps the run to an XpsToPdfConversionOutcome. Convert validates both paths, builds
 * the argument list, and runs the worker at below-normal priority through ICommandLineService. On
 * success it reads the worker's JSON report to send the chosen strategy to analytics. The
 * temporary report file is disposed when Convert returns.
 */
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;
using IxraRia.Analytics;
using IxraRia.Common.Extensions;
using IxraRia.Common.IO;
using IxraRia.Common.Logging;
using IxraRia.Printer.External.Win.Models;
using IxraRia.Printer.External.Win.Services;
using ILogger = IxraRia.Common.Logging.ILogger;

#pragma warning disable CA1014

namespace IxraRia.Printer.External.Win;

internal sealed class XpsToPdfConverter(ICommandLineService commandLineService) : IXpsToPdfConverter
{
    private readonly ILogger _logger = LogManager.GetLogger();

    public XpsToPdfConversionOutcome Convert(
        string sourcePath,
        string targetPath,
        bool rasterizeAsImages,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // A missing source file or converter throws rather than returning Failed, so setup errors
        // stay separate from conversion failures.
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException($"File at '{sourcePath}' not found.");
        }

        var sourceSize = new FileInfo(sourcePath).Length;
        _logger.Info($"Converting XPS to PDF: '{sourcePath}' (Size: {sourceSize.FormatFileSize()}) -> '{targetPath}'.");

        var converterBaseDir = Path.GetDirectoryName(GetType().Assembly.Location);
        if (converterBaseDir is null)
        {
            throw new InvalidOperationException("Failed to determine convertor location.");
        }

        var converterExePath = Path.Combine(converterBaseDir, "XpsToPdf/LanneTecXpsToPdf.exe");
        if (!File.Exists(converterExePath))
        {
            throw new InvalidOperationException($"LanneTecXpsToPdf.exe converter at '{converterExePath}' does not exists.");
        }

        // The worker writes a JSON report to this path; the random suffix keeps concurrent workers apart.
        using var resultPathHolder = TempFileDisposable.CreateRandomTempFile();

        // Argument order is source, target, an optional --rasterize, then --out-report with the
        // report path. For example, without rasterizing the list is [source, target, --out-report,
        // reportPath].
        var args = new List<string>
        {
            sourcePath,
            targetPath
        };
        if (rasterizeAsImages)
        {
            args.Add("--rasterize");
        }

        args.Add("--out-report");
        args.Add(resultPathHolder.FilePath);

        bool succeeded;
        try
        {
            // Only TimeoutException maps to TimedOut; cancellation and any other exception
            // propagate to the caller.
            succeeded = commandLineService.Run(converterExePath, args, ProcessPriorityClass.BelowNormal, timeout, cancellationToken);
        }
        catch (TimeoutException exception)
        {
            // The PDF cannot be trusted to be complete: the converter may have been killed mid-write.
            _logger.Warn(exception, $"XPS to PDF conversion of '{sourcePath}' did not finish within '{timeout}' and was killed.");
            return XpsToPdfConversionOutcome.TimedOut;
        }

        // A false result from Run returns Failed without reading the report.
        if (!succeeded)
        {
            return XpsToPdfConversionOutcome.Failed;
        }

        LogConversionAnalytics(resultPathHolder.FilePath, rasterizeAsImages);
        return XpsToPdfConversionOutcome.Converted;
    }

    /// <summary>
    /// Records which repair strategy produced the output. Telemetry must never fail a conversion.
    /// </summary>
    private void LogConversionAnalytics(string reportPath, bool rasterizeAsImages)
    {
        try
        {
            var reportJson = File.ReadAllText(reportPath, Encoding.UTF8);
            // Only Strategy is read from the report; its Succeeded flag is not consulted here.
            var conversionResult = JsonConvert.DeserializeObject<XpsConversionResult>(reportJson);

            // When Service is null, nothing is logged.
            ApplicationAnalytics.Service?.LogXpsToPdfConversion(conversionResult.Strategy.ToString(), rasterizeAsImages);
        }
        catch (Exception exception)
        {
            _logger.Warn(exception, "Failed to log XPS to PDF conversion analytics.");
        }
    }
}
