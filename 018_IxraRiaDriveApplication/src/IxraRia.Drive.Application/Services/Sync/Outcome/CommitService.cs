/*
 * Keeps committed local changes both in memory and as one JSON file per change in a commits
 * directory, so they can be reloaded by LoadChanges. Save writes the file and then registers the
 * change. LoadChanges re-registers every readable file. Delete unregisters the change and then
 * removes its file. Both Save and LoadChanges register through AddCommit, which, under one lock,
 * keeps the per-node latest-deletion index in step with the main map and raises the sequence
 * counter past the change's own sequence.
 */
using System.Collections.Concurrent;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace IxraRia.Drive.Application.Services.Sync.Outcome;

public class CommitService : ICommitService
{
    private readonly DirectoryInfo _commitsDirectory;
    /// <summary>
    /// Keyed by ChangeId. A second commit with the same id replaces the first, which matches the
    /// one-file-per-id layout on disk.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, LocalChange> _commitsByChangeId = new();
    // The most-recent pending deletion per node, tracked alongside _commitsByChangeId so
    // HasPendingDeletion is O(1) rather than scanning every commit. Always derived from
    // _commitsByChangeId under _pendingDeletionsLock, so it cannot drift and needs no
    // persistence; it is rebuilt by LoadChanges on startup.
    private readonly Dictionary<Guid, PendingDeletion> _latestPendingDeletionByLocalId = new();
    /// <summary>
    /// Guards the deletion index and every write to _commitsByChangeId. Monitor locks are
    /// reentrant, so AddCommit can call the index helpers while already holding this lock.
    /// </summary>
    private readonly object _pendingDeletionsLock = new();
    private long _lastSequence;

    private readonly ILogger _logger = LogManager.GetLogger();
    /// <summary>
    /// Each read returns a snapshot of the values at that moment, not a live view.
    /// </summary>
    public IEnumerable<LocalChange> AllChanges => _commitsByChangeId.Values;
    
    // The most-recently committed deletion for a node (the one that wins the winner rule).
    private readonly record struct PendingDeletion(Guid ChangeId, DateTime CommittedAt);
    
    // Always assigns a unique, process-monotonic sequence; never reuses a value.
    // Loading persisted commits raises this counter past their largest sequence.
    public long NextSequence() => Interlocked.Increment(ref _lastSequence);

    public CommitService(DriveApplicationSettings driveApplicationSettings)
    {
        _commitsDirectory = driveApplicationSettings.CommitsFolder.CreateDirectory();
    }

    public void Save(LocalChange change)
    {
        try
        {
            var json = JsonConvert.SerializeObject(change);
            var filePath = GetChangeFilePath(change);
            // Overwrites any earlier file for the same ChangeId. The in-memory add runs only after
            // the write succeeds, so a failed write leaves the change unregistered, and the
            // exception is logged and not rethrown.
            File.WriteAllText(filePath, json);
            _logger.Trace("Saved", change, filePath);
            AddCommit(change);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error saving change", change);
        }
    }

    public IEnumerable<LocalChange> LoadChanges()
    {
        // Files that fail to read or parse are logged and skipped inside TryLoadChange, so one bad
        // file does not stop loading. AddCommit also raises the sequence counter, so sequences
        // handed out afterwards exceed every loaded one.
        var committedChanges = _commitsDirectory.GetFiles();
        _logger.Trace("Loading commits...", _commitsDirectory.FullName);

        foreach (var committedChange in committedChanges)
        {
            if (!TryLoadChange(committedChange, out var change))
                continue;

            AddCommit(change);
        }

        _logger.InfoCallerName(GetCommitsStatistics());
        return _commitsByChangeId.Values;
    }

    public bool TryGetChange(Guid changeId, [MaybeNullWhen(false)] out LocalChange change)
    {
        return _commitsByChangeId.TryGetValue(changeId, out change);
    }

    public IReadOnlySet<LocalChange> GetChanges(IFileNode node)
    {
        // Matches on LocalId only, whatever the change type. The result is a new set, so later
        // commits do not alter it.
        var nodeChanges = _commitsByChangeId.Values.Where(x => x.LocalId == node.LocalId);
        return nodeChanges.ToHashSet();
    }

