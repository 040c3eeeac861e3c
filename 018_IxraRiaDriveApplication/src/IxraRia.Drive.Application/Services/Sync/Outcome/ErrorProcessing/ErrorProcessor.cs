/*
 * Turns a failed sync change into a decision: GetErrorType maps the exception (and, for a 404, the
 * change type) to an ErrorType, and ProcessError fills a fresh ErrorSolution with an action such
 * as Repeat with a policy, CompleteWithError, CompleteWithResult, ReplaceChange, RemoveChange or
 * Defer. Signature-lock and was-deleted cases go to two handlers built in the constructor from the
 * same storages, locker and file tree. The already-exists path only queries remote storage and
 * builds a new change or result. The deleted-parent path edits local file-tree nodes, each edit
 * under a FileLocker write lock on that node's LocalId, and then persists the tree through
 * PersistTreeMutations.
 */
using System.Diagnostics.CodeAnalysis;
using IxraRia.Application.Exceptions;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Exceptions;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Extensions;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Outcome.Naming;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;
using IxraRia.Common.EventBus;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

/// <summary>
/// Coordinates error handling: chooses how to react to a <see cref="ErrorData"/>
/// and produces an <see cref="ErrorSolution"/>.
/// Integrity-specific reactions live in
/// <see cref="SignatureLockedErrorHandler"/> and
/// <see cref="WasDeletedErrorHandler"/>; this class owns the generic
/// solutions (validation, connection-lost, internal-server-error,
/// already-exists, deleted-parent, and the <c>NotIdentified</c> fallback)
/// and composes the two integrity handlers.
/// </summary>
public class ErrorProcessor : IErrorProcessor
{
    private readonly SignatureLockedErrorHandler _signatureLockedErrorHandler;

    private readonly WasDeletedErrorHandler _wasDeletedErrorHandler;
    private readonly ILocalStorage _localStorage;
    private readonly IRemoteStorage _remoteStorage;
    private readonly FileLocker _fileLocker;
    private readonly IFileTree _fileTree;
    private readonly ILogger _logger = LogManager.GetLogger();

    public ErrorProcessor(ILocalStorage localStorage, IRemoteStorage remoteStorage, FileLocker fileLocker, IFileTree fileTree,
        INodeFactory nodeFactory, IDocumentVersionStore versionStore, IEventBus eventBus)
    {
        _localStorage = localStorage;
        _remoteStorage = remoteStorage;
        _fileLocker = fileLocker;
        _fileTree = fileTree;
        // Both integrity handlers share this class's storages, FileLocker and file tree;
        // nodeFactory and eventBus go only to the signature-lock handler and are not kept here.
        _signatureLockedErrorHandler = new SignatureLockedErrorHandler(localStorage, remoteStorage, fileLocker, fileTree, nodeFactory, versionStore, eventBus);
        _wasDeletedErrorHandler = new WasDeletedErrorHandler(localStorage, remoteStorage, fileLocker, fileTree, versionStore);
    }

    public async Task<ErrorSolution> Process(ErrorData data)
    {
        // Classification runs first and is logged before any handler touches storage or the tree.
        var errorType = GetErrorType(data);

        _logger.Debug($"Identified error type: {errorType} for {data}.");
        var result = await ProcessError(data, errorType).ConfigureAwait(false);

        return result;
    }

    private Task ProcessNotIdentifiedCase(ErrorData data, ErrorSolution solution)
    {
        _logger.Trace("Processing NotIdentified error action");
        solution.Action = SolveErrorAction.Repeat;
        solution.RepeatPolicy = ErrorRepeatPolicies.NotIdentifiedErrorPolicy;
        return Task.CompletedTask;
    }

