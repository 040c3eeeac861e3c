namespace IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;

/// <summary>
/// Keeps the identity snapshot salvaged from a tree file before the tree is rebuilt.
/// </summary>
public interface ITreeIdentitySnapshotStore
{
    void Save(TreeIdentitySnapshot snapshot);
    TreeIdentitySnapshot? TryLoad();
}
