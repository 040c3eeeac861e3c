/*
 * Handles a server rejection saying that the target of a queued local change was deleted, and
 * writes the chosen action into the ErrorSolution. Process dispatches on change type. Deleted
 * changes are dropped, and Content changes on documents are replayed as creates. Moved or Renamed
 * changes without a server-side document are dropped, while a Moved document that has a CloudId
 * enters a rescue ladder. The ladder checks the new parent and then the old parent on the server,
 * tries TryRescueViaRestore, then reattaches the server blob or replays the local content version,
 * and finally removes the change. Tree mutations happen under FileLocker's per-LocalId write lock
 * and are persisted after it is released.
 */
#region

using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using IxraRia.Application.Exceptions;
using IxraRia.Common.Logging;
using IxraRia.Common.RepeatPolicies;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Extensions;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;
using Directory = IxraRia.Core.Domain.Entities.Directory;

#endregion

namespace IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

/// <summary>
///     Recovery algorithm for a server-side "WasDeleted" rejection of a local change.
/// </summary>
internal sealed partial class WasDeletedErrorHandler {
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly FileLocker _fileLocker;
    private readonly IFileTree _fileTree;
    private readonly ILocalStorage _localStorage;
    private readonly IRemoteStorage _remoteStorage;
    private readonly IDocumentVersionStore _versionStore;

    /// <summary>
    /// Result of TryRescueViaRestore as read by ResolveMovedDocumentRescue. Only QueueRestoreReplay
    /// and DeferredAsTransient return early; ContinueToBlobRescue has no case there and falls
    /// through to RescueMovedDocument.
    /// </summary>
    private enum RestoreOutcome {
        /// <summary>Restore op queued; parent rewired. Update solution with Repeat + RestoreReplayPolicy.</summary>
        QueueRestoreReplay,

        /// <summary>Restore couldn't run; fall through to the existing blob-rescue / local-rescue ladder.</summary>
        ContinueToBlobRescue,

        /// <summary>Transient probe failure already deferred via DeferRescueOnTransientFailure.</summary>
        DeferredAsTransient
    }

    public WasDeletedErrorHandler(ILocalStorage localStorage, IRemoteStorage remoteStorage,
        FileLocker fileLocker, IFileTree fileTree, IDocumentVersionStore versionStore) {
        _localStorage = localStorage;
        _remoteStorage = remoteStorage;
        _fileLocker = fileLocker;
        _fileTree = fileTree;
        _versionStore = versionStore;
    }