    private ErrorType GetErrorType(ErrorData data)
    {
        _logger.Trace($"Getting error type for exception: {data.Exception}");
        // The first matching case wins. A RequestCancelledException for any reason other than
        // ServerOffline, a ServerRequestException that is neither a 404 on a deletion nor a server
        // error, and any exception type not listed all end at NotIdentified.
        switch (data.Exception)
        {
            case ServerRequestException serverException:
                _logger.Warn($"ServerRequestException occurred with status code: {serverException.StatusCode}");

                // A 404 counts as WasDeleted only when the change itself is a deletion; a 404 on a
                // Created, Moved or Content change falls to the server-error check and, failing
                // it, to NotIdentified.
                if (serverException.StatusCode == System.Net.HttpStatusCode.NotFound)
                    if (data.Change.Type == ChangeTypes.Deleted)
                        return ErrorType.WasDeleted;

                if (serverException.StatusCode.IsServerError())
                    return ErrorType.InternalServerError;

                break;
            case RequestCancelledException { Reason: RequestCancellationReason.ServerOffline }:
                return ErrorType.ConnectionLost;
            case FolderAlreadyExistException:
                return ErrorType.AlreadyExists;
            case DeletedParentException:
                return ErrorType.DeletedParent;
            case DirectoryChildrenPendingDeletionException:
                return ErrorType.ChildrenPendingDeletion;
            case UploadedContentRejectedException:
                return ErrorType.ContentRejected;
            case DocumentSignatureLockedException:
                return ErrorType.SignatureLocked;
            case EntityValidationException:
                return ErrorType.Validation;
            case EntityWasDeletedException:
                return ErrorType.WasDeleted;
            case BlockedToMoveException:
                return ErrorType.BlockedToMove;
        }

        return ErrorType.NotIdentified;
    }

    private async Task<ErrorSolution> ProcessError(ErrorData data, ErrorType errorType)
    {
        // Each branch below sets Action and, for repeats, RepeatPolicy on this one instance; the
        // two integrity handlers receive it and fill it themselves.
        var solution = new ErrorSolution
        {
            Data = data,
            ErrorType = errorType
        };

        switch (errorType)
        {
            // These two need no further work, so the solution goes back at once with
            // CompleteWithError; ContentRejected reaches the same action through the final return.
            case ErrorType.Validation:
            case ErrorType.BlockedToMove:
                solution.Action = SolveErrorAction.CompleteWithError;
                return solution;

            case ErrorType.ContentRejected:
                solution.Action = SolveErrorAction.CompleteWithError;
                break;

            case ErrorType.SignatureLocked:
                await _signatureLockedErrorHandler.Process(solution, data);
                break;

            case ErrorType.AlreadyExists:
                await ProcessAlreadyExistsErrorAction(solution, data);
                break;

            case ErrorType.WasDeleted:
                await _wasDeletedErrorHandler.Process(solution, data);
                break;

            case ErrorType.DeletedParent:
                await ProcessDeletedParentErrorAction(solution, data);
                break;

            case ErrorType.ConnectionLost:
                await ProcessConnectionLostErrorAction(solution, data);
                break;

            case ErrorType.InternalServerError:
                await ProcessInternalServerErrorAction(solution, data);
                break;

            case ErrorType.ChildrenPendingDeletion:
                ProcessChildrenPendingDeletionErrorAction(solution);
                break;

            // The default arm also covers any ErrorType value without its own case, so such a
            // value is repeated under the NotIdentified policy, 3 attempts 3 seconds apart.
            case ErrorType.NotIdentified:
            default:
                await ProcessNotIdentifiedCase(data, solution);
                break;
        }

        return solution;
    }

