using System.IO;
using System.IO.Packaging;
using System.Xml;
using System.Xml.Linq;

namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    internal static class PackagePartExtensions
    {
        /// <summary>
        /// Reads a package part as an XDocument with DTD processing disabled — XPS has no legitimate reason for DTDs.
        /// </summary>
        public static XDocument ReadAsXDocument(this PackagePart part)
        {
            // DtdProcessing.Ignore skips a DTD instead of throwing. The null resolver means no
            // external resource is fetched while parsing.
            using (var stream = part.GetStream(FileMode.Open, FileAccess.Read))
            {
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                    XmlResolver   = null
                };
                using (var reader = XmlReader.Create(stream, settings))
                    return XDocument.Load(reader);
            }
        }
    }
}
