namespace IxraRia.Drive.Application.FileSystem.FileTree.Journal;

/// <summary>
/// The file tree's change journal: the changes made since the last snapshot, read back after a restart.
/// </summary>
public interface IFileTreeJournal
{
    long LastAppendedSequence { get; }
    long SnapshotSequence { get; }
    long Append(IReadOnlyList<string> removedPaths, IReadOnlyList<IFileNode> upsertedNodes);
    IReadOnlyList<FileTreeChange> ReadPending();
    IReadOnlyList<FileTreeChange> ReadPendingForPreviousGeneration();
    void OnSnapshotSaved(long sequence);
    bool HasPendingRecordFor(Guid localId);
}