    /// <summary>
    /// Reports its decision by setting solution.Action and, depending on the path, ChangeToReplace
    /// or RepeatPolicy. Created throws instead, and a malformed Moved change throws inside the
    /// rescue ladder.
    /// </summary>
    public async Task Process(ErrorSolution solution, ErrorData data) {
        _logger.Trace("Processing WasDeleted error action");
        switch (data.Change.Type) {
        case ChangeTypes.Created:
            // A brand-new document cannot have been deleted on the server, so this
            // signals either an upstream invariant breach or an unhandled code path.
            throw new InvalidOperationException($"Unexpected WasDeleted error for " +
                                                $"{nameof(ChangeTypes.Created)} change. " +
                                                $"NodePath='{data.Change.NodePath}', LocalId={data.Change.LocalId}, " +
                                                $"AccountId={data.Change.AccountId}, IsDocument={data.Change.IsDocument}.");
        case ChangeTypes.Deleted:
            _logger.Trace($"{nameof(LocalChange)} type is Deleted; removing change");
            solution.Action = SolveErrorAction.RemoveChange;
            return;
        default:
            // These locals carry decisions out of the locked block, so persistence and the awaited
            // server calls in the rescue run after the write lock is disposed.
            DocumentNode? rescueDoc = null;
            long rescueCloudId = 0;
            string? mutatedNodePath = null;
            using (_fileLocker.WriteLock(data.Change.LocalId)) {
                if (!TryGetLocalNode(data, out IFileNode? localNode)) {
                    _logger.Trace($"{nameof(LocalChange)} does not exist in file tree; removing change");
                    solution.Action = SolveErrorAction.RemoveChange;
                    // This break leaves the outer switch, so the lock is disposed and both
                    // persistence and rescue are skipped, since neither local was set.
                    break;
                }

                // Case order matters. A Moved document with a CloudId is caught first, so a Moved
                // document without a CloudId falls into the removal case below. A Content change
                // on a DirectoryNode, or any other type, reaches the throwing default.
                switch (data.Change.Type, localNode) {
                    case { Type: ChangeTypes.Content, localNode: DocumentNode }: {
                        _logger.Trace("Content change on deleted server doc; replaying as create");
                        // Clearing the node's CloudId and replacing the change with CloudId = null
                        // turns the content push into a fresh create, because the server document
                        // it pointed at is gone.
                        _fileTree.SetCloudId(localNode, null);
                        solution.Action = SolveErrorAction.ReplaceChange;
                        solution.ChangeToReplace = data.Change with { CloudId = null };
                        mutatedNodePath = localNode.Path;
                        break;
                    }
                    case { Type: ChangeTypes.Moved, localNode: DocumentNode { CloudId: { } } doc }: {
                        _logger.Trace("Moved document with server CloudId; entering rescue pipeline",
                            doc.Path, doc.CloudId);
                        rescueDoc = doc;
                        // The CloudId is captured while the lock is held, because the rescue
                        // methods later clear the node's CloudId.
                        rescueCloudId = doc.CloudId.Value;
                        break;
                    }
                    case { Type: ChangeTypes.Moved or ChangeTypes.Renamed }: {
                        _logger.Trace("Change not server-restorable; removing change",
                            data.Change.Type, localNode.GetType().Name);
                        // Only this change's bit is cleared. For example, LocalChanges = Moved |
                        // Content with Type Moved leaves Content pending on the node.
                        localNode.LocalChanges &= ~data.Change.Type;
                        solution.Action = SolveErrorAction.RemoveChange;
                        mutatedNodePath = localNode.Path;
                        if (localNode is DirectoryNode deletedDirectory) {
                            deletedDirectory.DeletedOnServer = true;
                        }
                        break;
                    }
                    default:
                        throw new InvalidOperationException($"Unexpected (change type, local node) pair: " +
                                                            $"('{data.Change.Type}', {localNode.GetType().Name}). " +
                                                            $"NodePath='{data.Change.NodePath}', LocalId={data.Change.LocalId}, " +
                                                            $"AccountId={data.Change.AccountId}, IsDocument={data.Change.IsDocument}.");
                }
            }

            // Runs after the lock is released; PersistTreeMutations propagates the change up the
            // tree before saving.
            if (mutatedNodePath != null) {
                PersistTreeMutations(mutatedNodePath);
            }

            if (rescueDoc != null) {
                await ResolveMovedDocumentRescue(solution, data, rescueDoc, rescueCloudId).ConfigureAwait(false);
            }

            break;
        }
    }

    /// <summary>
    ///     The rescue ladder down to the terminal fallback.
    /// </summary>
    private async Task ResolveMovedDocumentRescue(ErrorSolution solution, ErrorData data,
        DocumentNode rescueDoc, long rescueCloudId) {
        // IsOldParentAliveOnServer dereferences OldParentId with !.Value, so this check must come
        // before it.
        if (!data.Change.OldParentId.HasValue) {
            // Hard error (not defer) so the queue is not blocked on a malformed change
            // that will never resolve on retry.
            throw new InvalidOperationException($"Moved document change is missing {nameof(LocalChange.OldParentId)}. " +
                                                $"NodePath='{data.Change.NodePath}', LocalId={data.Change.LocalId}, " +
                                                $"AccountId={data.Change.AccountId}, OldAccountId={data.Change.OldAccountId}.");
        }

        // Every server interaction below distinguishes transient from terminal failures. Each fallback
        // only runs once the remote has answered conclusively; on a transient failure the change goes
        // back into the queue.
        Directory? newParent;
        try {
            // Any exception from this lookup, not only network errors, sends the change back as
            // Repeat; only a conclusive null answer leads to a fallback.
            newParent = await _remoteStorage.FindDirectory(
                data.Change.AccountId, data.Change.CloudParentId, ignoreCache: true).ConfigureAwait(false);
        } catch (Exception ex) {
            DeferRescueOnTransientFailure(solution, data, ex,
                "WasDeleted/Moved: new-parent probe failed; deferring rescue.",
                data.Change.CloudParentId);
            return;
        }

        // A null directory is a definite answer that the destination no longer exists, so neither
        // restore nor recreation can place the document.
        if (newParent == null) {
            // Destination parent itself is gone: nowhere to push, abort.
            _logger.Info("WasDeleted/Moved: new parent gone; falling back to RemoveChange.",
                data.Change.NodePath, rescueCloudId, data.Change.CloudParentId);
            FallBackToRemoveMovedChange(solution, data, rescueDoc);
            return;
        }

        // When the old parent is still alive on the server, try restoring the old slot first.
        bool isOldParentAlive;
        try {
            // Its exceptions are deferred like the new-parent probe's. A false result skips the
            // restore attempt and goes straight to RescueMovedDocument.
            isOldParentAlive = await IsOldParentAliveOnServer(data).ConfigureAwait(false);
        } catch (Exception ex) {
            DeferRescueOnTransientFailure(solution, data, ex,
                "WasDeleted/Moved: old-parent probe failed transiently; deferring rescue.",
                data.Change.OldParentId);
            return;
        }
        if (isOldParentAlive) {
            // When the outcome is DeferredAsTransient, nothing is set here, so the Repeat decision
            // is expected to have been made inside TryRescueViaRestore.
            RestoreOutcome restoreOutcome = await TryRescueViaRestore(solution, data, rescueCloudId).ConfigureAwait(false);
            switch (restoreOutcome) {
            case RestoreOutcome.QueueRestoreReplay:
                solution.Action = SolveErrorAction.Repeat;
                solution.RepeatPolicy = ErrorRepeatPolicies.RestoreReplayPolicy;
                return;
            case RestoreOutcome.DeferredAsTransient:
                return;
            }
        }

        // A null result means the rescue was refused or impossible (signed document, node gone, no
        // usable version), and the terminal fallback follows.
        LocalChange? rescuedChange = RescueMovedDocument(rescueDoc, data);
        if (rescuedChange != null) {
            solution.Action = SolveErrorAction.ReplaceChange;
            solution.ChangeToReplace = rescuedChange;
            return;
        }

        FallBackToRemoveMovedChange(solution, data, rescueDoc);
    }

