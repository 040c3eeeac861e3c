/*
 * Event data pairing a file-tree node with the type of change it went through.
 */
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Services.Sync.Outcome;

namespace IxraRia.Drive.Application.Interfaces;

public sealed class NodeSyncEventArgs(IFileNode node, ChangeTypes changeType) : EventArgs
{
    public IFileNode Node { get; } = node;
    public ChangeTypes ChangeType { get; } = changeType;
}