    /// <summary>
    /// Server errors repeat under the stepped exponential policy: 2 s initial delay, factor 2,
    /// capped at 15 minutes, 39 repeats in total.
    /// </summary>
    private Task ProcessInternalServerErrorAction(ErrorSolution solution, ErrorData data)
    {
        _logger.Trace("Processing InternalServerError error action");
        solution.Action = SolveErrorAction.Repeat;
        solution.RepeatPolicy = ErrorRepeatPolicies.InternalServerErrorPolicy;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Defer sets no RepeatPolicy, so that property keeps its default.
    /// </summary>
    private void ProcessChildrenPendingDeletionErrorAction(ErrorSolution solution)
    {
        _logger.Trace("Processing ChildrenPendingDeletion error action");
        solution.Action = SolveErrorAction.Defer;
    }

    /// <summary>
    /// Connection loss repeats with delays starting at 2 s and doubling up to 12 minutes, at most
    /// 10 repeats.
    /// </summary>
    private Task ProcessConnectionLostErrorAction(ErrorSolution solution, ErrorData data)
    {
        _logger.Trace("Processing ConnectionLost error action");
        solution.Action = SolveErrorAction.Repeat;
        solution.RepeatPolicy = ErrorRepeatPolicies.ConnectionLostPolicy;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Decision order: a document conflict always fails; a created directory whose namesake is
    /// found in the cloud is merged with it; a created directory whose namesake is not found is
    /// retried; any other directory change gets a fresh unique name. Example: moving folder X into
    /// a parent that already holds X finds the namesake, but the change is Moved, not Created, so
    /// it ends in ReplaceWithUniqueDirectoryName.
    /// </summary>
    private async Task ProcessAlreadyExistsErrorAction(ErrorSolution solution, ErrorData data)
    {
        _logger.Trace("Processing AlreadyExists error action");

        if (data.Change.IsDocument)
        {
            CompleteWithDocumentAlreadyExistsError(solution, data);
            return;
        }

        // Looks the name up under the change's cloud parent; the result decides between merging
        // and the fallbacks below.
        var cloudDirectory = await FindConflictingCloudDirectory(data);

        if (ShouldMergeWithCloudDirectory(data.Change, cloudDirectory))
        {
            CompleteWithMergedDirectory(solution, data, cloudDirectory!);
            return;
        }

        // A create rejected as already existing while the lookup found nothing is repeated up to 3
        // times, 3 seconds apart, waiting for the conflicting directory to become visible.
        if (data.Change.Type == ChangeTypes.Created)
        {
            await RepeatUntilCloudDirectoryIsAvailable(solution, data);
            return;
        }

        await ReplaceWithUniqueDirectoryName(solution, data);
    }

    private void CompleteWithDocumentAlreadyExistsError(ErrorSolution solution, ErrorData data)
    {
        _logger.Warn("AlreadyExistsError for document", data);
        solution.Action = SolveErrorAction.CompleteWithError;
    }

    private Task<Directory?> FindConflictingCloudDirectory(ErrorData data)
    {
        return _remoteStorage.FindDirectory(
            data.Change.AccountId,
            data.Change.CloudParentId,
            data.Change.Name!,
            true
        );
    }

    /// <summary>
    /// Merge only when the cloud lookup found a directory and the change creates a directory; the
    /// property pattern also fails on a null change.
    /// </summary>
    private bool ShouldMergeWithCloudDirectory(LocalChange? change, Directory? cloudDirectory)
    {
        return cloudDirectory != null
               && change is {IsDirectory: true, Type: ChangeTypes.Created};
    }

    private Task RepeatUntilCloudDirectoryIsAvailable(ErrorSolution solution, ErrorData data)
    {
        solution.Action = SolveErrorAction.Repeat;
        solution.RepeatPolicy = ErrorRepeatPolicies.WaitUntilCloudDirectoryAvailablePolicy;
        return Task.CompletedTask;
    }

    private void CompleteWithMergedDirectory(ErrorSolution solution, ErrorData data, Directory cloudDirectory)
    {
        solution.Action = SolveErrorAction.CompleteWithResult;
        // The existing directory's id is handed back as the result of the create, so no second
        // directory is made for the same name.
        solution.ResultToComplete = new PushResult { CloudId = cloudDirectory.Id };

        _logger.Info("Merging created directory with existing cloud directory", solution, data);
    }

    private async Task ReplaceWithUniqueDirectoryName(ErrorSolution solution, ErrorData data)
    {
        var newName = await GetUniqueDirectoryName(data);
        _logger.Info("Generated unique directory name: " + newName);

        // The record copy keeps every other field of the change; only Name differs, and
        // ReplaceChange returns it in place of the original.
        var newChange = data.Change with
        {
            Name = newName
        };

        solution.Action = SolveErrorAction.ReplaceChange;
        solution.ChangeToReplace = newChange;
    }

    private async Task<string> GetUniqueDirectoryName(ErrorData errorData)
    {
        // ignoreCache forces a fresh listing so siblings created since the last cache fill are
        // counted; a null listing is treated as no siblings.
        var directoriesOnEnd = await _remoteStorage.GetDirectories(
            errorData.Change.AccountId,
            errorData.Change.CloudParentId,
            ignoreCache: true
        );

        var existingNames = directoriesOnEnd?.Select(d => d.Name)
                            ?? Enumerable.Empty<string>();

        return UniqueNameGenerator.NextDirectoryName(existingNames, errorData.Change.Name!);
    }

    /// <summary>
    /// Three outcomes: a move into the dead parent is dropped; a change other than document content
    /// fails; a document content change is rescued by recreating the dead ancestor chain and
    /// replaying the push under it.
    /// </summary>
    private async Task ProcessDeletedParentErrorAction(ErrorSolution solution, ErrorData data)
    {
        _logger.Debug("Processing DeletedParent error action");

        // Moving something into a dead parent: the destination really is gone, so
        // the move can never land. Let it go; the listing restores the node.
        if (data.Change.Type == ChangeTypes.Moved)
        {
            LetGoOfMoveIntoDeletedParent(solution, data);
            MarkParentDeletedOnServer(data.Change);
            return;
        }

        if (!data.Change.IsDocument || data.Change.Type != ChangeTypes.Content)
        {
            _logger.Warn("DeletedParent for non-document or non-Content change; completing with error.", data.Change);
            solution.Action = SolveErrorAction.CompleteWithError;
            MarkParentDeletedOnServer(data.Change);
            return;
        }

        DocumentNode? document;
        // The lock covers only the node lookup; it is released before the remote calls below, and
        // the document is locked again when written at the end.
        using (_fileLocker.WriteLock(data.Change.LocalId))
        {
            if (!TryGetLocalNode(data, out var localNode) || localNode is not DocumentNode doc)
            {
                _logger.Info("DeletedParent: node no longer in file tree; dropping change.", data.Change);
                solution.Action = SolveErrorAction.RemoveChange;
                return;
            }

            document = doc;
        }

        // Walk up the local tree to the first directory that still exists on the server.
        var resolved = await ResolveDeletedAncestorChain(document, data.Change.AccountId);
        // Null means the walk reached the root without finding a directory alive on the server, or
        // a local ancestor was missing.
        if (resolved is null)
        {
            _logger.Warn("DeletedParent: no surviving ancestor on server; completing with error.", document.Path);
            solution.Action = SolveErrorAction.CompleteWithError;
            MarkParentDeletedOnServer(data.Change); // force the parent into incoming sync
            return;
        }

        var (anchor, deadAncestors) = resolved.Value;
        // Non-null is certain here: the anchor is only returned after its CloudId was checked and
        // found on the server.
        var currentParentCloudId = anchor.CloudId!.Value;

        // Rebuild the dead ancestors top-down: the highest dead ancestor hangs off
        // the surviving anchor, and each lower one off the directory we just created.
        for (int i = deadAncestors.Count - 1; i >= 0; i--)
        {
            // Example: for A/B/C/doc with A alive and B, C dead, deadAncestors is [C, B]; i = 1
            // recreates B under A, i = 0 recreates C under the new B, and currentParentCloudId
            // ends as the new C's id.
            var deadDir = deadAncestors[i];
            Directory recreated;

            try
            {
                recreated = await _remoteStorage.CreateDirectory(data.Change.AccountId, currentParentCloudId, deadDir.Name);
            }
            catch (Exception ex)
            {
                // A failure at any level stops the rescue and the change completes with an error.
                ex.LogGenericException(_logger, "DeletedParent: failed to recreate ancestor; completing with error.", deadDir.Path);
                solution.Action = SolveErrorAction.CompleteWithError;
                MarkParentDeletedOnServer(data.Change); // force the parent into incoming sync
                return;
            }

            using (_fileLocker.WriteLock(deadDir.LocalId))
            {
                // The recreated directory takes the new cloud id and its new parent, so the next,
                // lower iteration hangs off it.
                _fileTree.SetCloudId(deadDir, recreated.Id);
                deadDir.CloudParentId = currentParentCloudId;
            }

            currentParentCloudId = recreated.Id;
            _logger.Info("DeletedParent: recreated ancestor as new cloud directory", deadDir.Path, deadDir.Name, recreated.Id);
        }

        using (_fileLocker.WriteLock(data.Change.LocalId))
        {
            // The document's old cloud id belonged under the deleted chain, so it is cleared here
            // and in the replayed change, which now points at the innermost recreated directory,
            // or at the anchor when nothing was dead.
            _fileTree.SetCloudId(document, null);
            document.CloudParentId = currentParentCloudId;
        }

        // Persisted once, after every recreated ancestor and the document have been updated.
        PersistTreeMutations(document.Path);

        var rescuedChange = data.Change with
        {
            CloudId = null,
            CloudParentId = currentParentCloudId
        };

        _logger.Info("DeletedParent: replaying document push under recreated parent chain", document.Path, rescuedChange.CloudParentId, deadAncestors.Count);

        solution.Action = SolveErrorAction.ReplaceChange;
        solution.ChangeToReplace = rescuedChange;
    }

    /// <summary>
    /// Walks up from the node's parent until it finds a directory that still exists on
    /// the server. Returns the surviving anchor plus the collected dead ancestors
    /// (ordered deepest-first), or null when no surviving ancestor is found.
    /// </summary>
    private async Task<(DirectoryNode Anchor, List<DirectoryNode> DeadAncestors)?> ResolveDeletedAncestorChain(DocumentNode document, long accountId)
    {
        var deadChain = new List<DirectoryNode>();
        // The walk starts at the document's parent and climbs until GetParent yields an empty or
        // null path.
        var cursorPath = document.Path.GetParent();

        while (!string.IsNullOrEmpty(cursorPath))
        {
            if (!_fileTree.TryGetDirectory(cursorPath, out var ancestor))
            {
                _logger.Warn("DeletedParent: local ancestor missing while walking up; aborting rescue.", cursorPath);
                return null;
            }

            // A directory with no CloudId is counted dead without asking the server.
            if (ancestor.CloudId is not null)
            {
                var cloudDir = await _remoteStorage.FindDirectory(accountId, ancestor.CloudId.Value, ignoreCache: true);
                if (cloudDir is not null)
                    return (ancestor, deadChain);
            }

            // Added as the walk climbs, so the list runs deepest-first.
            deadChain.Add(ancestor);
            cursorPath = cursorPath.GetParent();
        }

        return null;
    }

    /// <summary>
    /// The move that hit a deleted destination is dropped: the pending move is
    /// cleared from the node and the change is removed, so the listing restores the node.
    /// </summary>
    private void LetGoOfMoveIntoDeletedParent(ErrorSolution solution, ErrorData data)
    {
        string? movedNodePath = null;

        using (_fileLocker.WriteLock(data.Change.LocalId))
        {
            if (!TryGetLocalNode(data, out var localNode))
            {
                _logger.Info("DeletedParent: moved node no longer in file tree; dropping change.", data.Change);
            }
            else
            {
                _logger.Info("DeletedParent: destination gone; letting the move go for the listing to restore the node.", data.Change);
                // Clears just the Moved flag and keeps any others; for example, Moved | Content
                // becomes Content.
                localNode.LocalChanges &= ~ChangeTypes.Moved;
                movedNodePath = localNode.Path;
            }
        }

        // RemoveChange is set whether or not the node was found; only a found node needs its tree
        // state persisted.
        solution.Action = SolveErrorAction.RemoveChange;

        if (movedNodePath is not null)
        {
            PersistTreeMutations(movedNodePath);
        }
    }

    /// <summary>
    /// Marks the directory behind a change's cloud parent as deleted on the server,
    /// so the income sync lets it go.
    /// </summary>
    private void MarkParentDeletedOnServer(LocalChange change)
    {
        // The parent is looked up by cloud id; a directory from another account with that id is
        // skipped.
        if (!_fileTree.TryGetDirectory(change.CloudParentId, out var deadParent) || deadParent.AccountId != change.AccountId)
        {
            _logger.Info("DeletedParent: parent not in file tree; nothing to mark.", change);
            return;
        }

        using (_fileLocker.WriteLock(deadParent.LocalId))
        {
            deadParent.DeletedOnServer = true;
        }

        _logger.Info("DeletedParent: parent marked deleted on server for income sync to let it go.", deadParent.Path);
        PersistTreeMutations(deadParent.Path);
    }

    private bool TryGetLocalNode(ErrorData data, [NotNullWhen(true)] out IFileNode? localNode)
    {
        // Documents and directories are found in separate stores, chosen by the change kind.
        localNode = data.Change.IsDocument
            ? _localStorage.FindDocument(data.Change.LocalId)
            : _localStorage.FindDirectory(data.Change.LocalId);

        return localNode != null;
    }

    private void PersistTreeMutations(string nodePath)
    {
        // Changes are propagated up from the node, then the node is persisted if it is still in
        // the tree, otherwise the whole tree is saved.
        _fileTree.PropagateChangesUp(nodePath);

        if (_fileTree.TryGetNode(nodePath, out var node))
            _fileTree.PersistNode(node);
        else
            _fileTree.Save();
    }
}
