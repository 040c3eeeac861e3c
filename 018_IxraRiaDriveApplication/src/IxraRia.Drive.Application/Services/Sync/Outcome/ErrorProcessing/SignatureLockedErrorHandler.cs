/*
 * Handles a failed content upload for a document by moving the local edit into a new sibling
 * document instead of retrying it. The edited blob is imported as the sibling's current version,
 * and a new Content change is built for the sibling. The original is then reset so that the next
 * cycle pulls its cloud version. Steps that fail before anything is changed end with
 * CompleteWithError. Once the tree is being changed, a failure restores the original's saved sync
 * state and removes the sibling. On success the caller is told to swap the failed change for the
 * sibling's change, and upload history events are published.
 */
using System.Diagnostics.CodeAnalysis;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Outcome.Naming;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;
using IxraRia.Core.Domain.Events.Drive;
using IxraRia.Common.EventBus;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

/// <summary>
/// The tree, version store and file locker are shared with other sync code. Every change to a node
/// here is made under the write lock for that node's LocalId.
/// </summary>
internal sealed class SignatureLockedErrorHandler(
    ILocalStorage localStorage,
    IRemoteStorage remoteStorage,
    FileSystem.FileTree.FileLocker fileLocker,
    IFileTree fileTree,
    INodeFactory nodeFactory,
    IDocumentVersionStore versionStore,
    IEventBus eventBus)
{
    private readonly ILogger _logger = LogManager.GetLogger();

    /// <summary>
    /// Outcomes go back through solution.Action. RemoveChange means the node is gone.
    /// CompleteWithError covers any failed precondition or step. ReplaceChange, together with
    /// ChangeToReplace, covers success.
    /// </summary>
    public async Task Process(ErrorSolution solution, ErrorData data)
    {
        _logger.Trace("Processing SignatureLocked error action");

        // Only a document Content change carries a blob that can be branched into a new document.
        if (!data.Change.IsDocument || data.Change.Type != ChangeTypes.Content)
        {
            _logger.Warn(
                "SignatureLocked for non-document or non-Content change; completing with error.",
                data.Change);
            solution.Action = SolveErrorAction.CompleteWithError;
            return;
        }

        // The dirty blob is the only source for the sibling's content, so without it there is
        // nothing to branch.
        string? originalContentPath = data.Change.BlobPath;
        if (string.IsNullOrEmpty(originalContentPath) || !File.Exists(originalContentPath))
        {
            _logger.Warn(
                "SignatureLocked: dirty blob missing from disk; completing with error.",
                data.Change);
            solution.Action = SolveErrorAction.CompleteWithError;
            return;
        }

        DocumentNode? doc;
        DocumentNode originalDocument;
        DirectoryNode parentDirectory;
        // The node and its parent are captured under this lock, but the lock ends before the
        // awaited name lookup. The original may change in that gap, which is why it is checked
        // again by identity before it is changed.
        using (fileLocker.WriteLock(data.Change.LocalId))
        {
            // Earlier checks ran UNLOCKED; re-find here under the lock.
            if (!TryGetLocalNode(data, out var localNode)
                || (doc = localNode as DocumentNode) is null)
            {
                _logger.Info(
                    "SignatureLocked: node no longer in file tree; dropping change.",
                    data.Change);
                solution.Action = SolveErrorAction.RemoveChange;
                return;
            }

            // An empty parent path means there is no local directory to hold the sibling.
            var parentPath = doc.Path.GetParent();
            if (string.IsNullOrEmpty(parentPath)
                || !fileTree.TryGetDirectory(parentPath, out var parent))
            {
                _logger.Warn(
                    "SignatureLocked: parent directory missing locally; completing with error.",
                    doc.Path);
                solution.Action = SolveErrorAction.CompleteWithError;
                return;
            }

            originalDocument = doc;
            parentDirectory = parent;
        }

        string siblingName;
        try
        {
            siblingName = await GetUniqueSiblingDocumentName(
                data.Change.AccountId,
                data.Change.CloudParentId,
                parentDirectory,
                originalDocument.Name);
        }
        catch (Exception ex)
        {
            _logger.Warn(ex,
                "SignatureLocked: failed to resolve sibling name; completing with error.",
                originalDocument.Path);
            solution.Action = SolveErrorAction.CompleteWithError;
            return;
        }
        var siblingNodePath = StringPathExtensions.Combine(
            parentDirectory.Path, siblingName);

        IDocumentNode siblingNode;
        try
        {
            // A failure here leaves nothing to undo, because no tree or version state has been
            // touched yet.
            siblingNode = await nodeFactory.CreateDocument(siblingNodePath, parentDirectory);
        }
        catch (Exception ex)
        {
            _logger.Error(ex,
                "SignatureLocked: node factory failed; completing with error.",
                siblingNodePath);
            solution.Action = SolveErrorAction.CompleteWithError;
            return;
        }

        // Snapshot the original's pre-mutation state for rollback.
        var originalState = new NodeSyncState(
            originalDocument.LocalChanges,
            originalDocument.ContentState,
            originalDocument.Error);

        // This tells RollBack whether the sibling reached the tree and must be removed from it.
        bool siblingAttached = false;
        LocalChange siblingLocalChange;
        try
        {
            using (fileLocker.WriteLock(siblingNode.LocalId))
            {
                string siblingVersionId;
                try
                {
                    // The original's dirty blob becomes the sibling's current version, keyed by
                    // the sibling's LocalId. A failed import drops whatever references were made
                    // for that LocalId.
                    siblingVersionId = versionStore.ImportAsCurrent(
                        siblingNode.LocalId,
                        originalContentPath,
                        siblingNode.Path);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex,
                        "SignatureLocked: failed to populate sibling content; completing with error.",
                        siblingNodePath);
                    versionStore.DropAllReferences(siblingNode.LocalId);
                    solution.Action = SolveErrorAction.CompleteWithError;
                    return;
                }

                // The size is read from the sibling's own blob after the import, and it is used
                // for both the change and the node metadata.
                long siblingSize = new FileInfo(siblingNode.BlobPath).Length;

                // A null CloudId marks the sibling as a new cloud document. The published commit
                // event derives IsCreate from it.
                siblingLocalChange = new LocalChange
                {
                    Type = ChangeTypes.Content,
                    Name = siblingName,
                    AccountId = data.Change.AccountId,
                    CloudParentId = data.Change.CloudParentId,
                    CloudId = null,
                    NodePath = siblingNodePath,
                    LocalId = siblingNode.LocalId,
                    ContentWriteTime = DateTime.UtcNow,
                    CommittedAt = DateTime.UtcNow,
                    IsDocument = true,
                    BlobPath = siblingNode.BlobPath,
                    ContentVersionId = siblingVersionId,
                    Size = siblingSize,
                };

                // The version is tied to the new change's ChangeId. Without that reference the
                // change would point at an untracked version, so all of the sibling's references
                // are dropped and the step fails.
                if (!versionStore.TryAddOutcomeReference(
                        siblingNode.LocalId,
                        siblingVersionId,
                        siblingLocalChange.ChangeId))
                {
                    _logger.Error(
                        "SignatureLocked: failed to reference the sibling's version; completing with error.",
                        siblingNodePath);
                    versionStore.DropAllReferences(siblingNode.LocalId);
                    solution.Action = SolveErrorAction.CompleteWithError;
                    return;
                }

                // The sibling's sync state is set before AddOrUpdate so that the tree never holds
                // it without its pending Content change.
                siblingNode.LocalChanges = ChangeTypes.Content;
                siblingNode.ContentState = ContentSyncStates.ChangedLocally;
                siblingNode.UpdateSizeMetadata(siblingSize);
                siblingNode.LastWriteTime = siblingLocalChange.ContentWriteTime;
                fileTree.AddOrUpdate(siblingNode);
                siblingAttached = true;
            }

            using (fileLocker.WriteLock(originalDocument.LocalId))
            {
                // A missing node, or a different object under the same LocalId, means the original
                // was replaced or removed while unlocked. The exception sends control to the
                // rollback path.
                var currentByLocalId = localStorage.FindDocument(originalDocument.LocalId) as DocumentNode;
                if (currentByLocalId is null || !ReferenceEquals(currentByLocalId, originalDocument))
                {
                    throw new OriginalDocumentGoneException();
                }

                // Drop the Content bit, flip to ChangedRemotely and clear
                // Error so the next cycle pulls the cloud version.
                originalDocument.LocalChanges &= ~ChangeTypes.Content;
                originalDocument.ContentState = ContentSyncStates.ChangedRemotely;
                originalDocument.Error = null;
            }

            // Both calls run outside any lock. If either throws, control falls to the general
            // catch, which also rolls back.
            fileTree.PropagateChangesUp(siblingNode.Path);
            fileTree.PersistNode(originalDocument);
        }
        catch (OriginalDocumentGoneException ex)
        {
            _logger.Warn(ex,
                "SignatureLocked: the original changed while the sibling was being made; rolling back sibling and original state.",
                siblingNodePath);
            // Both catches roll back in the same way and differ only in log level.
            RollBack(originalDocument, originalState, siblingNode, siblingNodePath, siblingAttached);
            solution.Action = SolveErrorAction.CompleteWithError;
            return;
        }
        catch (Exception ex)
        {
            _logger.Error(ex,
                "SignatureLocked: tree mutation failed mid-flight; rolling back sibling and original state.",
                siblingNodePath);
            RollBack(originalDocument, originalState, siblingNode, siblingNodePath, siblingAttached);
            solution.Action = SolveErrorAction.CompleteWithError;
            return;
        }

        // Post-commit: blob cache only.
        try
        {
            // Dropping the cache runs after the commit, so a failure is only logged and the result
            // stays ReplaceChange.
            originalDocument.DropContentCache();
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "SignatureLocked: original blob cache drop failed; deferring to income sync.");
        }

        PublishUploadHistoryEvents(data.Change, siblingLocalChange, parentDirectory);

        _logger.Info(
            "SignatureLocked: branched edit into sibling; original reset to cloud-authoritative.",
            originalDocument.Path,
            siblingNodePath);

        // The sibling's change takes the place of the failed change, so the edit is uploaded as a
        // new document.
        solution.Action = SolveErrorAction.ReplaceChange;
        solution.ChangeToReplace = siblingLocalChange;
    }

    /// <summary>
    /// Publishes a revert for the original change and a commit for the sibling change. Any
    /// exception is logged and swallowed so that the already committed result stands.
    /// </summary>
    private void PublishUploadHistoryEvents(
        LocalChange originalChange,
        LocalChange siblingChange,
        DirectoryNode parentDirectory)
    {
        // Best-effort, post-commit.
        try
        {
            var pathIds = PathIdHelper.GetPathIds(fileTree, parentDirectory);
            var accountName = originalChange.NodePath.GetRootDirectory().RemoveFirstSlash();
            // A parent with no access value is reported as NoAccess.
            var directoryAccess = parentDirectory.DirectoryClientAccess
                ?? FolderClientAccess.NoAccess;

            eventBus.Publish(new DriveUploadReverted(
                originalChange.ChangeId,
                originalChange.NodePath));

            eventBus.Publish(new DriveUploadCommitted
            {
                ChangeId = siblingChange.ChangeId,
                AccountId = siblingChange.AccountId,
                AccountName = accountName,
                ParentId = siblingChange.CloudParentId,
                DirectoryName = parentDirectory.Name,
                DirectoryAccess = directoryAccess,
                PathIds = pathIds,
                DocumentName = siblingChange.Name,
                NodePath = siblingChange.NodePath,
                BlobPath = siblingChange.BlobPath,
                CloudId = siblingChange.CloudId,
                IsCreate = siblingChange.CloudId is null,
                CommittedAt = siblingChange.CommittedAt,
            });
        }
        catch (Exception ex)
        {
            _logger.Warn(ex,
                "SignatureLocked: failed to publish upload history events.",
                siblingChange.NodePath);
        }
    }

    /// <summary>
    /// Restores the snapshot taken before any change and removes the sibling from the tree only if
    /// it was attached. The sibling's version references are dropped in every case, since the
    /// import may have created them even when attaching did not happen.
    /// </summary>
    private void RollBack(
        DocumentNode originalDocument,
        NodeSyncState originalState,
        IDocumentNode siblingNode,
        string siblingNodePath,
        bool siblingAttached)
    {
        // The saved values are written back under the original's lock, the same lock under which
        // they were changed.
        using (fileLocker.WriteLock(originalDocument.LocalId))
        {
            originalDocument.LocalChanges = originalState.LocalChanges;
            originalDocument.ContentState = originalState.ContentState;
            originalDocument.Error = originalState.Error;
        }

        if (siblingAttached)
        {
            try
            {
                // A failed removal is only logged, so that the version references below are still
                // dropped.
                fileTree.RemoveDocument(siblingNodePath, TrashReason.RolledBack);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SignatureLocked: rollback RemoveDocument failed.", siblingNodePath);
            }
        }

        versionStore.DropAllReferences(siblingNode.LocalId);
    }

    /// <summary>
    /// Names are checked against both the cloud listing and the local document children, so a name
    /// taken on either side is avoided. For "report.docx" the preferred name is "report (edited
    /// copy of locked document).docx". Only when that is already taken is the generator asked for
    /// another name.
    /// </summary>
    private async Task<string> GetUniqueSiblingDocumentName(
        long accountId,
        long parentCloudId,
        FileSystem.FileTree.DirectoryNode parentDirectory,
        string originalName)
    {
        var cloudDocuments = await remoteStorage.GetDocuments(accountId, parentCloudId, true);
        var localChildren = fileTree.GetChildren(parentDirectory.Path);
        // Only document children are counted, so a directory with the same name does not block the
        // preferred name.
        var localDocumentNames = localChildren
            .Where(n => n is FileSystem.FileTree.DocumentNode)
            .Select(n => n.Name)
            .ToList();
        var existingNames = cloudDocuments.Select(d => d.Name)
            .Concat(localDocumentNames)
            .ToHashSet();

        var preferred = SuffixBeforeExtension(
            originalName, " (edited copy of locked document)");

        if (!existingNames.Contains(preferred))
        {
            return preferred;
        }

        return UniqueNameGenerator.NextDocumentName(existingNames, preferred);
    }

    /// <summary>
    /// Inserts the suffix before the last dot. "foo.tar.gz" becomes "foo.tar" plus the suffix plus
    /// ".gz". For ".gitignore" the dot is at index 0, and for "notes." it is the last character, so
    /// in both cases the suffix is appended at the end.
    /// </summary>
    private string SuffixBeforeExtension(string fileName, string suffix)
    {
        int dotIndex = fileName.LastIndexOf('.');
        // Dotfile (.gitignore → start > 0). Compound ext (foo.tar.gz → last dot).
        if (dotIndex <= 0 || dotIndex == fileName.Length - 1)
        {
            return fileName + suffix;
        }

        return fileName[..dotIndex] + suffix + fileName[dotIndex..];
    }

    /// <summary>
    /// Looks up a document or a directory by LocalId, depending on IsDocument. Process reaches this
    /// only for documents, and it also needs the result to be a DocumentNode.
    /// </summary>
    private bool TryGetLocalNode(ErrorData data, [NotNullWhen(true)] out FileSystem.FileTree.IFileNode? localNode)
    {
        localNode = data.Change.IsDocument
            ? localStorage.FindDocument(data.Change.LocalId)
            : localStorage.FindDirectory(data.Change.LocalId);

        return localNode is not null;
    }

    /// <summary>
    /// Holds the original's three sync fields that the success path changes, so that RollBack can
    /// restore exactly those fields.
    /// </summary>
    private readonly record struct NodeSyncState(
        ChangeTypes LocalChanges,
        ContentSyncStates ContentState,
        string? Error);

    /// <summary>
    /// A distinct type lets the caller log a lost original as a warning, apart from other
    /// mid-flight failures.
    /// </summary>
    private sealed class OriginalDocumentGoneException : InvalidOperationException
    {
        public OriginalDocumentGoneException()
            : base("Original document is no longer present in the tree under the same LocalId.")
        {
        }
    }
}
