/*
 * One numbered tree change: removed paths plus inserted or updated nodes.
 */
namespace IxraRia.Drive.Application.FileSystem.FileTree.Journal;

public sealed record FileTreeChange(
    long Sequence,
    IReadOnlyList<string> RemovedPaths,
    IReadOnlyList<IFileNode> UpsertedNodes);
