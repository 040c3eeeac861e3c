/*
 * Classifies a .docx, .xlsx or .pdf file as corrupted, intact or indeterminate by opening it
 * read-only with the Open XML SDK or PdfSharp. CheckDocument picks the parser from the document
 * name's extension and hands off to CheckOfficeDocument or CheckPdfDocument. Each of these maps
 * its own exceptions: a parser rejection or FormatException means corrupted, and any other
 * exception means indeterminate.
 */
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using IxraRia.Common.Attributes;
using IxraRia.Common.Logging;

namespace IxraRia.Common;
public class FileCorruptionChecker
{
    [Safe]
    public CheckResult CheckDocument(string filePath)
    {
        // Uses the path itself as the name, so the file's own extension picks the parser.
        return CheckDocument(filePath, filePath);
    }
    [Safe]
    public CheckResult CheckDocument(string filePath, string documentName)
    {
        try
        {
            // The extension comes from documentName, not filePath, so content at a path without
            // the matching extension can still be checked.
            if (HasExtension(documentName, ".docx") || HasExtension(documentName, ".xlsx"))
                return CheckOfficeDocument(filePath, HasExtension(documentName, ".xlsx"));
            else if (HasExtension(documentName, ".pdf"))
                return CheckPdfDocument(filePath);
            else
                return new CheckResult
                {
                    FilePath = filePath,
                    IsCorrupted = false,
                    IsIndeterminate = true,
                    Message = "File format is not supported."
                };
        }
        catch (FormatException ex)
        {
            // The inner checks catch their own exceptions, so these handlers cover the dispatch
            // itself. For example, a null documentName fails in EndsWith and ends up
            // indeterminate.
            return new CheckResult
            {
                FilePath = filePath,
                IsCorrupted = true,
                IsIndeterminate = false,
                Message = ex.Message + " " + ex.GetType().Name
            };
        }
        catch (Exception ex)
        {
            return new CheckResult
            {
                FilePath = filePath,
                IsCorrupted = false,
                IsIndeterminate = true,
                Message = "Error checking file: " + ex.Message + " " + ex.GetType().Name
            };
        }
    }
    /// <summary>
    /// Treats the file as a spreadsheet only for a .xlsx path. Any other extension is opened as a
    /// Word document.
    /// </summary>
    [Safe]
    public CheckResult CheckOfficeDocument(string filePath) =>
        CheckOfficeDocument(filePath, HasExtension(filePath, ".xlsx"));

    private CheckResult CheckOfficeDocument(string filePath, bool isSpreadsheet)
    {
        try
        {
            FileInfo fileInfo = new(filePath);
            // An empty file is reported as not corrupted without being opened.
            if (fileInfo.Length == 0)
            {
                return new()
                {
                    FilePath = filePath,
                    IsCorrupted = false,
                    IsIndeterminate = false,
                    Message = "File is not corrupted."
                };
            }
            using FileStream fileStream = File.OpenRead(filePath);
            using OpenXmlPackage doc = isSpreadsheet
                ? (OpenXmlPackage)SpreadsheetDocument.Open(fileStream, false)
                : WordprocessingDocument.Open(fileStream, false);
            // Reaching here means the SDK accepted the package. The using declarations dispose the
            // package and the stream on return.
            return new()
            {
                FilePath = filePath,
                IsCorrupted = false,
                IsIndeterminate = false,
                Message = "File is not corrupted."
            };
        }
        catch (OpenXmlPackageException ex)
        {
            return new()
            {
                FilePath = filePath,
                IsCorrupted = true,
                IsIndeterminate = false,
                Message = ex.Message + " " + ex.GetType().Name
            };
        }
        catch (FormatException ex)
        {
            return new()
            {
                FilePath = filePath,
                IsCorrupted = true,
                IsIndeterminate = false,
                Message = ex.Message + " " + ex.GetType().Name
            };
        }
        catch (Exception ex)
        {
            // Other failures, such as a missing or locked file, say nothing about the content, so
            // the result is indeterminate rather than corrupted.
            return new()
            {
                FilePath = filePath,
                IsCorrupted = false,
                IsIndeterminate = true,
                Message = "Error reading file: " + ex.Message + " " + ex.GetType().Name
            };
        }
    }

    [Safe]
    public CheckResult CheckPdfDocument(string filePath)
    {
        try
        {
            using PdfDocument document = PdfReader.Open(filePath, PdfDocumentOpenMode.ReadOnly);
            return new()
            {
                FilePath = filePath,
                IsCorrupted = false,
                IsIndeterminate = false,
                Message = "File is not corrupted."
            };
        }
        catch (PdfReaderException ex)
        {
            // PdfReaderException and FormatException mark the PDF as corrupted. Other exceptions
            // fall to the indeterminate handler below.
            return new()
            {
                FilePath = filePath,
                IsCorrupted = true,
                IsIndeterminate = false,
                Message = ex.Message + " " + ex.GetType().Name
            };
        }
        catch (FormatException ex)
        {
            return new()
            {
                FilePath = filePath,
                IsCorrupted = true,
                IsIndeterminate = false,
                Message = ex.Message + " " + ex.GetType().Name
            };
        }
        catch (Exception ex)
        {
            return new()
            {
                FilePath = filePath,
                IsCorrupted = false,
                IsIndeterminate = true,
                Message = "Error reading file: " + ex.Message + " " + ex.GetType().Name
            };
        }
    }

    /// <summary>
    /// Ordinal, case-insensitive suffix test, so "Report.DOCX" matches ".docx".
    /// </summary>
    private static bool HasExtension(string documentName, string extension) => 
        documentName.EndsWith(extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This class sets one of three outcomes: IsCorrupted true, IsIndeterminate true, or both false
    /// for an intact or empty file. When an exception was caught, Message carries its text and type
    /// name.
    /// </summary>
    public record CheckResult
    {
        public required string FilePath { get; set; }
        public bool IsCorrupted { get; set; }
        public bool IsIndeterminate { get; set; }
        public required string Message { get; set; }
    }
}
