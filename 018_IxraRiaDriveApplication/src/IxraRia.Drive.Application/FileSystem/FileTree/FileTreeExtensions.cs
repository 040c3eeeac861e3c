using System.Diagnostics.CodeAnalysis;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

/// <summary>
/// Each lookup searches only the index matching the isDirectory flag. A miss in that index never
/// falls back to the other kind.
/// </summary>
public static class FileTreeExtensions
{
    /// <summary>
    /// Returns the node with the given cloud id, or null if there is none.
    /// </summary>
    public static IFileNode GetNode(this IFileTree fileTree, long cloudId, bool isDirectory)
    {
        TryGetNode(fileTree, cloudId, isDirectory, out var node);
        return node;
    }


    /// <summary>
    /// Tries to get node by cloud id.
    /// </summary>
    /// <returns>True if the node was found, otherwise false.</returns>
    public static bool TryGetNode(this IFileTree fileTree, long cloudId, bool isDirectory, [NotNullWhen(true)] out IFileNode? node)
    {
        // A directory and a document that share a cloud id are never confused, because only one of
        // the two indexes is consulted.
        if (isDirectory)
        {
            if (fileTree.TryGetDirectory(cloudId, out var directoryNode))
            {
                node = directoryNode;
                return true;
            }
        }
        else
        {
            if (fileTree.TryGetDocument(cloudId, out var documentNode))
            {
                node = documentNode;
                return true;
            }
        }

        // Reached only on a miss; node is null exactly when false is returned.
        node = null;
        return false;
    }

    /// <summary>
    /// Returns the node with the given name under the parent, or null if there is none.
    /// </summary>
    public static IFileNode GetNode(this IFileTree fileTree, DirectoryNode parent, string name, bool isDirectory)
    {
        TryGetNode(fileTree, parent, name, isDirectory, out var node);

        return node;
    }

    /// <summary>
    /// Tries to get node by parent and name.
    /// </summary>
    /// <returns>True if the node was found, otherwise false.</returns>
    public static bool TryGetNode(this IFileTree fileTree, DirectoryNode parent, string name, bool isDirectory, [NotNullWhen(true)] out IFileNode? node)
    {
        // As with the cloud-id lookup, the flag decides which kind is searched under the parent.
        if (isDirectory)
        {
            if (fileTree.TryGetDirectory(parent, name, out var directoryNode))
            {
                node = directoryNode;
                return true;
            }
        }
        else
        {
            if (fileTree.TryGetDocument(parent, name, out var documentNode))
            {
                node = documentNode;
                return true;
            }
        }

        node = null;
        return false;
    }
}
