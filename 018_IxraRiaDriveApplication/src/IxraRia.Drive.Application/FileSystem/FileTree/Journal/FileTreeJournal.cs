using IxraRia.Common.Journaling;
using Newtonsoft.Json;

namespace IxraRia.Drive.Application.FileSystem.FileTree.Journal;

/// <summary>
/// Journals the file tree's changes on the <see cref="ChangeJournal{TKey,TItem}"/>: the removed paths and the nodes
/// added or changed, each record under the node's local id.
/// </summary>
public sealed class FileTreeJournal : ChangeJournal<string, IFileNode>, IFileTreeJournal
{
    private const string Password = "FileTreeJournal";

    public FileTreeJournal(string journalFilePath, int schemeVersion, JsonConverter jsonConverter)
        : base(journalFilePath, Password, schemeVersion, new JsonSerializerSettings { Converters = { jsonConverter } })
    {
    }

    public long Append(IReadOnlyList<string> removedPaths, IReadOnlyList<IFileNode> upsertedNodes) =>
        AppendChange(removedPaths, upsertedNodes);

    public IReadOnlyList<FileTreeChange> ReadPending() => ToChanges(ReadPendingChanges());

    public IReadOnlyList<FileTreeChange> ReadPendingForPreviousGeneration() =>
        ToChanges(ReadPendingChangesForPreviousGeneration());

    protected override Guid GetIdentity(IFileNode item) => item.LocalId;

    private static IReadOnlyList<FileTreeChange> ToChanges(IReadOnlyList<JournaledChange<string, IFileNode>> changes) =>
        changes.Select(change => new FileTreeChange(change.Sequence, change.RemovedKeys, change.UpsertedItems)).ToList();
}
