using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Income.Hydration;
using IxraRia.Drive.Application.Services.Sync.Outcome;

namespace IxraRia.Drive.Application.Services.Versions
{
    /// <summary>
    /// Garbage collection for the version store, which holds past content on disk. Three passes cooperate:
    /// <list type="number">
    /// <item><b>Startup pass.</b> Runs a collection pass and reports uploads whose content has gone, so the sync
    /// engine does not find out by reading a file that is not there.</item>
    /// <item><b>Collection pass.</b> Collects entries nobody can reference any more, dismisses trashed items once
    /// their content is gone and sweeps abandoned downloads. A periodic pass on a timer keeps collection running
    /// during long uptimes.</item>
    /// <item><b>Capacity pass.</b> Only when the store exceeds its size cap: releases retained backups first, then
    /// dehydrates the least recently read content (never backups, never files with unsynced work).</item>
    /// </list>
    /// </summary>
    /// <remarks>
    /// Nothing an unsynced change points to is ever released. Collection and eviction both run under the
    /// document's write lock, and eviction re-checks the document under it.
    /// </remarks>
    [System.ComponentModel.Localizable(false)]
    public sealed class VersionStoreMaintenanceService : IVersionStoreMaintenanceService, IDisposable
    {
        /// <summary>
        /// Collection pass cadence.
        /// </summary>
        public static readonly TimeSpan CollectionPeriod = TimeSpan.FromMinutes(30);

        private readonly IDocumentVersionStore _versionStore;
        private readonly IDocumentTrash _trash;
        private readonly IFileTree _fileTree;
        private readonly ILocalChangeRepository _localChangeRepository;
        private readonly FileLocker _fileLocker;
        private readonly HydrationSettings _hydrationSettings;
        private readonly VersionStoreCapacityPolicy _capacityPolicy;
        private readonly ITreeIdentitySnapshotStore _identitySnapshotStore;

        /// <summary>
        /// The ids held by the tree identity snapshot, or <c>null</c> until first asked for. The snapshot is read
        /// once and serves every document.
        /// </summary>
        private IReadOnlySet<Guid>? _salvagedIdentityLocalIds;

        private readonly object _salvagedIdentitiesLock = new object();

        private readonly ILogger _logger = LogManager.GetLogger();

        private Timer? _timer;
        private bool _disposed;
        private readonly object _timerLock = new object();

        public VersionStoreMaintenanceService(
            IDocumentVersionStore versionStore,
            IDocumentTrash trash,
            IFileTree fileTree,
            ILocalChangeRepository localChangeRepository,
            FileLocker fileLocker,
            HydrationSettings hydrationSettings,
            VersionStoreCapacityPolicy capacityPolicy,
            ITreeIdentitySnapshotStore identitySnapshotStore)
        {
            _versionStore = versionStore;
            _trash = trash;
            _fileTree = fileTree;
            _localChangeRepository = localChangeRepository;
            _fileLocker = fileLocker;
            _hydrationSettings = hydrationSettings;
            _capacityPolicy = capacityPolicy;
            _identitySnapshotStore = identitySnapshotStore;
        }

        public void SweepInterruptedWrites()
        {
            try
            {
                _versionStore.SweepOrphanStagedVersions();
            }
            catch (Exception ex)
            {
                // Logged and not rethrown, so a failed sweep does not block what follows.
                _logger.Error(ex, "Sweeping versions left staged by an interrupted write failed");
            }
        }

        public void CompletePendingSeals()
        {
            var localIds = _versionStore.GetDocumentIdsWithPendingSeal();

            // Each document gets its own try, so one failure does not stop the rest from being
            // sealed.
            foreach (var localId in localIds)
            {
                try
                {
                    CompletePendingSeal(localId);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to seal an edit that was waiting for its base version", localId);
                }
            }
        }

        public void RunStartupPass()
        {
            try
            {
                // Collection runs first, so the report checks content as it stands after this
                // pass.
                RunCollectionPass();
                ReportUploadsWhoseContentIsGone();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Version store startup pass failed");
            }
        }