    /// <summary>
    ///     Terminal fallback for the Moved-rescue pipeline. Removes the change,
    ///     but first strips the Deleted bit from the local node so subsequent
    ///     syncs do not re-push a Deleted for the document.
    /// </summary>
    private void FallBackToRemoveMovedChange(ErrorSolution solution, ErrorData data, DocumentNode rescueDoc) {
        // Only the flag change needs the lock; the path read and persistence happen after it is
        // released, as elsewhere in this class.
        using (_fileLocker.WriteLock(data.Change.LocalId)) {
            rescueDoc.LocalChanges &= ~ChangeTypes.Deleted;
        }
        PersistTreeMutations(rescueDoc.Path);
        solution.Action = SolveErrorAction.RemoveChange;
    }

    /// <summary>
    ///     Picks the retry policy matching a remote-probe failure (server cancellation,
    ///     5xx, anything else) and always sets <c>solution.Action = Repeat</c>, so the
    ///     change is retried later instead of being removed.
    /// </summary>
    private void DeferRescueOnTransientFailure(ErrorSolution solution, ErrorData data,
        Exception probeException, string logMessage, params object?[] logArgs) {
        // Sets the retry policy by exception shape. A RequestCancelledException with ServerOffline
        // maps to ConnectionLostPolicy. A ServerRequestException with a server-error status, such
        // as 503, maps to InternalServerErrorPolicy. Anything else, including a 404
        // ServerRequestException, maps to NotIdentifiedErrorPolicy.
        IRepeatPolicy policy = probeException switch {
            RequestCancelledException { Reason: RequestCancellationReason.ServerOffline }
                => ErrorRepeatPolicies.ConnectionLostPolicy,
            ServerRequestException sreEx when sreEx.StatusCode.IsServerError()
                => ErrorRepeatPolicies.InternalServerErrorPolicy,
            _ => ErrorRepeatPolicies.NotIdentifiedErrorPolicy
        };

        _logger.Warn(probeException, logMessage, data.Change.NodePath, logArgs);
        solution.Action = SolveErrorAction.Repeat;
        solution.RepeatPolicy = policy;
    }

    /// <summary>
    ///     Probes the server for the OLD parent (where this change used to live) and
    ///     returns whether that parent is still around.
    /// </summary>
    private async Task<bool> IsOldParentAliveOnServer(ErrorData data) {
        // The old parent is looked up in OldAccountId when it is set, otherwise in the change's
        // own AccountId. For example, OldAccountId null with AccountId 7 probes account 7.
        long oldParentAccountId = data.Change.OldAccountId ?? data.Change.AccountId;
        Directory? oldParent = await _remoteStorage.FindDirectory(
            oldParentAccountId, data.Change.OldParentId!.Value, ignoreCache: true).ConfigureAwait(false);
        return oldParent != null;
    }

