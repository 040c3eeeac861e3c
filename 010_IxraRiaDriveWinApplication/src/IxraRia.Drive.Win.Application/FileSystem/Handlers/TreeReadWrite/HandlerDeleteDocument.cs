/*
 * Handles a Dokan file-delete request against the file tree. Files whose extension marks them as
 * temporary skip the deletion specification and the writing-handle check. They are removed without
 * being flagged or synced. Every other file must pass both checks, and is then marked locally
 * deleted, queued for outgoing sync and removed. Exceptions are logged and converted to an
 * NtStatus.
 */
using DokanNet;
using System;
using System.Linq;
using IxraRia.Common.Extensions;
using IxraRia.Core.Domain.Specifications;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.TreeReadWrite;

public class HandlerDeleteDocument(
    IFileTree fileTree,
    IOutcomeSyncService outcomeSync,
    FileLocker fileLocker,
    DocumentCanDeleteSpecification canDeleteSpecification)
    : FileOperationHandlerBase(fileTree)
{
    public virtual NtStatus Handle(string normalizedPath, IDokanFileInfo info)
    {
        try
        {
            if (!FileTree.TryGetDocument(normalizedPath, out var node))
            {
                Logger.Info("File not found for deletion", normalizedPath);
                return NtStatus.ObjectNameNotFound;
            }
            
            var extension = Path.GetExtension(normalizedPath);
            // For example, ".TMP" matches the case-insensitive equality, and "a.tmp old" gives
            // ".tmp old", which matches the ".tmp " prefix with its trailing space. ".tmpx"
            // matches neither test.
            var isTemp = extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase) ||
                         extension.StartsWith(".tmp ", StringComparison.OrdinalIgnoreCase);
            
            if(!isTemp)
            {
                // The specification runs before the write lock is taken, and a failure returns
                // AccessDenied rather than CannotDelete.
                var checkResult = canDeleteSpecification.Check(node);
                if (checkResult.Failed)
                {
                    Logger.Warn(checkResult.Message, node);
                    return OperationStatuses.AccessDenied;
                }
            }

            using var nodeLock = fileLocker.WriteLock(node);
            
            // Checked under the write lock; a temporary file is deleted even while it has writing
            // handles.
            if (node.IsLockedForWrite && !isTemp)
            {
                Logger.Warn("Cannot delete file - has writing handles", normalizedPath);
                return OperationStatuses.AccessDenied;
            }

            // Only non-temporary deletions are recorded in LocalChanges and sent to sync.
            if (!isTemp)
            {
                node.LocalChanges |= ChangeTypes.Deleted;
                outcomeSync.SendToSync(node, ChangeTypes.Deleted);
            }
            
            FileTree.RemoveDocument(normalizedPath, TrashReason.DeletedLocally);
            
            Logger.Info("File deleted", normalizedPath);
            return NtStatus.Success;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error in HandlerDeleteDocument", info, normalizedPath);
            return ex.Convert();
        }
    }
}
