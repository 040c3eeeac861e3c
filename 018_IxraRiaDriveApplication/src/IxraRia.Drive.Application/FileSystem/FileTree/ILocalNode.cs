namespace IxraRia.Drive.Application.FileSystem.FileTree;

/// <summary>
/// A node of the local file tree, as the <see cref="FileLocker"/> locks it: by its stable local id.
/// </summary>
public interface ILocalNode
{
    Guid LocalId { get; }
}
