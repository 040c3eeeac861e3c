using System.Diagnostics.CodeAnalysis;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Services.Sync.Outcome;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Keeps the committed local changes, one file per change in the commits folder.
/// </summary>
public interface ICommitService
{
    IEnumerable<LocalChange> AllChanges { get; }
    long NextSequence();
    void Save(LocalChange change);
    IEnumerable<LocalChange> LoadChanges();
    bool TryGetChange(Guid changeId, [MaybeNullWhen(false)] out LocalChange change);
    IReadOnlySet<LocalChange> GetChanges(IFileNode node);
    IReadOnlySet<LocalChange> GetHistory(long cloudNodeId, bool isDirectory);
    IReadOnlySet<LocalChange> GetChanges(long cloudNodeId, bool isDirectory);
    bool HasPendingDeletion(Guid localId, DateTime committedAtOrAfter);
    bool HasPendingDeletionUnder(string parentNodePath);
    bool HasAnyPendingDeletion();
    void Delete(LocalChange change);
}
