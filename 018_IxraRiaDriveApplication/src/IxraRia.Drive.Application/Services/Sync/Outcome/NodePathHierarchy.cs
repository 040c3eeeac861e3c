using System.Runtime.CompilerServices;

namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// Compares <c>LocalChange.NodePath</c> values, which can be recorded with either separator
/// (<c>'/'</c> or <c>'\'</c>). The comparison is case-insensitive.
/// </summary>
public static class NodePathHierarchy
{
    /// <returns>true if <paramref name="nodePath"/> addresses a node strictly below the node at <paramref name="ancestorNodePath"/></returns>
    public static bool IsDescendantOf(string nodePath, string ancestorNodePath)
    {
        ArgumentNullException.ThrowIfNull(nodePath);
        ArgumentNullException.ThrowIfNull(ancestorNodePath);

        var node = nodePath.Replace('/', '\\');
        // A trailing separator on the ancestor is ignored, so "a\" behaves like "a".
        var ancestor = ancestorNodePath.Replace('/', '\\').TrimEnd('\\');

        // "A/b" descends from "a\", but "ab" does not, and neither does "a\" itself.
        return node.Length > ancestor.Length + 1
            && node.StartsWith(ancestor, StringComparison.OrdinalIgnoreCase)
            && node[ancestor.Length] == '\\';
    }
}
