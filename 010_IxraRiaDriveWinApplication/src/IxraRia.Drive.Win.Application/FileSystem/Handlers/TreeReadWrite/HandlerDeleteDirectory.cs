/*
 * Handles a Dokan directory-delete request against the file tree. It finds the directory node,
 * write-locks it, and refuses deletion if the deletion specification fails or the directory still
 * has children. Otherwise it flags the node as locally deleted, queues it for outgoing sync and
 * removes it from the tree. Any exception is logged and converted to an NtStatus.
 */
using DokanNet;
using System;

using IxraRia.Common.Extensions;
using IxraRia.Core.Domain.Specifications;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.TreeReadWrite;

public class HandlerDeleteDirectory(
    IFileTree fileTree,
    IOutcomeSyncService outcomeSync,
    DirectoryCanDeleteSpecification canDeleteSpecification,
    FileLocker locker)
    : FileOperationHandlerBase(fileTree)
{
    public virtual NtStatus Handle(string normalizedPath, IDokanFileInfo? info)
    {
        try
        {
            if (!FileTree.TryGetDirectory(normalizedPath, out DirectoryNode? node))
            {
                Logger.Info("Directory not found", normalizedPath);
                return NtStatus.ObjectNameNotFound;
            }

            // The lock is released only when the method returns, so the specification check,
            // emptiness test, flagging and removal all run under it.
            using var nodeLock = locker.WriteLock(node);

            var checkResult = canDeleteSpecification.Check(node);
            if (checkResult.Failed)
            {
                Logger.Warn(checkResult.Message, node);
                return NtStatus.CannotDelete;
            }

            var children = FileTree.GetChildren(normalizedPath);
            // Any child, file or directory, blocks deletion; nothing is removed recursively.
            if (children.Count > 0)
            {
                return NtStatus.DirectoryNotEmpty;
            }
            
            // OR-ing keeps any earlier local change bits, and the node is queued for sync before
            // it leaves the tree.
            node.LocalChanges |= ChangeTypes.Deleted;
            outcomeSync.SendToSync(node, ChangeTypes.Deleted);
            
            FileTree.RemoveDirectory(normalizedPath, TrashReason.DeletedLocally);
            return NtStatus.Success;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error in HandlerDeleteDirectory", info, normalizedPath);
            return ex.Convert();
        }
    }

}
