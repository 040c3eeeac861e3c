/*
 * Moves or renames a file or directory in the local file tree on a Dokan request and queues the
 * change for upload. Handle resolves the source node and both parent directories and classifies
 * the request as a move, a rename or both. It validates the request against the server within the
 * Dokan timeout. Then it takes write locks on both paths, both parents and the node in a fixed
 * order. Under those locks it re-checks the source, may replace an existing target, renames the
 * tree entry, and flags and syncs the node.
 */
using System;
using System.IO;
using System.Linq;
using DokanNet;
using IxraRia.Common.Extensions;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Specifications;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Drive.Application.Services.Validation;
using IxraRia.Drive.Win.Application.FileSystem.Handles;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.TreeReadWrite;

public class HandlerMoveFile(
    IFileTree fileTree,
    IOutcomeSyncService outcomeSync,
    IHandleManager handleManager,
    FileLocker locker,
    IMoveValidationService moveValidationService,
    IRenameValidationService renameValidationService,
    TempFileChecker tempFileChecker)
    : FileOperationHandlerBase(fileTree)
{
    public virtual NtStatus Handle(string oldPath, string newPath, bool replace)
    {
        try
        {
            Logger.Info("Path changed", oldPath, newPath);
            
            // Path.GetDirectoryName returns null for a root path, so the root itself cannot be
            // moved.
            var sourceParentPath = Path.GetDirectoryName(oldPath);
            if (sourceParentPath == null)
            {
                Logger.Warn("Source parent path cannot be root", oldPath);
                return NtStatus.ObjectNameNotFound;
            }
                
            var targetParentPath = Path.GetDirectoryName(newPath);
            var newName = Path.GetFileName(newPath);
            if (targetParentPath == null || newName == null)
            {
                Logger.Warn("New path cannot be in root directory", newPath);
                return NtStatus.ObjectNameNotFound;
            }
            
            // Differing root directories are only logged here, and the request continues like any
            // other move.
            var isCrossAccount = sourceParentPath.GetRootDirectory() != targetParentPath.GetRootDirectory();
            if (isCrossAccount)
            {
                Logger.Info("Account changed", oldPath, newPath);
            }
            
            if (!FileTree.TryGetNode(oldPath, out var sourceNode))
            {
                Logger.Info("Source file not found", oldPath);
                return NtStatus.ObjectNameNotFound;
            }
            if (!FileTree.TryGetDirectory(sourceParentPath, out var sourceParent))
            {
                Logger.Info("Parent directory not found", sourceParentPath, targetParentPath);
                return DokanResult.PathNotFound;
            }

            if (!FileTree.TryGetDirectory(targetParentPath, out var targetParent))
            {
                Logger.Info("Parent directory not found", sourceParentPath, targetParentPath);
                return DokanResult.PathNotFound;
            }

            // A move is detected by comparing the source's parent id with the target parent's
            // cloud id, not by comparing path strings.
            bool isMove = sourceNode.ParentId != targetParent.CloudId;

            // Ordinal comparison makes a case-only change, such as "a.txt" to "A.txt", count as a
            // rename.
            bool isRename = !string.Equals(
                Path.GetFileName(oldPath),
                newName,
                StringComparison.Ordinal
            );

            if (tempFileChecker.IsTempFilePath(oldPath) || tempFileChecker.IsTempFilePath(newPath))
            {
                // A temporary-file path on either side allows overwriting an existing target,
                // whatever the caller asked.
                replace = true;
            }

            // When the request is both a move and a rename, only the move is validated. CanRename
            // runs only for requests that keep the same parent.
            var validateResult = isMove
                ? CanMove(sourceNode, targetParent)
                : CanRename(sourceNode, newName);

            if (validateResult.IsDenied)
            {
                Logger.Info(
                    (isMove ? "Move" : "Rename") + " operation denied",
                    validateResult.DenyMessage
                );

                return NtStatus.PrivilegeNotHeld;
            }

            // Parents are sorted by LocalId and paths case-insensitively so that concurrent
            // operations take these locks in the same sequence. This keeps two opposite moves from
            // each holding a lock the other needs.
            var parents = new[] { sourceParent, targetParent}.OrderBy(d => d.LocalId).ToList();
            var orderedPaths = new[] { oldPath, newPath }
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            using var firstPathLock = locker.WriteLock(orderedPaths[0]);
            using var secondPathLock = locker.WriteLock(orderedPaths[1], orderedPaths[0]);
            // Validation ran before any lock was taken and may have waited on the server, so the
            // source is looked up again. A missing node, or a different LocalId at oldPath, ends
            // the request with ObjectNameNotFound.
            if (!FileTree.TryGetNode(oldPath, out var sourceNodeAfterValidation) ||
                sourceNodeAfterValidation.LocalId != sourceNode.LocalId)
            {
                Logger.Info("Source file changed while the move was being validated", oldPath);
                return NtStatus.ObjectNameNotFound;
            }

            sourceNode = sourceNodeAfterValidation;
            if (FileTree.TryGetNode(newPath, out var existingNode))
            {
                Logger.Info("Existing node found in target path", newPath);
            }

            using var firstParentLock = locker.WriteLock(parents[0]);
            using var secondParentLock = locker.WriteLock(parents[1], parents[0]);
            using var nodeLock = locker.WriteLock(sourceNode);
            
            // An existing entry with the source's own LocalId is the source itself rather than a
            // collision, so it goes straight to the rename.
            if (existingNode != null && existingNode.LocalId != sourceNode.LocalId)
            {
                if (!replace)
                {
                    return NtStatus.ObjectNameCollision;
                }

                // A file cannot replace a directory or the reverse. Both cases give
                // ObjectNameCollision even when replace is set.
                if (sourceNode.IsDirectory != existingNode.IsDirectory)
                {
                    Logger.Info("Cannot replace with different node type");
                    return NtStatus.ObjectNameCollision;
                }
                
                using var existingLock = locker.WriteLock(existingNode);
                
                if (handleManager.HasWriteHandles(existingNode))
                {
                    Logger.Info("Cannot replace file with open write handles", newPath);
                    return OperationStatuses.AccessDenied;
                }

                // The replaced node is removed with TrashReason.Replaced, and this removal is not
                // sent to outcome sync here.
                DeleteExistingNode(existingNode);
            }

            FileTree.Rename(oldPath, newPath);

            // The node is fetched again at its new path. If it cannot be found, the request still
            // reports Success without flagging or syncing anything.
            if (FileTree.TryGetNode(newPath, out var node))
            {
                ChangeTypes changeTypes = ChangeTypes.None;
                if (isMove) changeTypes |= ChangeTypes.Moved;
                if (isRename) changeTypes |= ChangeTypes.Renamed;
                
                node.LocalChanges |= changeTypes;

                // Each change type is sent as its own sync request, so a move to a new name yields
                // two requests. A request with neither change flags nothing and sends nothing.
                if (changeTypes.HasFlag(ChangeTypes.Moved))
                    outcomeSync.SendToSync(node, ChangeTypes.Moved);
                if (changeTypes.HasFlag(ChangeTypes.Renamed))
                    outcomeSync.SendToSync(node, ChangeTypes.Renamed);
                
                Logger.Info((isMove ? "Move" : "Rename") + " completed", oldPath, newPath, changeTypes);
            }
            
            return NtStatus.Success;
        }
        catch (TimeoutException exception)
        {
            // Move/rename validation can wait for the server. Report a timeout instead of an error.
            Logger.Warn(exception, "Move gave up waiting for the server to validate it", oldPath, newPath);
            return NtStatus.IoTimeout;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error in move operation", oldPath, newPath);
            return ex.Convert();
        }
    }

    /// <summary>
    /// Blocks on the rename validation within the Dokan callback budget, passing the entry type
    /// from IsDirectory and a fresh context. A timeout reaches Handle's TimeoutException handler.
    /// </summary>
    private ValidateResult CanRename(IFileNode sourceNode, string newName)
    {
        return DokanCallbackBudget.RunSyncWithinDokanTimeout(
            renameValidationService.CanRename(
                sourceNode,
                sourceNode.IsDirectory ? FileEntryType.Directory : FileEntryType.Document,
                newName,
                new RenameOperationContext()));
    }

    /// <summary>
    /// Works like CanRename, but validates placing the node under targetParent.
    /// </summary>
    private ValidateResult CanMove(IFileNode sourceNode, DirectoryNode targetParent)
    {
        return DokanCallbackBudget.RunSyncWithinDokanTimeout(
            moveValidationService.CanMove(
                sourceNode,
                sourceNode.IsDirectory ? FileEntryType.Directory : FileEntryType.Document,
                targetParent,
                new MoveOperationContext()));
    }

    /// <summary>
    /// Chooses directory or document removal by the node's own type, using its current path.
    /// </summary>
    private void DeleteExistingNode(IFileNode node)
    {
        if (node.IsDirectory)
            FileTree.RemoveDirectory(node.Path, TrashReason.Replaced);
        else
            FileTree.RemoveDocument(node.Path, TrashReason.Replaced);
    }
}
