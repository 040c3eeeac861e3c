/*
 * Finds the job-level print ticket of an opened XPS package by following the package-level
 * fixedrepresentation relationship to the FixedDocumentSequence part, then that part's printticket
 * relationship, and loads the ticket XML with DTD processing ignored. Parse reads the top-level
 * psf:Feature and psf:ParameterInit elements into a PrintTicketSummary. Each name attribute is
 * resolved as a QName against the ticket's own namespace declarations, so the prefixes used on
 * disk do not matter. Only the first relationship of each type is followed, and any exception
 * along the way is logged and reported as false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using IxraRia.XpsToPdf.External.Win.Logging;
using IxraRia.XpsToPdf.External.Win.Printing;

namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    /// <summary>
    /// Reads the job-level XPS print ticket (<c>PrintTicket.xml</c> reachable from the
    /// <c>fixedrepresentation</c> relationship on the package root) and extracts the
    /// driver name and feature/option selections.
    /// </summary>
    [SuppressMessage(
        "Design",
        "CA1031",
        Justification = "We log any print-ticket failure but do not want to rethrow it out of conversion.")]
    internal static class LegacyXpsPrintTicketReader
    {
        // RelationshipTypes required by the XPS spec (ECMA-388 / MS-XPS).
        private const string LegacyXpsPrintTicketRel = "http://schemas.microsoft.com/xps/2005/06/printticket";
        /// <summary>
        /// Package-level relationship type whose target is the FixedDocumentSequence part; the
        /// print ticket relationship hangs off that part.
        /// </summary>
        private const string LegacyXpsFixedRepresentationRel = "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation";

        private const string OemDriverPtPrefix = "http://schemas.microsoft.com/windows/printing/oemdriverpt/";

        /// <summary>
        /// Print Schema framework namespace: the Feature, Option, ScoredProperty, ParameterInit and
        /// Value elements are matched in it.
        /// </summary>
        private static readonly XNamespace PsfNs =
            "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";

        /// <summary>
        /// Print Schema keywords namespace: resolved feature, property and parameter names are
        /// compared against names in it.
        /// </summary>
        private static readonly XNamespace PskNs =
            "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords";
        private static readonly ILogger Logger = LogManager.GetLogger();

        /// <summary>
        /// Attempts to read the job-level print ticket from an already opened XPS package.
        /// Returns false when no ticket is present or cannot be parsed; never throws on malformed input.
        /// </summary>
        public static bool TryReadJobLevelPrintTicket(
            Package package,
            [NotNullWhen(true)] out PrintTicketSummary? printTicketSummary)
        {
            // Set first so the out value is null on every false return, including the exception
            // path.
            printTicketSummary = null;
            try
            {
                var fixedDocSeq = ResolveFixedDocumentSequence(package);
                if (fixedDocSeq == null)
                    return false;

                var ticketPart = ResolvePrintTicket(package, fixedDocSeq);
                if (ticketPart == null)
                    return false;

                var xml = ticketPart.ReadAsXDocument();
                printTicketSummary = Parse(xml);
                // True only when Parse produced a summary; Parse returns null when the document
                // has no root element.
                return printTicketSummary != null;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to read job-level XPS print ticket.");
                return false;
            }
        }

        /// <summary>
        /// Per OPC and MS-XPS: package-level relationships live in <c>/_rels/.rels</c> and are resolved
        /// relative to the <c>/</c> base URI. The FixedDocumentSequence part is the
        /// target of the relationship whose type is the standard XPS
        /// <c>fixedrepresentation</c> RelationshipType.
        /// </summary>
        private static PackagePart? ResolveFixedDocumentSequence(Package package)
        {
            var packageRel = package.GetRelationships()
                .FirstOrDefault(r => r.RelationshipType == LegacyXpsFixedRepresentationRel);
            if (packageRel == null)
                return null;

            // Base URI for package-level relationships is the package root "/" (per OPC).
            var packageBase = new Uri("/", UriKind.Relative);
            // A relative target such as "FixedDocSeq.fdseq" resolves against "/" to the part URI
            // "/FixedDocSeq.fdseq".
            var fdsUri = PackUriHelper.ResolvePartUri(packageBase, packageRel.TargetUri);
            // A relationship pointing at an absent part yields null instead of calling GetPart on
            // a missing part.
            if (!package.PartExists(fdsUri))
                return null;
            return package.GetPart(fdsUri);
        }

        private static PackagePart? ResolvePrintTicket(Package package, PackagePart owner)
        {
            var ticketRel = owner.GetRelationships()
                .FirstOrDefault(r => r.RelationshipType == LegacyXpsPrintTicketRel);
            if (ticketRel == null)
                return null;

            // Unlike the package-level lookup, the target resolves relative to the owning part, so
            // "Metadata/Job_PT.xml" from "/FixedDocSeq.fdseq" becomes "/Metadata/Job_PT.xml".
            var ticketUri = PackUriHelper.ResolvePartUri(owner.Uri, ticketRel.TargetUri);
            if (!package.PartExists(ticketUri))
                return null;
            return package.GetPart(ticketUri);
        }

        private static PrintTicketSummary? Parse(XDocument doc)
        {
            var root = doc.Root;
            if (root == null)
                return null;

            var driver = ExtractPrinterDriver(root);
            // Only PrinterDriver is set up front; the other fields are filled as matching features
            // appear, so a ticket with none of them still yields a summary.
            var summary = new PrintTicketSummary { PrinterDriver = driver };

            // Feature names are resolved against the ticket's own prefix bindings,
            // regardless of what prefix the on-disk ticket uses.
            foreach (var feature in root.Elements(PsfNs + "Feature"))
            {
                // Features whose name is missing, empty or uses an undeclared prefix are skipped.
                var featureName = ResolveQName(feature, (string?)feature.Attribute("name"));
                if (featureName == null)
                    continue;

                // Only the first Option of a feature is read; without one, optionName and the
                // scored integers are null.
                var option = feature.Element(PsfNs + "Option");
                // Keeps just the local part, so an option named "psk:ISOA4" is stored as "ISOA4".
                var optionName = LocalName(ResolveQName(option, (string?)option?.Attribute("name")));

                // XName equality compares namespace and local name together; features not listed
                // here are ignored, and a repeated feature overwrites the earlier values.
                if (featureName == PskNs + "PageMediaSize")
                {
                    summary.MediaSize                 = optionName;
                    // Each value comes from the first matching ScoredProperty under the chosen
                    // option and is null when absent or not an integer.
                    summary.MediaSizeWidthMicrons     = ReadScoredInteger(option, PskNs + "MediaSizeWidth");
                    summary.MediaSizeHeightMicrons    = ReadScoredInteger(option, PskNs + "MediaSizeHeight");
                }
                else if (featureName == PskNs + "PageOrientation")
                {
                    summary.Orientation = optionName;
                }
                else if (featureName == PskNs + "PageOutputColor")
                {
                    summary.OutputColor          = optionName;
                    summary.DeviceBitsPerPixel   = ReadScoredInteger(option, PskNs + "DeviceBitsPerPixel");
                }
                else if (featureName == PskNs + "PageResolution")
                {
                    summary.Resolution      = optionName;
                    summary.ResolutionDpiX  = ReadScoredInteger(option, PskNs + "ResolutionX");
                    summary.ResolutionDpiY  = ReadScoredInteger(option, PskNs + "ResolutionY");
                }
                else if (featureName == PskNs + "DocumentCollate")
                {
                    summary.Collate = optionName;
                }
                else if (featureName == PskNs + "PageDeviceFontSubstitution")
                {
                    summary.FontSubstitution = optionName;
                }
                else if (featureName == PskNs + "PageICMRenderingIntent")
                {
                    summary.RenderingIntent = optionName;
                }
                else if (featureName == PskNs + "PageColorManagement")
                {
                    summary.ColorManagement = optionName;
                }
            }

            foreach (var param in root.Elements(PsfNs + "ParameterInit"))
            {
                var paramName = ResolveQName(param, (string?)param.Attribute("name"));
                // Only the JobCopiesAllDocuments parameter is used; other ParameterInit elements
                // are skipped.
                if (paramName == PskNs + "JobCopiesAllDocuments")
                {
                    var valueElement = param.Element(PsfNs + "Value");
                    // A missing Value element or non-integer text leaves Copies null.
                    summary.Copies = ParseInt(valueElement?.Value);
                }
            }

            return summary;
        }

        private static string? ExtractPrinterDriver(XElement root)
        {
            // Scan namespace declarations on the root element for the OEM driver
            // prefix and strip the trailing "/".
            foreach (var attr in root.Attributes())
            {
                // Only xmlns declarations on the root element are scanned, in attribute order, and
                // the first one with the OEM driver prefix wins.
                if (!attr.IsNamespaceDeclaration)
                    continue;
                var value = attr.Value;
                // The prefix comparison ignores case; a declaration ending in "SomeDriver/" yields
                // "SomeDriver".
                if (value.StartsWith(OemDriverPtPrefix, StringComparison.OrdinalIgnoreCase))
                    return value.Substring(OemDriverPtPrefix.Length).TrimEnd('/');
            }
            return null;
        }

        private static int? ReadScoredInteger(XElement? option, XName propertyName)
        {
            if (option == null)
                return null;
            // Each ScoredProperty name is resolved in that element's own namespace scope before
            // comparison; only the first match is read.
            var scored = option.Elements(PsfNs + "ScoredProperty")
                .FirstOrDefault(e => ResolveQName(e, (string?)e.Attribute("name")) == propertyName);
            var valueElement = scored?.Element(PsfNs + "Value");
            return ParseInt(valueElement?.Value);
        }

        /// <summary>
        /// Accepts an optional sign and surrounding whitespace in invariant culture; null, empty,
        /// decimal text such as "21.5" and values beyond int range give null.
        /// </summary>
        private static int? ParseInt(string? text) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? (int?)v : null;

        /// <summary>
        /// Resolves a possibly-prefixed QName against the ticket's namespace bindings.
        /// </summary>
        private static XName? ResolveQName(XElement? scope, string? qname)
        {
            // A null scope (such as a feature with no Option) or an empty name gives null, which
            // callers treat as not found.
            if (scope == null || qname == null || qname.Length == 0)
                return null;

            var colon = qname.IndexOf(':');
            if (colon < 0)
            {
                // No prefix — use the default namespace if one is in scope.
                var defaultNs = scope.GetDefaultNamespace();
                // With no default namespace in scope, GetDefaultNamespace returns XNamespace.None,
                // so the name lands in no namespace and matches no keyword.
                return defaultNs + qname;
            }

            var prefix = qname.Substring(0, colon);
            var local  = qname.Substring(colon + 1);
            // Splits at the first colon; an undeclared prefix makes GetNamespaceOfPrefix return
            // null, so the whole name resolves to null.
            var ns     = scope.GetNamespaceOfPrefix(prefix);
            return ns == null ? null : ns + local;
        }

        private static string? LocalName(XName? name) => name?.LocalName;
    }
}
