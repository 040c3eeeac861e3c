using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Services;
using IxraRia.Drive.Win.Application.FileSystem.Handles;
using IxraRia.Common.Logging;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;

/// <summary>
/// Base class for file operation handlers
/// </summary>
public abstract class FileOperationHandlerBase
{
    private readonly string _callerPath;

    protected FileOperationHandlerBase(
        IFileTree fileTree,
        [CallerFilePath] string callerFilePath = "")
    {
        FileTree = fileTree;
        _callerPath = callerFilePath;
    }

    protected IFileTree FileTree { get; }

    /// <summary>
    /// The logger is looked up on every access. Its name is the source file of the derived
    /// constructor, captured through CallerFilePath.
    /// </summary>
    protected ILogger Logger => LogManager.GetLogger(_callerPath);

    /// <summary>
    /// Resolves a document through the open handle's node when it is a document, otherwise by path.
    /// </summary>
    protected bool TryResolveDocument(string normalizedPath, FileHandle? fileHandle, [NotNullWhen(true)] out IDocumentNode? documentNode)
    {
        // The handle's document wins over the path, so operations keep following a document
        // renamed while open. A handle on a non-document node falls back to path lookup.
        if (fileHandle?.Node is IDocumentNode handleDocument)
        {
            LogIfPathMovedOn(normalizedPath, handleDocument);
            documentNode = handleDocument;
            return true;
        }

        return FileTree.TryGetDocument(normalizedPath, out documentNode);
    }

    /// <summary>
    /// Resolves a node through the open handle when there is one, otherwise by path.
    /// </summary>
    protected bool TryResolveNode(string normalizedPath, FileHandle? fileHandle, [NotNullWhen(true)] out IFileNode? node)
    {
        // Any handle, whatever its node type, is preferred over looking up the path.
        if (fileHandle != null)
        {
            LogIfPathMovedOn(normalizedPath, fileHandle.Node);
            node = fileHandle.Node;
            return true;
        }

        return FileTree.TryGetNode(normalizedPath, out node);
    }

    private void LogIfPathMovedOn(string normalizedPath, IFileNode handleNode)
    {
        // Case-insensitive, so a path differing only in case is not logged as moved.
        if (string.Equals(handleNode.Path, normalizedPath, StringComparison.OrdinalIgnoreCase))
            return;

        Logger.Debug("The path moved while the handle was open; the operation follows the handle's node",
            normalizedPath, handleNode.Path);
    }
}
