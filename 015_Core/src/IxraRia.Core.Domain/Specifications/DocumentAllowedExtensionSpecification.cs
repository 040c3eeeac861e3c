/*
 * Screens a document by its name's extension against a fixed deny list and exposes a separate
 * allow list for callers to read. Check consults only the deny list, so an extension that appears
 * in neither set passes. Both sets compare case-insensitively, so ".EXE" matches ".exe". The
 * failure message embeds the extension that was found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using IxraRia.Common.Extensions;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Specifications.Base;

namespace IxraRia.Core.Domain.Specifications
{
    public class DocumentAllowedExtensionSpecification : ISpecification<IDocument>
    {
        /// <summary>
        /// Deny list used by Check. OrdinalIgnoreCase makes lookups ignore letter case, so ".Zip"
        /// and ".ZIP" are treated like ".zip".
        /// </summary>
        [Localizable(false)]
        private static readonly HashSet<string> ForbiddenExtensions = new (StringComparer.OrdinalIgnoreCase)
        {
            ".zst", ".zipx", ".zip", ".xpi", ".whl", ".war", ".tlz", ".tgz", ".tbz2", ".tar", ".shar", ".s7z", ".rar",
            ".pea", ".mar", ".iso", ".gz", ".epub", ".egg", ".dmg", ".deb", ".cpio", ".cab", ".ar", ".apk", ".a", ".7z",
            ".bat", ".exe", ".cmd", ".sh", ".php", ".php0", ".php1", ".php2", ".php3", ".php4", ".php5", ".php6", ".php7",
            ".php8", ".php9", ".pl", ".cgi", ".386", ".dll", ".com", ".torrent", ".js", ".app", ".jar", ".pif", ".vb",
            ".vbscript", ".asp", ".cer", ".csr", ".jsp", ".drv", ".sys", ".ade", ".adp", ".bas", ".chm", ".cpl", ".crt",
            ".csh", ".fxp", ".hlp", ".hta", ".inf", ".ins", ".isp", ".jse", ".htaccess", ".htpasswd", ".ksh", ".lnk", ".mdb",
            ".mde", ".mdt", ".mdw", ".msc", ".msi", ".msp", ".mst", ".ops", ".pcd", ".prg", ".reg", ".scr", ".sct", ".shb",
            ".shs", ".url", ".vbe", ".vbs", ".wsc", ".wsf", ".wsh", ".webm", ".mpg", ".mp2", ".mpeg", ".mpe", ".mpv", ".ogg",
            ".mp4", ".m4p", ".m4v", ".avi", ".wmv", ".mov", ".qt", ".flv", ".swf", ".avchd", ".mkv"
        };

        /// <summary>
        /// Never read by Check; it only feeds GetAllowedExtensions, so changing it does not change
        /// what Check accepts.
        /// </summary>
        [Localizable(false)]
        private static readonly HashSet<string> AllowedExtensions = new (StringComparer.OrdinalIgnoreCase)
        {
            ".pdf", ".doc", ".docx", ".txt", ".odt", ".xls", ".xlsx", ".xlsm", ".xlsb", ".csv", ".ods", ".ppt", ".pptx",
            ".jpeg", ".jpg", ".png", ".tiff", ".gif", ".eml", ".msg", ".xml", ".json", ".qbb", ".qbo", ".qbw", ".nd",
            ".tlg", ".qbm", ".qfx", ".iif", ".htm", ".html", ".sql", ".pages", ".dotx"
        };

        /// <summary>
        /// Returns a fresh list each call, so callers cannot alter the static set through it. Its
        /// order follows the HashSet's enumeration order, not necessarily the order written above.
        /// </summary>
        public IReadOnlyList<string> GetAllowedExtensions() => AllowedExtensions.ToList();

        public virtual SpecificationResult Check(IDocument entity)
        {
            // The extension is taken from the document's name, so renaming a file changes the
            // outcome of this check.
            var extension = entity.Name.GetExtension();

            // Passing is decided by absence from the deny list alone; for example ".pdf" and any
            // unlisted extension both return Ok.
            if (!ForbiddenExtensions.Contains(extension))
            {
                return SpecificationResult.Ok();
            }

            return SpecificationResult.Fail(string.Format(Localization.DocumentAllowedExtensionSpecification_Fail, extension));
        }
    }
}
