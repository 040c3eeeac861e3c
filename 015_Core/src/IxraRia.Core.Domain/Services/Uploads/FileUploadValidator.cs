/*
 * Checks an upload's name and size before it is accepted, returning a result with one error type
 * instead of throwing. The checks run in a fixed order: empty, then too large, then blocked
 * extension. A file that breaks several rules is therefore reported by the first one only.
 */
using System.IO;

namespace IxraRia.Core.Domain.Services.Uploads;

public class FileUploadValidator
{
    /// <summary>
    /// 200 MiB, which is 209,715,200 bytes.
    /// </summary>
    private const long MaxFileSize = 200 * 1024 * 1024;

    /// <summary>
    /// Entries have no leading dot and match case-insensitively, so "Setup.EXE" is blocked.
    /// </summary>
    private static readonly HashSet<string> BlockedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "zst", "zipx", "zip", "xpi", "whl", "war", "tlz", "tgz", "tbz2", "tar", "shar", "s7z",
        "rar", "pea", "mar", "iso", "gz", "epub", "egg", "dmg", "deb", "cpio", "cab", "ar", "apk",
        "a", "7z", "bat", "exe", "cmd", "sh", "php", "php0", "php1", "php2", "php3", "php4", "php5",
        "php6", "php7", "php8", "php9", "pl", "cgi", "386", "dll", "com", "torrent", "js", "app",
        "jar", "pif", "vb", "vbscript", "asp", "cer", "csr", "jsp", "drv", "sys", "ade", "adp", "bas",
        "chm", "cpl", "crt", "csh", "fxp", "hlp", "hta", "inf", "ins", "isp", "jse", "htaccess",
        "htpasswd", "ksh", "lnk", "mdb", "mde", "mdt", "mdw", "msc", "msi", "msp", "mst", "ops", "pcd",
        "prg", "reg", "scr", "sct", "shb", "shs", "url", "vbe", "vbs", "wsc", "wsf", "wsh", "webm",
        "mpg", "mp2", "mpeg", "mpe", "mpv", "ogg", "mp4", "m4p", "m4v", "avi", "wmv", "mov", "qt",
        "flv", "swf", "avchd", "mkv"
    };

    /// <summary>
    /// Built only through Success and Failed, so IsValid is true exactly when ErrorType is None.
    /// </summary>
    public class ValidationResult
    {
        private ValidationResult(bool isValid, ValidationErrorType errorType)
        {
            IsValid = isValid;
            ErrorType = errorType;
        }

        public bool IsValid { get; }
        public ValidationErrorType ErrorType { get; }

        public static ValidationResult Success() => new(true, ValidationErrorType.None);

        public static ValidationResult Failed(ValidationErrorType errorType) => new(false, errorType);
    }

    public enum ValidationErrorType
    {
        None,
        FileTooLarge,
        UnsupportedFormat,
        EmptyFile
    }

    public ValidationResult Validate(string fileName, long fileSize)
    {
        if (fileSize == 0)
        {
            return ValidationResult.Failed(ValidationErrorType.EmptyFile);
        }

        // The comparison is strict, so a file of exactly MaxFileSize bytes is accepted.
        if (fileSize > MaxFileSize)
        {
            return ValidationResult.Failed(ValidationErrorType.FileTooLarge);
        }

        // Only the last extension counts: "a.tar.gz" gives "gz", which is blocked. A name with no
        // extension gives an empty string, which is not in the set and passes.
        var extension = Path.GetExtension(fileName).TrimStart('.');

        if (BlockedExtensions.Contains(extension))
        {
            return ValidationResult.Failed(ValidationErrorType.UnsupportedFormat);
        }

        return ValidationResult.Success();
    }
}
