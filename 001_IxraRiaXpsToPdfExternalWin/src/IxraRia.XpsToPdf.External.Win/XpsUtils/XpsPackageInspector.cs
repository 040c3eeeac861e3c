/*
 * Summarizes an XPS package without rendering it by reading it as an OPC package. It takes the
 * flavour from the package-level relationships and counts FixedPage parts, embedded font parts and
 * ResourceDictionary elements that carry a Source attribute. It also gathers the distinct content
 * types and the job-level print ticket from the reader. ReadSummary walks every part once and
 * fills an XpsPackageSummary, whose ToString formats the counts for logs. Any exception during
 * inspection yields a fallback summary instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using IxraRia.XpsToPdf.External.Win.Logging;
using IxraRia.XpsToPdf.External.Win.Printing;

namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    /// <summary>
    /// Package-level XPS metadata used to decide conversion feasibility and diagnostics
    /// without rendering the pages.
    /// </summary>
    internal sealed class XpsPackageSummary
    {
        public XpsFlavour Flavour { get; set; }

        /// <summary>
        /// True if package contains references to external parts (like ResourceDictionary with resources).
        /// Such references are inlined by XpsResourceInliner before the package is rasterized.
        /// </summary>
        public bool HasExternalResources { get; set; }

        /// <summary>
        /// The number of FixedPage parts found in the package, not a paginated page count.
        /// </summary>
        public int PageCount { get; set; }

        public int EmbeddedFontCount { get; set; }

        public int ExternalResourceDictionaryCount { get; set; }

        /// <summary>
        /// Empty by default, so ToString can test Count without a null check; ReadSummary fills it
        /// with the distinct types, sorted case-insensitively.
        /// </summary>
        public IReadOnlyList<string> ContentTypes { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Null in the fallback summary that is returned when inspection fails.
        /// </summary>
        public PrintTicketSummary? PrintTicket { get; set; }

        /// <summary>
        /// Flavour, HasExternalResources and PrintTicket are left out; with no content types the
        /// result looks like "pages=2, embeddedFonts=1, externalResourceDictionaries=0".
        /// </summary>
        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("pages=").Append(PageCount);
            builder.Append(", embeddedFonts=").Append(EmbeddedFontCount);
            builder.Append(", externalResourceDictionaries=").Append(ExternalResourceDictionaryCount);
            if (ContentTypes.Count > 0)
            {
                builder.Append(", contentTypes=[").Append(string.Join("; ", ContentTypes)).Append(']');
            }

            return builder.ToString();
        }
    }

    internal static class XpsPackageInspector
    {
        private static readonly ILogger Logger = LogManager.GetLogger();

        // The XPS flavour is identified by the package-level relationships.
        private const string LegacyXpsFixedRepresentationRel =
            "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation";
        private const string OpenXpsFixedRepresentationRel =
            "http://schemas.openxps.org/oxps/v1.0/fixedrepresentation";

        public static XpsPackageSummary ReadSummary(string xpsPath)
        {
            try
            {
                // Opened read-only; the stream and the package are disposed before the summary is
                // returned or the fallback is built.
                using (var fileStream = File.Open(xpsPath, FileMode.Open, FileAccess.Read))
                using (var package = Package.Open(fileStream, FileMode.Open, FileAccess.Read))
                {
                    var flavour = DetectFlavour(package);
                    var pageCount = 0;
                    var embeddedFontCount = 0;
                    var externalResourceDictionaryCount = 0;
                    // Content types that differ only in case are kept once.
                    var contentTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // Every part's content type is recorded, but only FixedPage parts are parsed
                    // as XML; font parts are only counted, and other parts are never read.
                    foreach (var part in package.GetParts())
                    {
                        contentTypes.Add(part.ContentType);

                        if (IsFixedPage(part))
                        {
                            pageCount++;
                            // A page whose XML fails to parse throws into the catch below, which
                            // replaces the whole summary with the fallback.
                            externalResourceDictionaryCount += CountExternalResourceDictionaries(part);
                        }
                        else if (IsEmbeddedFont(part))
                        {
                            embeddedFontCount++;
                        }
                    }

                    // The success flag is ignored, and whatever the out value holds is stored as
                    // PrintTicket.
                    LegacyXpsPrintTicketReader.TryReadJobLevelPrintTicket(package, out var printTicket);

                    // HasExternalResources is derived from the count, so it is true only when some
                    // page has at least one Source attribute.
                    return new XpsPackageSummary
                    {
                        Flavour = flavour,
                        HasExternalResources = externalResourceDictionaryCount > 0,
                        PageCount = pageCount,
                        EmbeddedFontCount = embeddedFontCount,
                        ExternalResourceDictionaryCount = externalResourceDictionaryCount,
                        ContentTypes = contentTypes.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToArray(),
                        PrintTicket = printTicket,
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Failed to inspect XPS package '{xpsPath}'; using safe defaults (assume inlining is required).");
                // Unknown flavour and HasExternalResources set to true make callers treat the
                // package as needing inlining; the counts stay zero, ContentTypes stays empty and
                // PrintTicket stays null.
                return new XpsPackageSummary
                {
                    Flavour = XpsFlavour.Unknown,
                    HasExternalResources = true,
                };
            }
        }

        /// <summary>
        /// Relationships are checked in enumeration order with exact ordinal comparison, and the
        /// first legacy or OpenXPS fixed-representation type wins; when neither is present, the
        /// result is Unknown.
        /// </summary>
        private static XpsFlavour DetectFlavour(Package package)
        {
            foreach (var relationship in package.GetRelationships())
            {
                if (relationship.RelationshipType == LegacyXpsFixedRepresentationRel)
                {
                    return XpsFlavour.LegacyXps;
                }

                if (relationship.RelationshipType == OpenXpsFixedRepresentationRel)
                {
                    return XpsFlavour.OpenXps;
                }
            }

            return XpsFlavour.Unknown;
        }

        /// <summary>
        /// Part content types are compared against these case-insensitively.
        /// </summary>
        private const string FixedPageContentType = "application/vnd.ms-package.xps-fixedpage+xml";
        private const string OpenTypeFontContentType = "application/vnd.ms-opentype";
        private const string ObfuscatedOpenTypeFontContentType = "application/vnd.ms-package.obfuscated-opentype";

        private static bool IsFixedPage(PackagePart part)
        {
            return string.Equals(part.ContentType, FixedPageContentType, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsEmbeddedFont(PackagePart part)
        {
            return string.Equals(part.ContentType, OpenTypeFontContentType, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(part.ContentType, ObfuscatedOpenTypeFontContentType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts the ResourceDictionary elements of a FixedPage that reference external parts through a Source attribute.
        ///
        /// <para>
        /// These references are inlined into the XPS file by <see cref="XpsResourceInliner"/>
        /// before the package is rasterized.
        /// </para>
        /// 
        /// <example>
        /// This ResourceDictionary does not have external references since Source param is absent:
        /// <code>
        /// &lt;Canvas&gt;
        ///   &lt;Canvas.Resources&gt;
        ///     &lt;ResourceDictionary&gt;
        ///       &lt;ResourceDictionary.MergedDictionaries/&gt;
        ///     &lt;/ResourceDictionary&gt;
        ///   &lt;/Canvas.Resources&gt;
        /// &lt;/Canvas&gt;
        /// </code>
        /// This ResourceDictionary has external references since resources are merged from other files:
        /// <code>
        /// &lt;Canvas&gt;
        ///   &lt;Canvas.Resources&gt;
        ///     &lt;ResourceDictionary&gt;
        ///       &lt;ResourceDictionary.MergedDictionaries&gt;
        ///         &lt;ResourceDictionary Source="123.fdc"/&gt;
        ///         &lt;ResourceDictionary Source="456.fdc"/&gt;
        ///         &lt;ResourceDictionary Source="789.fdc"/&gt;
        ///       &lt;/ResourceDictionary.MergedDictionaries&gt;
        ///     &lt;/ResourceDictionary&gt;
        ///   &lt;/Canvas.Resources&gt;
        /// &lt;/Canvas&gt;
        /// </code>
        /// </example>
        /// </summary>
        private static int CountExternalResourceDictionaries(PackagePart fpagePart)
        {
            var document = fpagePart.ReadAsXDocument();
            // Elements are looked up in the root's default namespace, so a ResourceDictionary in
            // any other namespace is not counted, and a document without a root counts nothing.
            XNamespace ns = document.Root?.GetDefaultNamespace() ?? XNamespace.None;
            // Only the presence of Source matters, even when its value is empty; in the second
            // example above the three Source children count 3, and their parent, which has no
            // Source, counts nothing.
            return document.Descendants(ns + "ResourceDictionary")
                .Count(e => e.Attribute("Source") is not null);
        }
    }
}
