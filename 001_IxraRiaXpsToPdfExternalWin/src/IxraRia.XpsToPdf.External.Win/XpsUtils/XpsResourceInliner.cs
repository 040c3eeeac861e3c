using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using IxraRia.XpsToPdf.External.Win.Logging;
using IxraRia.XpsToPdf.External.Win.Utils;

namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    /// <summary>
    /// Inlines resource dictionaries referenced through <c>&lt;ResourceDictionary Source="..."/&gt;</c> into the
    /// FixedPage parts of an XPS package.
    ///
    /// <para>
    /// Each referenced dictionary part is read once, its root element is copied in place of every
    /// reference to it, and the root's attributes are removed before splicing. A namespace used for
    /// resource keys is declared on the page root under the prefix "x". All other parts are copied unchanged.
    /// </para>
    ///
    /// <para>
    /// References that cannot be resolved are logged and left in place.
    /// </para>
    /// </summary>
    internal sealed class XpsResourceInliner: IXpsResourceInliner
    {
        private static readonly ILogger Logger = LogManager.GetLogger();
        
        private const string FixedPageContentType = "application/vnd.ms-package.xps-fixedpage+xml";
        /// <summary>
        /// The prefix under which the key namespace is declared on every rewritten page root.
        /// </summary>
        private const string KeyNamespacePrefix = "x";
        private const string KeyNamespaceSuffix = "/resourcedictionary-key";

        /// <summary>
        /// Creates the package at destinationXpsPath, replacing any existing file; on any failure
        /// the output is deleted and the original exception rethrown.
        /// </summary>
        public void Inline(string sourceXpsPath, string destinationXpsPath)
        {
            // Default thresholds apply: a warning past 10 seconds or past 100 MiB of working set
            // growth.
            using var _ = PerformanceWatcher.Measure(nameof(XpsResourceInliner) + "." + nameof(Inline));

            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                // The packages are closed before the summary is logged, so closing time is measured separately.
                InlineResult result;
                TimeSpan writtenParts, closedPackage;
                // FileShare.Read lets other readers open the source while it is copied.
                using (var sourceStream = File.Open(sourceXpsPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var source = Package.Open(sourceStream, FileMode.Open, FileAccess.Read))
                using (var destinationStream = File.Open(destinationXpsPath, FileMode.Create, FileAccess.ReadWrite))
                using (var destination = Package.Open(destinationStream, FileMode.Create, FileAccess.ReadWrite))
                {
                    result = CopyWithResourcesInlined(source, destination);
                    // Taken inside the using block, before disposal flushes and closes the
                    // packages; e.g. 2 s here and 5 s after the block give 3 s for closing.
                    writtenParts = stopwatch.Elapsed;
                    Logger.Info($"Wrote {result.PartCount} part(s) in {writtenParts}; closing the package...");
                }
                closedPackage = stopwatch.Elapsed - writtenParts;

                // If an exception happens before this line, the catch block removes whatever was written.
                Logger.Info($"Inlined {result.SplicedCount} ResourceDictionary reference(s) across " +
                    $"{result.RewrittenPageCount} fpage(s) of {result.PartCount} part(s); parts written in {writtenParts}, package closed in {closedPackage}.");
            }
            catch
            {
                Logger.Info($"Inlining failed after {stopwatch.Elapsed}.");
                // Both packages are already disposed when this runs, so the output file is no
                // longer held open by this method.
                if (File.Exists(destinationXpsPath))
                {
                    // A failed cleanup is only logged, so the caller still sees the original
                    // exception.
                    try { File.Delete(destinationXpsPath); }
                    catch (Exception cleanupEx) { Logger.Debug($"Could not delete the partially-written package at '{destinationXpsPath}': {cleanupEx.Message}"); }
                }
                throw;
            }
        }

        private static InlineResult CopyWithResourcesInlined(Package source, Package destination)
        {
            // Ids are kept so anything that refers to a relationship by Id still matches in the
            // output.
            foreach (var relationship in source.GetRelationships())
            {
                destination.CreateRelationship(relationship.TargetUri, relationship.TargetMode, relationship.RelationshipType, relationship.Id);
            }

            // Keyed by dictionary part Uri, so a dictionary referenced from many pages is parsed
            // once per Inline call.
            var dictionaries = new Dictionary<Uri, XElement>();       // memoize results across fpages
            var result = new InlineResult();

            foreach (var sourcePart in source.GetParts())
            {
                // Relationship parts are recreated through CreateRelationship, so they are skipped here.
                if (PackUriHelper.IsRelationshipPartUri(sourcePart.Uri))
                {
                    continue;
                }

                // Uri, content type and compression option are kept; the part's relationships are
                // created before its content is written.
                var destinationPart = destination.CreatePart(sourcePart.Uri, sourcePart.ContentType, sourcePart.CompressionOption)
                    ?? throw new InvalidOperationException($"Package.CreatePart returned null for part '{sourcePart.Uri}'.");
                foreach (var relationship in sourcePart.GetRelationships())
                {
                    destinationPart.CreateRelationship(relationship.TargetUri, relationship.TargetMode, relationship.RelationshipType, relationship.Id);
                }
                ++result.PartCount;

                // Dictionary parts are not fixed pages, so they are still copied as ordinary parts
                // and remain next to their inlined copies.
                var splicedPage = IsFixedPage(sourcePart) ? InlineResourcesIn(sourcePart, source, dictionaries) : null;
                if (splicedPage != null)
                {
                    WriteXml(destinationPart, splicedPage.Document);
                    result.SplicedCount += splicedPage.SplicedCount;
                    ++result.RewrittenPageCount;
                }
                else
                {
                    // Pages with nothing spliced are copied byte for byte rather than
                    // re-serialized.
                    CopyContent(sourcePart, destinationPart);
                }
            }

            return result;
        }

        private static bool IsFixedPage(PackagePart part)
        {
            return string.Equals(part.ContentType, FixedPageContentType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads a FixedPage, returning null when it holds no external ResourceDictionary reference.
        /// Otherwise replaces each one with a copy of the target dictionary's root element.
        /// </summary>
        private static SplicedPage? InlineResourcesIn(PackagePart fpagePart, Package package, Dictionary<Uri, XElement> dictionaries)
        {
            var document = fpagePart.ReadAsXDocument();
            var pageRoot = document.Root;
            if (pageRoot is null)
            {
                return null;
            }

            var ns = pageRoot.GetDefaultNamespace();
            // Materialized before the loop because ReplaceWith changes the tree that Descendants
            // would still be walking. Since the list is built once, Source references inside
            // spliced content are not followed.
            var sourced = document.Descendants(ns + "ResourceDictionary").Where(e => e.Attribute("Source") is not null).ToList();
            if (sourced.Count == 0)
            {
                return null;
            }

            var spliced = 0;
            foreach (var reference in sourced)
            {
                var sourceAttr = reference.Attribute("Source")?.Value;
                if (sourceAttr is null)
                {
                    continue;
                }

                var dictPart = ResolveDictPart(package, fpagePart, sourceAttr);
                if (dictPart is null)
                {
                    Logger.Warn($"ResourceDictionary Source='{sourceAttr}' on '{fpagePart.Uri}' could not be resolved; leaving reference in place.");
                    continue;
                }

                // A null root leaves the reference in place and is not counted.
                var dictRoot = ReadDictionaryRoot(dictPart, dictionaries);
                if (dictRoot is not null)
                {
                    // The cached root is copied, so every page gets its own element to prepare and splice.
                    var content = new XElement(dictRoot);
                    PrepareForSplice(content, pageRoot, dictPart.Uri);

                    reference.ReplaceWith(content);
                    ++spliced;
                }
            }

            // A page with some references resolved and others not is still rewritten, with the
            // unresolved ones kept.
            if (spliced == 0)
            {
                // None of the external references of this fpage could be resolved.
                return null;
            }

            return new SplicedPage(document, spliced);
        }

        /// <summary>
        /// Dictionaries do not change during conversion, so each part is read once per
        /// run and that same element is cloned into every fpage that references it.
        /// </summary>
        private static XElement? ReadDictionaryRoot(PackagePart dictPart, Dictionary<Uri, XElement> dictionaries)
        {
            if (dictionaries.TryGetValue(dictPart.Uri, out var existing))
            {
                return existing;
            }

            var root = dictPart.ReadAsXDocument().Root;
            if (root is null)
            {
                Logger.Warn($"ResourceDictionary file '{dictPart.Uri}' has no root element; leaving reference in place.");
            }

            // Null is stored too, so a rootless part is read and warned about only once; the
            // lookup above then returns null.
            dictionaries[dictPart.Uri] = root!;
            return root;
        }

        /// <summary>
        /// Makes a dictionary root spliceable into its page.
        /// <list type="number">
        ///   <item>A default namespace that differs from the page's is logged; the element keeps its namespace.</item>
        ///   <item>A resource key namespace is declared on the page root under the prefix "x".</item>
        ///   <item>Any other root attribute or namespace declaration is logged and dropped.</item>
        /// </list>
        /// </summary>
        private static void PrepareForSplice(XElement dictRoot, XElement pageRoot, Uri dictUri)
        {
            // The dictionary root is a detached copy here; only the page root is shared by every
            // splice into this page.
            var pageDefaultNamespace = pageRoot.GetDefaultNamespace();
            // Snapshot of the attributes; the loop only inspects them, and all are removed
            // together afterwards.
            foreach (var attr in dictRoot.Attributes().ToList())
            {
                if (!attr.IsNamespaceDeclaration)
                {
                    Logger.Warn($"ResourceDictionary '{dictUri}' carries attribute '{attr.Name}' on its root; removed before splicing.");
                    continue;
                }

                var ns = XNamespace.Get(attr.Value);
                if (attr.Name.LocalName == "xmlns")
                {
                    // Dropping the declaration does not change element names: each XName carries
                    // its namespace, so a differing namespace is declared again on the spliced
                    // element when saved.
                    if (ns != pageDefaultNamespace)
                    {
                        Logger.Warn($"ResourceDictionary '{dictUri}' uses default namespace '{ns}' while its page uses '{pageDefaultNamespace}'; the spliced element will keep a namespace declaration.");
                    }
                } else if (IsKeyNamespace(ns)) {
                    // The declaration is removed from the dictionary root below, so the key namespace
                    // is declared on the page root instead, keeping the spliced keys under the "x" prefix.
                    DeclareOnPageRoot(pageRoot, KeyNamespacePrefix, ns, dictUri);
                }
                else
                {
                    // Names still in such a namespace keep it through their XName and get a
                    // generated prefix when saved.
                    Logger.Warn($"ResourceDictionary '{dictUri}' declares namespace '{ns}' as '{attr.Name.LocalName}'; dropped before splicing - the parser does not read that namespace.");
                }
            }

            // Removes every root attribute, including those the loop only logged.
            dictRoot.RemoveAttributes();
        }

        private static void DeclareOnPageRoot(XElement pageRoot, string prefix, XNamespace ns, Uri dictUri)
        {
            var name = XNamespace.Xmlns + prefix;
            var existing = pageRoot.Attribute(name);
            // The first key namespace wins; a later dictionary with a different one is only
            // logged, and its keys get a generated prefix when saved.
            if (existing is null)
            {
                pageRoot.SetAttributeValue(name, ns.NamespaceName);
            }
            else if (existing.Value != ns.NamespaceName)
            {
                Logger.Warn($"Page root already declares prefix '{prefix}' for '{existing.Value}'; cannot declare it for '{ns}' from '{dictUri}'.");
            }
        }

        private static bool IsKeyNamespace(XNamespace ns)
        {
            // Any namespace name ending with "/resourcedictionary-key" counts; the match is
            // ordinal, so case-sensitive.
            return ns.NamespaceName.EndsWith(KeyNamespaceSuffix, StringComparison.Ordinal);
        }

        private static void WriteXml(PackagePart part, XDocument content)
        {
            using (var stream = part.GetStream(FileMode.Create, FileAccess.Write))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                content.Save(writer);
            }
        }

        private static void CopyContent(PackagePart sourcePart, PackagePart destinationPart)
        {
            using (var input = sourcePart.GetStream(FileMode.Open, FileAccess.Read))
            using (var output = destinationPart.GetStream(FileMode.Create, FileAccess.Write))
            {
                // Raw bytes, so parts that are not rewritten keep their exact content.
                input.CopyTo(output);
            }
        }

        /// <summary>
        /// Example: Source "../Resources/r.dict" on "/Documents/1/Pages/1.fpage" resolves to
        /// "/Documents/1/Resources/r.dict". A Source that is an absolute URI makes new Uri throw
        /// UriFormatException, which aborts Inline and deletes the output.
        /// </summary>
        private static PackagePart? ResolveDictPart(Package package, PackagePart fpagePart, string sourceAttr)
        {
            // Source values are resolved relative to the fpage part that holds them.
            var uri = PackUriHelper.CreatePartUri(PackUriHelper.ResolvePartUri(fpagePart.Uri, new Uri(sourceAttr, UriKind.Relative)));
            // A missing target gives null, which the caller logs and leaves in place.
            return package.PartExists(uri) ? package.GetPart(uri) : null;
        }

        private sealed class SplicedPage
        {
            public SplicedPage(XDocument document, int splicedCount)
            {
                Document = document;
                SplicedCount = splicedCount;
            }

            public XDocument Document { get; }
            
            public int SplicedCount { get; }
        }

        /// <summary>
        /// Counters for the summary log line; SplicedCount sums references across all pages.
        /// </summary>
        private sealed class InlineResult
        {
            public int PartCount { get; set; }

            public int RewrittenPageCount { get; set; }

            public int SplicedCount { get; set; }
        }
    }
}
