/*
 * Implements the change repository by forwarding every call to the commit service. Before any
 * operation it makes sure the service has loaded its stored changes once for this repository
 * instance. Reads, lookups, sequence numbers, saves, deletes and pending-deletion checks all go
 * through that same guard.
 */
using System.Diagnostics.CodeAnalysis;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services.Sync.Outcome;

public class LocalChangeRepository(ICommitService commitService) : ILocalChangeRepository
{
    private bool _isLoaded;

    public IReadOnlyList<LocalChange> GetAll()
    {
        EnsureLoaded();
        // ToList copies the current changes, so the returned list does not reflect later saves or
        // deletes.
        return commitService.AllChanges.ToList().AsReadOnly();
    }

    public bool TryGetById(Guid changeId, [MaybeNullWhen(false)] out LocalChange localChange)
    {
        EnsureLoaded();
        return commitService.TryGetChange(changeId, out localChange);
    }

    public long NextSequence()
    {
        EnsureLoaded();
        return commitService.NextSequence();
    }

    public void Add(LocalChange localChange)
    {
        EnsureLoaded();
        commitService.Save(localChange);
    }

    public void Remove(Guid changeId)
    {
        EnsureLoaded();

        // Removing an unknown id does nothing. Delete receives the stored instance found by id.
        if (!TryGetById(changeId, out var localChange))
        {
            return;
        }

        commitService.Delete(localChange);
    }

    public IReadOnlySet<LocalChange> GetChanges(long cloudId, bool isDirectory)
    {
        EnsureLoaded();
        return commitService.GetChanges(cloudId, isDirectory);
    }

    public bool HasPendingDeletion(Guid localId, DateTime committedAtOrAfter)
    {
        EnsureLoaded();
        return commitService.HasPendingDeletion(localId, committedAtOrAfter);
    }

    public bool HasPendingDeletionUnder(string parentNodePath)
    {
        EnsureLoaded();
        return commitService.HasPendingDeletionUnder(parentNodePath);
    }

    public bool HasAnyPendingDeletion()
    {
        EnsureLoaded();
        return commitService.HasAnyPendingDeletion();
    }

    private void EnsureLoaded()
    {
        // If LoadChanges throws, the flag stays false and the next call tries loading again.
        if (_isLoaded) return;
        commitService.LoadChanges();
        _isLoaded = true;
    }
}