    /// <summary>
    ///     Tries to rescue a Moved change whose server document was deleted. Signed documents
    ///     are never recreated. When the document's server BlobId is known, the blob is reattached
    ///     to a fresh document under the new parent; otherwise the current local content version
    ///     is replayed as a Content upload.
    /// </summary>
    private LocalChange? RescueMovedDocument(DocumentNode document, ErrorData data) {
        // This check runs without the lock. Both rescue branches repeat it under the write lock on
        // a freshly fetched node.
        if (document.IsSigned || document.HasSignatureRequest) {
            _logger.Error("WasDeleted/Moved: refusing to recreate signed/eSign document as a regular file. " +
                          "Move push dropped; Income will reconcile.",
                data.Change.NodePath, document.CloudId, document.IsSigned, document.HasSignatureRequest);
            return null;
        }

        // A null or empty BlobId selects the local-version replay; any non-empty value selects
        // blob reuse.
        string? serverBlobSignedId = document.BlobId;
        if (!string.IsNullOrEmpty(serverBlobSignedId)) {
            return RescueByBlobSignedId(document, data, serverBlobSignedId);
        }

        return RescueByLocalVersion(document, data);
    }

    /// <summary>
    ///     Blob reuse: reattach the document's already-uploaded blob to a fresh document under
    ///     the new parent. No upload, original content carried over.
    /// </summary>
    private LocalChange? RescueByBlobSignedId(DocumentNode document, ErrorData data, string serverBlobSignedId) {
        IFileNode? node;
        DocumentNode? reacquiredDoc;
        using (_fileLocker.WriteLock(data.Change.LocalId)) {
            // The node is fetched again under the lock, because it may have been removed since the
            // unlocked checks in the caller. Every mutation below targets this fresh instance.
            if (!TryGetLocalNode(data, out node) || node is not DocumentNode reacquired) {
                _logger.Warn("WasDeleted/Moved: local document is no longer present (likely Income sync " +
                             "removed it); aborting rescue.",
                    data.Change.NodePath);
                return null;
            }

            if (reacquired.IsSigned || reacquired.HasSignatureRequest) {
                // Signature added between the outer check and this re-acquire.
                _logger.Warn("WasDeleted/Moved: signature added between outer check and re-acquire; refusing rescue.",
                    data.Change.NodePath, reacquired.CloudId, reacquired.IsSigned,
                    reacquired.HasSignatureRequest);
                return null;
            }

            reacquiredDoc = reacquired;
            // The node is marked to match the returned change: no server id, no pending Deleted,
            // and pending Content. This way the tree state and the replacement change describe the
            // same create.
            _fileTree.SetCloudId(reacquiredDoc, null);
            reacquiredDoc.LocalChanges &= ~ChangeTypes.Deleted;
            reacquiredDoc.LocalChanges |= ChangeTypes.Content;
        }
        // The path comes from the caller's DocumentNode reference rather than the reacquired
        // instance.
        PersistTreeMutations(document.Path);

        _logger.Info("WasDeleted/Moved: rescuing locally-moved document by reattaching " +
                     "original server blob to a fresh document under the alive new parent.",
            data.Change.NodePath, data.Change.CloudParentId, serverBlobSignedId);

        // The replacement keeps the original ChangeId, LocalId and CommittedAt. It carries no
        // BlobPath; the content source is RescueBlobSignedId, and the document is created under
        // CloudParentId.
        return new LocalChange {
            ChangeId = data.Change.ChangeId,
            Type = ChangeTypes.Content,
            Name = data.Change.Name,
            NodePath = data.Change.NodePath,
            RescueBlobSignedId = serverBlobSignedId,
            Size = document.Size,
            CommittedAt = data.Change.CommittedAt,
            CloudId = null,
            CloudParentId = data.Change.CloudParentId,
            ContentWriteTime = document.LastWriteTime,
            IsDocument = true,
            LocalId = data.Change.LocalId,
            AccountId = data.Change.AccountId
        };
    }

