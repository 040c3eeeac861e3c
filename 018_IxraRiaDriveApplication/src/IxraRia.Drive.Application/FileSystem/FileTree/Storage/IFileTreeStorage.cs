namespace IxraRia.Drive.Application.FileSystem.FileTree;

/// <summary>
/// Where the file tree's snapshot is kept.
/// </summary>
public interface IFileTreeStorage
{
    string FilePath { get; }

    /// <summary>
    /// Reads the last snapshot, or the one before it when the last cannot be read.
    /// </summary>
    PersistedFileTree Read();

    void Write(Dictionary<string, IFileNode> nodes);
}