        public void StartPeriodic()
        {
            lock (_timerLock)
            {
                // A second call is a no-op, and after Dispose the timer is never created again.
                if (_disposed || _timer != null) return;
                // The timer is one-shot (infinite period) and is re-armed only after a pass
                // finishes, so two collection passes never overlap.
                _timer = new Timer(_ => RunCollectionPassAndReschedule(), null, CollectionPeriod, Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop()
        {
            lock (_timerLock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            // Set before Stop, so a later StartPeriodic sees it and does not create a new timer.
            _disposed = true;
            Stop();
        }

        /// <summary>
        /// Redeems an edit a previous session left waiting for its base version, provided the document is in the
        /// tree, and logs the version it was sealed as.
        /// </summary>
        private void CompletePendingSeal(Guid localId)
        {
            // Checked before taking the write lock, so documents with nothing pending skip the
            // lock.
            if (!_versionStore.HasPendingSeal(localId)) return;

            using (_fileLocker.WriteLock(localId))
            {
                if (!_fileTree.TryGetDocument(localId, out var document))
                {
                    _logger.Info("A parked edit belongs to a document that is not in the tree yet", localId);

                    return;
                }

                if (document.RedeemPendingSeal() is { } outcome)
                {
                    _logger.Info("Sealed an edit a previous session left waiting",
                        document.Path, outcome.SealedVersionId, outcome.BaseVersionMovedOn);
                }
            }
        }

        /// <summary>
        /// Runs a collection pass and re-arms the one-shot timer, whatever the outcome of the pass.
        /// </summary>
        private void RunCollectionPassAndReschedule()
        {
            try
            {
                RunCollectionPass();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Version store collection pass failed");
            }
            finally
            {
                // Re-arming sits in finally so that one failed pass does not end periodic
                // collection.
                ScheduleNextCollection();
            }
        }

        private void ScheduleNextCollection()
        {
            lock (_timerLock)
            {
                // After Stop, _timer is null, so a pass that finishes later does not re-arm
                // anything.
                _timer?.Change(CollectionPeriod, Timeout.InfiniteTimeSpan);
            }
        }

        private void RunCollectionPass()
        {
            foreach (var localId in _versionStore.GetStoredDocumentIds())
            {
                CollectDocument(localId);
            }

            // Capacity is enforced after per-document collection, so content that is already
            // unreachable is released first and is not counted against the cap.
            EnforceCapacity();
            // This runs after collection, so trashed documents whose versions were just released
            // are caught in the same pass.
            DropTrashEntriesWithNothingLeftToRestore();
            _versionStore.SweepAbandonedDownloads(_hydrationSettings.AbandonedDownloadTtl);
            _versionStore.TrimIndexCache();
        }

        private sealed record StoredDocument(Guid LocalId, IReadOnlyList<DocumentVersionEntry> Versions)
        {
            /// <summary>
            /// This counts every version, backups included, because the cap applies to the whole
            /// store.
            /// </summary>
            public long Size => Versions.Sum(version => version.Size);

            public DocumentVersionEntry? Current => Versions.FirstOrDefault(version => version.IsCurrent);
        }

        /// <summary>
        /// Every retained backup that is not a current version, oldest retention first.
        /// </summary>
        private static IEnumerable<(Guid localId, DocumentVersionEntry version)> RetainedBackupsOldestFirst(
            IEnumerable<StoredDocument> inventory)
        {
            return inventory
                .SelectMany(document => document.Versions
                    .Where(version => version.IsBackup && !version.IsCurrent)
                    .Select(version => (document.LocalId, version)))
                .OrderBy(candidate => candidate.version.RetainedAsBackupAt ?? candidate.version.SealedAt);
        }

        /// <summary>
        /// Releases disk in two escalating steps until the store is back under the eviction target: first retained
        /// backups, then cached content the user has not read for the longest.
        /// </summary>
        private void EnforceCapacity()
        {
            if (_capacityPolicy.IsUnbounded) return;

            // This inventory is a snapshot taken without locks; Dehydrate re-checks each candidate
            // under its lock.
            var inventory = _versionStore.GetStoredDocumentIds()
                .Select(localId => new StoredDocument(localId, _versionStore.GetVersions(localId)))
                .ToList();

            var sizeBefore = inventory.Sum(document => document.Size);

            // Eviction starts only above MaxStoreSizeBytes and then releases down to
            // EvictionTargetBytes. For example, with a cap of 1,000, a target of 800 and a store
            // of 1,100, it releases until at most 800 remain.
            if (sizeBefore <= _capacityPolicy.MaxStoreSizeBytes) return;

            var sizeTarget = _capacityPolicy.EvictionTargetBytes;
            var size = sizeBefore;
            var backupsReleased = 0;
            var versionsDehydrated = 0;

            // Backups first; current content only when that is not enough.
            foreach (var (localId, _) in RetainedBackupsOldestFirst(inventory))
            {
                if (size <= sizeTarget)
                {
                    break;
                }

                // The lock is taken per candidate and released at the end of each iteration,
                // including on continue.
                using var documentLock = _fileLocker.WriteLock(localId);
                var released = _versionStore.ReleaseBackup(localId);

                // Nothing released means nothing to subtract or count.
                if (released <= 0) continue;

                size -= released;
                backupsReleased++;
            }

            if (size > sizeTarget)
            {
                foreach (var (localId, version) in CachedContentLeastRecentlyReadFirst(inventory))
                {
                    if (size <= sizeTarget)
                    {
                        break;
                    }

                    using var documentLock = _fileLocker.WriteLock(localId);
                    var released = Dehydrate(localId, version.Id);

                    if (released <= 0) continue;

                    size -= released;
                    versionsDehydrated++;
                }
            }

            var evicted = (backupsReleased, versionsDehydrated);

            // A final size between the target and the cap still counts as enforced; only a size
            // above the cap warns.
            if (size > _capacityPolicy.MaxStoreSizeBytes)
            {
                _logger.Warn("Version store is still over its size cap after eviction",
                    sizeBefore, size, _capacityPolicy.MaxStoreSizeBytes, evicted);
            }
            else
            {
                _logger.Info("Version store size cap enforced",
                    sizeBefore, size, _capacityPolicy.MaxStoreSizeBytes, evicted);
            }
        }

        /// <summary>
        /// Every current version that may be evicted, least recently accessed first. A document the tree cannot
        /// find right now is skipped.
        /// </summary>
        private IEnumerable<(Guid localId, DocumentVersionEntry version)> CachedContentLeastRecentlyReadFirst(
            IEnumerable<StoredDocument> inventory)
        {
            var candidates = new List<(Guid localId, DocumentVersionEntry version, DateTime readDate)>();

            foreach (var document in inventory)
            {
                if (document.Current is not { } current) continue;
                if (!_fileTree.TryGetDocument(document.LocalId, out var node)) continue;
                if (!IsEvictable(node, current)) continue;

                // LastAccessTime orders candidates, so the least recently read content goes first.
                candidates.Add((document.LocalId, current, node.LastAccessTime));
            }

            return candidates
                .OrderBy(candidate => candidate.readDate)
                .Select(candidate => (candidate.localId, candidate.version));
        }

        /// <summary>
        /// Drops one version's cached content. Returns the entry's size when its content is gone from the store
        /// afterwards, or 0 when the version is no longer current, cannot be evicted, or its content remains.
        /// </summary>
        private long Dehydrate(Guid localId, string candidateVersionId)
        {
            var current = _versionStore.GetVersions(localId).FirstOrDefault(version => version.IsCurrent);

            // The current version may have changed since the inventory was taken; a stale
            // candidate releases nothing.
            if (current == null || current.Id != candidateVersionId) return 0L;

            if (!_fileTree.TryGetDocument(localId, out var document) || !IsEvictable(document, current))
            {
                return 0L;
            }

            document.DropContentCache();

            // The size is counted only if the content file is actually gone afterwards.
            return _versionStore.GetVersionPath(localId, current.Id) == null ? current.Size : 0L;
        }

        /// <summary>
        /// True for content the user has no work in and nothing pending: a pure cache. Backups are never evictable.
        /// </summary>
        private bool IsEvictable(IDocumentNode document, DocumentVersionEntry current) =>
            !current.IsBackup &&
            !document.IsNewLocal &&
            !document.ContentState.HasFlag(ContentSyncStates.ChangedLocally) &&
            !document.HasStagedContent &&
            !document.HasUnsavedContent &&
            !document.HasPendingSeal &&
            current.OutcomeChangeIds.Count == 0 &&
            !_versionStore.HasOpenHandles(document.LocalId);

        private void DropTrashEntriesWithNothingLeftToRestore()
        {
            foreach (var trashedDocument in _trash.GetAll())
            {
                if (_versionStore.GetVersions(trashedDocument.LocalId).Count > 0)
                {
                    continue;
                }

                // The trash entry is removed only once the store holds no versions at all for the
                // document.
                _trash.Remove(trashedDocument.LocalId);
                _logger.Info("Trashed document forgotten, its content is past retention",
                    trashedDocument.LocalId, trashedDocument.PathAtDelete, trashedDocument.DeletedAt);
            }
        }

        private void CollectDocument(Guid localId)
        {
            // The write lock covers every branch below, including the outright drop.
            using var _ = _fileLocker.WriteLock(localId);

            if (_fileTree.Exists(localId))
            {
                // The document is in the tree again, so any trash entry for it is stale.
                _trash.Remove(localId);
                // Before accounting, so refcounts reflect the document's actual reachability this pass.
                ReleaseDanglingOutcomeReferences(localId);
                _versionStore.Collect(localId);

                return;
            }

            if (_trash.Contains(localId))
            {
                // Retired before Collect so this pass no longer accounts the trashed document's
                // content as current.
                _versionStore.RetireCurrentVersion(localId);
                // Before accounting, so refcounts reflect the document's actual reachability this pass.
                ReleaseDanglingOutcomeReferences(localId);
                _versionStore.Collect(localId);

                return;
            }

            if (HasPendingChange(localId))
            {
                // A change pointing at the document still expects to find its content.
                ReleaseDanglingOutcomeReferences(localId);

                return;
            }

            if (HasSalvagedIdentity(localId))
            {
                // The identity snapshot still knows the document, so it may come back; its content stays.
                ReleaseDanglingOutcomeReferences(localId);

                return;
            }

            // Not in the tree, not in the trash, no pending change: its content is unreachable and the disk is
            // released outright.
            _versionStore.DropAllReferences(localId);
        }

        /// <summary>
        /// True when the tree identity snapshot holds <paramref name="localId"/>. The snapshot is read once per
        /// service lifetime.
        /// </summary>
        private bool HasSalvagedIdentity(Guid localId)
        {
            lock (_salvagedIdentitiesLock)
            {
                // Guarded: collections arrive from the timer as well as the startup pass.
                _salvagedIdentityLocalIds ??= _identitySnapshotStore.TryLoad()?.Nodes
                                                .Select(node => node.LocalId)
                                                .ToHashSet()
                                        ?? new HashSet<Guid>();

                return _salvagedIdentityLocalIds.Contains(localId);
            }
        }

        /// <summary>
        /// Forgets a document's outcome references that point at changes the repository no longer holds. Left in
        /// place they would keep versions reachable forever.
        /// </summary>
        private void ReleaseDanglingOutcomeReferences(Guid localId)
        {
            var storedChangeIds = _versionStore.GetVersions(localId)
                .SelectMany(version => version.OutcomeChangeIds)
                .Where(changeId => _localChangeRepository.TryGetById(changeId, out _))
                .ToHashSet();

            _versionStore.RemoveDanglingOutcomeReferences(localId, storedChangeIds);
        }

        private bool HasPendingChange(Guid localId) =>
            _localChangeRepository.GetAll().Any(change => change.LocalId == localId);

        private void ReportUploadsWhoseContentIsGone()
        {
            foreach (var change in _localChangeRepository.GetAll())
            {
                // A change without a content version has no content to check.
                if (change.ContentVersionId == null) continue;

                var versionPath = _versionStore.GetVersionPath(change.LocalId, change.ContentVersionId);

                // A null path and a missing file are both reported. The change is only logged;
                // nothing is altered.
                if (versionPath != null && File.Exists(versionPath))
                {
                    continue;
                }

                _logger.Error("Pending upload references content the version store no longer holds",
                    change.NodePath, change.LocalId, change.ChangeId, change.ContentVersionId);
            }
        }
    }
}