    public IReadOnlySet<LocalChange> GetHistory(long cloudNodeId, bool isDirectory)
    {
        // Both overloads keyed by cloud id also filter on IsDirectory, so changes with the same
        // CloudId but the other IsDirectory value are excluded.
        var nodeChanges = _commitsByChangeId.Values.Where(c => c.CloudId == cloudNodeId && c.IsDirectory == isDirectory);
        return nodeChanges.ToHashSet();
    }

    public IReadOnlySet<LocalChange> GetChanges(long cloudNodeId, bool isDirectory)
    {
        var nodeChanges = _commitsByChangeId.Values.Where(c => c.CloudId == cloudNodeId && c.IsDirectory == isDirectory);
        return nodeChanges.ToHashSet();
    }

    public bool HasPendingDeletion(Guid localId, DateTime committedAtOrAfter)
    {
        lock (_pendingDeletionsLock)
        {
            // Only the latest deletion per node is checked. If the index holds time 5, a threshold
            // of 3 or 5 returns true and 6 returns false. A node with no deletion returns false.
            return _latestPendingDeletionByLocalId.TryGetValue(localId, out var deletion)
                   && deletion.CommittedAt >= committedAtOrAfter;
        }
    }

    // True iff any node under parentNodePath has a pending delete commit.
    public bool HasPendingDeletionUnder(string parentNodePath)
    {
        // Scans every commit rather than the index, because the index is keyed by LocalId and
        // cannot answer path queries. Runs without the lock, over the concurrent map.
        return _commitsByChangeId.Values.Any(c =>
            c.Type == ChangeTypes.Deleted &&
            NodePathHierarchy.IsDescendantOf(c.NodePath, parentNodePath));
    }
    
    // True iff any node has a pending delete commit, without allocating the full
    // pending-deletions list.
    public bool HasAnyPendingDeletion()
    {
        lock (_pendingDeletionsLock)
        {
            return _latestPendingDeletionByLocalId.Count > 0;
        }
    }

    public void Delete(LocalChange change)
    {
        _logger.Trace("Deleting commit", change);
        try
        {
            // Removal and un-indexing share the lock, so HasPendingDeletion never sees an index
            // entry whose commit is gone. The file is removed afterwards, so if File.Delete
            // throws, the change is already gone from memory and the error is only logged.
            lock (_pendingDeletionsLock)
            {
                if (_commitsByChangeId.TryRemove(change.ChangeId, out var removed))
                    UnindexPendingDeletion(removed);
            }

            var filePath = GetChangeFilePath(change);
            File.Delete(filePath);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to delete commit", change.NodePath);
        }
    }

    private static string GetNodeType(LocalChange x)
    {
        return x.IsDirectory ? "Directory" : "Document";
    }
    
    private void AddCommit(LocalChange change)
    {
        lock (_pendingDeletionsLock)
        {
            // Replacing an existing change must remove its old pending-deletion index entry
            // before the new one is added.
            _commitsByChangeId.TryGetValue(change.ChangeId, out var replaced);
            _commitsByChangeId[change.ChangeId] = change;
            // Unindexing after the overwrite means its fallback scan sees the new change instead
            // of the replaced one. IndexPendingDeletion then records the new change if it is a
            // deletion.
            if (replaced != null)
                UnindexPendingDeletion(replaced);

            IndexPendingDeletion(change);
        }

        // Raise the counter past this commit's sequence so it can never be reused,
        // including when persisted commits are loaded. CompareExchange-max keeps this
        // correct under concurrent saves on background threads (no lost update).
        AdvanceSequencePast(change.Sequence);
    }
    
    private void AdvanceSequencePast(long sequence)
    {
        // Example: with the counter at 7 and sequence 10, the exchange sets 10 and returns. If
        // another thread raised the counter to 12 first, observed is 12, the loop test 10 > 12
        // fails, and 12 stays. A sequence at or below the counter changes nothing.
        var current = Volatile.Read(ref _lastSequence);
        while (sequence > current)
        {
            var observed = Interlocked.CompareExchange(ref _lastSequence, sequence, current);
            if (observed == current)
                return;
            current = observed;
        }
    }
    
