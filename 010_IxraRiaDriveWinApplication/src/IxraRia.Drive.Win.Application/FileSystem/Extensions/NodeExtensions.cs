using FileAttributes = System.IO.FileAttributes;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Win.Application.FileSystem.Nodes;

namespace IxraRia.Drive.Win.Application.FileSystem.Extensions;

public static class NodeExtensions
{
    /// <summary>
    /// Stored attributes that are passed through to the attributes reported for a node.
    /// </summary>
    private const FileAttributes ReportedAttributesMask = FileAttributes.Hidden;

    public static void SetAttributes(this IFileNode node, FileAttributes attributes)
    {
        // Nodes without attribute storage silently ignore the set, so a later GetAttributes on
        // them still returns None.
        if (node is IHasFileAttributes has)
        {
            has.Attributes = attributes;
        }
    }

    public static FileAttributes GetAttributes(this IFileNode node)
    {
        if (node is IHasFileAttributes has)
        {
            return has.Attributes;
        }

        return FileAttributes.None;
    }

    /// <summary>
    /// The attribute set a Dokan read-side callback should report for a node.
    /// <para>
    /// Only the stored <see cref="FileAttributes.Hidden"/> flag is kept; <see cref="FileAttributes.Directory"/>
    /// is added for directories, and a file with nothing left is reported as <see cref="FileAttributes.Normal"/>.
    /// </para>
    /// </summary>
    public static FileAttributes ToReportedAttributes(this IFileNode node)
    {
        // Masking drops every stored flag except Hidden. For example, a stored Hidden|ReadOnly is
        // reported as Hidden.
        var stored = node.GetAttributes() & ReportedAttributesMask;
        if (node.IsDirectory)
            return FileAttributes.Directory | stored;

        return stored == FileAttributes.None ? FileAttributes.Normal : stored;
    }

    /// <summary>
    /// Converts abstract IFileNode to implementation of the WinFS specific IWinNode.
    /// </summary>
    public static IWinNode AsWinNode(this IFileNode node)
    {
        // Direct cast: throws InvalidCastException when the node does not implement IWinNode.
        return (IWinNode)node;
    }
}
