using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;

namespace IxraRia.Application.Services.Update;

/// <summary>
/// Reads the property list that <c>hdiutil attach -plist</c> prints.
/// </summary>
[Localizable(false)]
internal static class MacDiskImagePlist
{
    private const string MountPointKey = "mount-point";

    /// <summary>
    /// The mount points of the attached image's entities, in the order hdiutil lists them.
    /// </summary>
    public static IReadOnlyList<string> ReadMountPoints(string plistXml)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var reader = XmlReader.Create(new StringReader(plistXml), settings);
        var document = XDocument.Load(reader);

        return document.Descendants("key")
            .Where(key => key.Value == MountPointKey)
            .Select(key => key.ElementsAfterSelf().FirstOrDefault())
            .Where(value => value?.Name == "string" && !string.IsNullOrEmpty(value.Value))
            .Select(value => value!.Value)
            .ToList();
    }
}
