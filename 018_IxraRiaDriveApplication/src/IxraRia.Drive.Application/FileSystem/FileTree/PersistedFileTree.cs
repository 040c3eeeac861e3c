/*
 * Pairs string-keyed nodes with an IsPreviousGeneration flag.
 */
namespace IxraRia.Drive.Application.FileSystem.FileTree;

public readonly record struct PersistedFileTree(
    Dictionary<string, IFileNode> Nodes,
    bool IsPreviousGeneration);