    /// <summary>
    ///     Local-version replay: push the document's current local content version
    ///     as a fresh Content upload under the alive new parent.
    /// </summary>
    private LocalChange? RescueByLocalVersion(DocumentNode document, ErrorData data) {
        // These are assigned inside the locked block and read after it, for the returned change.
        string currentVersionIdLocal;
        string currentVersionPathLocal;
        {
            IFileNode? node;
            using (_fileLocker.WriteLock(data.Change.LocalId)) {
                if (!TryGetLocalNode(data, out node) || node is not DocumentNode reacquired) {
                    _logger.Warn("WasDeleted/Moved: local document is no longer present (likely Income sync " +
                                 "removed it); aborting rescue.",
                        data.Change.NodePath);
                    return null;
                }

                if (reacquired.IsSigned || reacquired.HasSignatureRequest) {
                    _logger.Warn("WasDeleted/Moved: signature added between outer check and re-acquire; refusing rescue.",
                        data.Change.NodePath, reacquired.CloudId, reacquired.IsSigned,
                        reacquired.HasSignatureRequest);
                    return null;
                }

                string? currentVersionId = _versionStore.GetCurrentVersionId(reacquired.LocalId);
                string? currentVersionPath = _versionStore.GetCurrentVersionPath(reacquired.LocalId);
                // The rescue needs a version id, a version path, and an existing file at that
                // path; any one missing ends it here with the node untouched.
                if (currentVersionId is null || currentVersionPath is null || !File.Exists(currentVersionPath)) {
                    _logger.Error("WasDeleted/Moved: rescue impossible — no local content version and BlobId unknown; " +
                                  "file will be lost.",
                        data.Change.NodePath, data.Change.AccountId);
                    return null;
                }

                // A zero-length version file is refused, so no rescue is attempted and the caller
                // falls back to removing the change.
                if (new FileInfo(currentVersionPath).Length == 0) {
                    _logger.Error("WasDeleted/Moved: TIER 3 refused — current version is empty. " +
                                  "Falling back to RemoveChange to avoid overwriting server data with empty content.",
                        data.Change.NodePath, data.Change.AccountId);
                    return null;
                }

                // The reference ties the version to this ChangeId. It is added before any tree
                // mutation, so a false result aborts with CloudId and flags unchanged.
                bool addedRef = _versionStore.TryAddOutcomeReference(reacquired.LocalId, currentVersionId, data.Change.ChangeId);
                if (!addedRef) {
                    _logger.Error("WasDeleted/Moved: current version vanished under the write lock; aborting rescue.",
                        data.Change.NodePath, currentVersionId);
                    return null;
                }

                currentVersionIdLocal = currentVersionId;
                currentVersionPathLocal = currentVersionPath;
                // These are the same three mutations as the blob path, done only after the version
                // reference is secured.
                _fileTree.SetCloudId(reacquired, null);
                reacquired.LocalChanges &= ~ChangeTypes.Deleted;
                reacquired.LocalChanges |= ChangeTypes.Content;
            }
        }
        PersistTreeMutations(document.Path);

        _logger.Info("WasDeleted/Moved: rescuing locally-moved document by replaying as Content under the alive new parent.",
            data.Change.NodePath,
            data.Change.CloudParentId);

        return new LocalChange {
            ChangeId = data.Change.ChangeId,
            Type = ChangeTypes.Content,
            Name = data.Change.Name,
            NodePath = data.Change.NodePath,
            BlobPath = currentVersionPathLocal,
            ContentVersionId = currentVersionIdLocal,
            Size = document.Size,
            CommittedAt = data.Change.CommittedAt,
            CloudId = null,
            CloudParentId = data.Change.CloudParentId,
            ContentWriteTime = document.LastWriteTime,
            IsDocument = true,
            LocalId = data.Change.LocalId,
            AccountId = data.Change.AccountId
        };
    }

    /// <summary>
    /// IsDocument chooses which local lookup to use; NotNullWhen lets callers use localNode without
    /// a null check after a true result.
    /// </summary>
    private bool TryGetLocalNode(ErrorData data,
        [NotNullWhen(true)] out IFileNode? localNode) {
        localNode = !data.Change.IsDocument
            ? _localStorage.FindDirectory(data.Change.LocalId)
            : _localStorage.FindDocument(data.Change.LocalId);
        return localNode != null;
    }

    /// <summary>
    /// Changes are propagated up from nodePath first. If the node is found at that path it alone is
    /// persisted; otherwise the whole tree is saved.
    /// </summary>
    private void PersistTreeMutations(string nodePath) {
        _fileTree.PropagateChangesUp(nodePath);
        if (_fileTree.TryGetNode(nodePath, out IFileNode? node))
            _fileTree.PersistNode(node);
        else
            _fileTree.Save();
    }
}
