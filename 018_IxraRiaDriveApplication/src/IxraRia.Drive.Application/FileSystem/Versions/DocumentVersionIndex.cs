/*
 * Holds one document's list of version entries and derives the current entry, id lookups and the
 * next ordinal from that list alone.
 */
namespace IxraRia.Drive.Application.FileSystem.Versions;

public sealed class DocumentVersionIndex
{
    public const int CurrentSchemaVersion = 1;
    
    public List<DocumentVersionEntry> Versions { get; set; } = [];

    public DocumentVersionEntry? Current => Versions.FirstOrDefault(version => version.IsCurrent);

    public DocumentVersionEntry? Find(string versionId) =>
        Versions.FirstOrDefault(version => version.Id == versionId);

    /// <summary>
    /// The next ordinal is the highest ordinal plus one, not the count: ordinals 1, 2 and 5 give 6,
    /// and an empty list gives 1.
    /// </summary>
    public int NextOrdinal() => Versions.Count == 0 ? 1 : Versions.Max(version => version.Ordinal) + 1;
    
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
}
