/*
 * Answers a file-information query for any node, not only documents, by resolving it from the open
 * handle or the path and copying its metadata into Dokan's FileInformation.
 */
using DokanNet;

using IxraRia.Drive.Win.Application.FileSystem.Extensions;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;
using IxraRia.Drive.Win.Application.FileSystem.Handles;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.FileReadWrite;

public class HandlerGetFileInfo(IFileTree fileTree) : FileOperationHandlerBase(fileTree)
{
    public virtual NtStatus GetFileInformation(string normalizedPath, out FileInformation fileInfo, IDokanFileInfo info)
    {
        // The out value is set first so every return, including failures, hands Dokan a defined
        // object.
        fileInfo = new FileInformation();

        try
        {
            // Use the context to get the node directly
            var context = info.Context as FileHandle;

            // A context that is not a FileHandle arrives here as null.
            if (!TryResolveNode(normalizedPath, context, out var fileNode))
            {
                Logger.Info("File not found for getting information", normalizedPath);
                return DokanResult.FileNotFound;
            }

            var metadata = fileNode.GetMetadata();
            // Attributes come from the node's reported form rather than from the metadata record,
            // while the name, times and size come from metadata.
            fileInfo.Attributes = fileNode.ToReportedAttributes();
            fileInfo.FileName = metadata.Name;
            fileInfo.CreationTime = metadata.CreationTime;
            fileInfo.LastAccessTime = metadata.LastAccessTime;
            fileInfo.LastWriteTime = metadata.LastWriteTime;
            fileInfo.Length = metadata.Size;

            return DokanResult.Success;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error getting file information", normalizedPath);
            // Any failure yields the generic Dokan error, not a status mapped from the exception
            // as the other handlers do.
            return DokanResult.Error;
        }
    }
}
