/*
 * Holds a print-job folder path and a PDF output path, both fixed at construction; the
 * parameterless constructor takes them from application data settings.
 */
using IxraRia.Configuration;

namespace IxraRia.Printer.External.Win;

public sealed class PrintingConfiguration
{
    public PrintingConfiguration()
        : this(ApplicationInfo.IxraRiaData.AppDataPrintOutputDir,
            ApplicationInfo.IxraRiaData.AppDataPrintPdfDir)
    {
    }

    public PrintingConfiguration(string jobFolderPath, string pdfOutputPath)
    {
        JobFolderPath = jobFolderPath;
        PdfOutputPath = pdfOutputPath;
    }

    public string JobFolderPath { get; }
    public string PdfOutputPath { get; }
}