    private void IndexPendingDeletion(LocalChange change)
    {
        if (change.Type != ChangeTypes.Deleted) return;
        lock (_pendingDeletionsLock)
        {
            // Using >= lets a deletion with an equal timestamp replace the indexed one, so among
            // ties the one added last wins. Example: with time 5 indexed, a new deletion at 5
            // replaces it and one at 4 does not.
            if (!_latestPendingDeletionByLocalId.TryGetValue(change.LocalId, out var current)
                || change.CommittedAt >= current.CommittedAt)
            {
                _latestPendingDeletionByLocalId[change.LocalId] =
                    new PendingDeletion(change.ChangeId, change.CommittedAt);
            }
        }
    }

    private void UnindexPendingDeletion(LocalChange change)
    {
        if (change.Type != ChangeTypes.Deleted) return;
        lock (_pendingDeletionsLock)
        {
            // Acts only when the removed change is the one indexed. Otherwise the index already
            // points to a newer deletion and stays as is.
            if (!_latestPendingDeletionByLocalId.TryGetValue(change.LocalId, out var current)
                || current.ChangeId != change.ChangeId)
            {
                return;
            }
            // Rebuilds from the remaining commits, picking the latest CommittedAt. The caller has
            // already removed or overwritten the change, so it cannot be picked again. With
            // deletions at 2 and 7 and the one at 7 removed, the entry falls back to 2. With none
            // left the key is dropped, which keeps HasAnyPendingDeletion accurate.
            var replacement = _commitsByChangeId.Values
                .Where(c => c.LocalId == change.LocalId && c.Type == ChangeTypes.Deleted)
                .OrderBy(c => c.CommittedAt)
                .LastOrDefault();
            if (replacement == null)
                _latestPendingDeletionByLocalId.Remove(change.LocalId);
            else
                _latestPendingDeletionByLocalId[change.LocalId] =
                    new PendingDeletion(replacement.ChangeId, replacement.CommittedAt);
        }
    }

    private bool TryLoadChange(FileInfo committedChange, [NotNullWhen(true)] out LocalChange? change)
    {
        try
        {
            var json = File.ReadAllText(committedChange.FullName);
            change = JsonConvert.DeserializeObject<LocalChange>(json);
            // Content that deserializes to null counts as a failure, without an error being
            // logged.
            return change != null;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load commit", committedChange.FullName);
        }

        change = null;
        return false;
    }

    private string GetCommitsStatistics()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Commits: {_commitsByChangeId.Count}");

        if (_commitsByChangeId.Count > 0)
        {
            // Lists each commit with directories first, since true sorts after false and this
            // order is descending, then by Type and IsNewLocal.
            _commitsByChangeId.Values
                .OrderByDescending(x => x.IsDirectory)
                .ThenBy(x => x.Type)
                .ThenBy(x => x.IsNewLocal)
                .ToList()
                .ForEach(x =>
                {
                    var nodeType = GetNodeType(x);
                    sb.AppendLine($"\t{x.Type} {nodeType} {x.NodePath} {x.IsNewLocal} {x.CommittedAt.ToLoggedVar("committedAt")}");
                });

            // Then counts commits per node type and, within each, per change type.
            var nodeData = _commitsByChangeId.Values.GroupBy(GetNodeType).Select(x => new
            {
                NodeType = x.Key,
                Changes = x.GroupBy(y => y.Type)
                    .Select(z => new
                    {
                        ChangeType = z.Key,
                        Count = z.Count()
                    })
            }).ToList();

            sb.AppendLine();

            foreach (var nodeGroup in nodeData)
            {
                sb.AppendLine($"{nodeGroup.NodeType}:");

                foreach (var change in nodeGroup.Changes)
                    sb.AppendLine($"\t{change.ChangeType}: {change.Count}");
            }
        }

        sb.TrimEnd(Environment.NewLine);
        return sb.ToString();
    }

    private string GetChangeFilePath(LocalChange change)
    {
        // The file name is just the ChangeId, so Save, Delete and LoadChanges agree on one file
        // per change id.
        return _commitsDirectory.FullName.Combine(change.ChangeId.ToString());
    }
}
