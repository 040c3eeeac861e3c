/*
 * Classifies tree nodes and file paths as temporary by name patterns. These cover leading dots,
 * Office lock and safe-save names, browser partial-download extensions, tax backup extensions, and
 * generic markers such as "~", ".tmp", ".swp" and ".lck". Directories match on a leading dot or on
 * an ".sb-" fragment in the name. The checks short-circuit in a fixed order, so the first match
 * decides.
 */
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services;

public class TempFileChecker
{
    // Browsers keep a download in flight under one of these extensions until it finishes.
    // Matched on the exact (lower-cased) extension.
    private static readonly HashSet<string> BrowserTempExtensions = new()
    {
        ".download",
        ".crdownload",
        ".opdownload",
        ".part",
    };

    private ILogger _logger = LogManager.GetLogger();

    public bool IsTemp(IFileNode node)
    {
        // Any node that is not a DirectoryNode is cast to DocumentNode, so a node of another type
        // throws InvalidCastException.
        return node is DirectoryNode directory ? IsTempFolder(directory) : IsTempFile((DocumentNode)node);
    }

    public bool IsTempFile(DocumentNode document)
    {
        var path = document.Path;
        // The hidden check uses the node name; the other checks take the full path, and most of
        // them reduce it to the file name.
        return IsHiddenFile(document) || IsTempFilePath(path);
    }

    public bool IsTempFilePath(string filePath)
    {
        if (IsTempOfficeFile(filePath) || IsTempPdfFile(filePath) ||
            IsTempAcrobatReaderFile(filePath) || IsTempBrowserFile(filePath) ||
            IsTempTaxSoftwareFile(filePath))
            return true;

        // The generic checks run last. Example: "~abc" passes every earlier check and is caught
        // here by its "~" prefix.
        return IsGeneralTempFile(filePath);
    }

    public bool IsTempFolder(DirectoryNode directory)
    {
        // Contains(string) is ordinal and case-sensitive, so a name containing ".SB-" does not
        // match.
        return IsHiddenFolder(directory) ||
               directory.Name.Contains(".sb-") ||
               directory.Name.Contains("docx.sb-") ||
               directory.Name.Contains("doc.sb-") ||
               directory.Name.Contains("xlsx.sb-") ||
               directory.Name.Contains("xls.sb-");
    }

    public bool IsHiddenFile(DocumentNode docNode)
    {
        // Example: ".gitignore" counts as hidden, while "a.gitignore" does not.
        return docNode.Name.StartsWith(".");
    }

    public bool IsHiddenFolder(DirectoryNode docNode)
    {
        return docNode.Name.StartsWith(".");
    }

    private static bool IsTempOfficeFile(string filePath)
    {
        filePath.ThrowIfEmpty(nameof(filePath));

        var fileName = Path.GetFileName(filePath);

        // Office safe-save writes the new content to a temporary sibling first.
        if (IsExcelSafeSaveTempName(fileName))
            return true;

        // '~$' covers Word (~$file.doc), Excel (~$file.xls) and PowerPoint (~$file.pptx) alike.
        if (fileName.StartsWith("~$"))
            return true;

        if (fileName.StartsWith("~WRL") ||
            fileName.StartsWith("~RDT") ||
            fileName.StartsWith("~RD") ||
            fileName.StartsWith("~RDLOCK"))
            return true;

        if (fileName.Contains(".sb-"))
            return true;

        // Lowering makes the switch case-insensitive: "Book.BAK" matches ".bak".
        switch (Path.GetExtension(filePath).ToLower())
        {
            case ".tmp":
            case ".mactf":
            case ".bak":
            case ".xlk":
                return true;
        }

        return false;
    }

    // Office's safe-save sibling is named with eight hex digits and no extension.
    private static bool IsExcelSafeSaveTempName(string fileName)
    {
        // Any extension disqualifies the name, so "0A1B2C3D.tmp" is not caught here; the ".tmp"
        // checks catch it instead.
        if (!string.IsNullOrEmpty(Path.GetExtension(fileName)))
            return false;

        // Example: "0A1b2C3d" is eight ASCII hex digits of either case and matches, while
        // "0A1B2C3" (seven characters) and "0A1B2C3G" do not.
        return fileName.Length == 8 && fileName.All(char.IsAsciiHexDigit);
    }

    private static bool IsTempPdfFile(string filePath)
    {
        filePath.ThrowIfEmpty(nameof(filePath));

        var fileName = Path.GetFileName(filePath);
        // This matches any name ending in ".tmp", in any case, whatever the file type, e.g.
        // "scan.pdf.TMP".
        if (fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    private static bool IsTempAcrobatReaderFile(string filePath)
    {
        filePath.ThrowIfEmpty(nameof(filePath));

        var fileName = Path.GetFileName(filePath);
        // ".~" lock files
        if (fileName.StartsWith(".~"))
            return true;

        return false;
    }

    private static bool IsTempBrowserFile(string filePath)
    {
        filePath.ThrowIfEmpty(nameof(filePath));

        // The extension is lowered to match the lower-case set entries: "video.CRDOWNLOAD" has the
        // extension ".crdownload".
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (BrowserTempExtensions.Contains(extension))
            return true;

        return false;
    }

    private static bool IsTempTaxSoftwareFile(string filePath)
    {
        filePath.ThrowIfEmpty(nameof(filePath));
        // Tax software backup archives.
        var extension = Path.GetExtension(filePath);
        // Path.GetExtension returns only the last extension, so "return.taxbak" matches but
        // "return.taxbak.zip" does not.
        return extension.Equals(".taxbak", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGeneralTempFile(string filePath)
    {
        filePath.ThrowIfEmpty(nameof(filePath));
        var fileName = Path.GetFileName(filePath);
        // The "~" prefix test is case-sensitive and catches any tilde name that the Office
        // prefixes did not.
        if (fileName.StartsWith("~") ||
            fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
            fileName.EndsWith(".swp", StringComparison.OrdinalIgnoreCase) ||
            fileName.EndsWith(".lck", StringComparison.OrdinalIgnoreCase))
            return true;

        if (HasStampedTempExtension(fileName))
            return true;

        if (GeneralWinTempFile(fileName))
            return true;
        return false;
    }

    /// <summary>
    /// Path.GetExtension keeps everything after the last dot, spaces included: "a.tmp 1" has the
    /// extension ".tmp 1" and matches.
    /// </summary>
    private static bool HasStampedTempExtension(string fileName)
    {
        // Extensions like ".tmp <tag>" are treated as ordinary ".tmp" temp files.
        return Path.GetExtension(fileName).StartsWith(".tmp ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is an ordinal, case-sensitive substring match anywhere in the name, e.g. "data.~tmp42".
    /// </summary>
    private static bool GeneralWinTempFile(string fileName)
    {
        // ".~tmp" stamped temp files.
        return fileName.Contains(".~tmp");
    }
}
