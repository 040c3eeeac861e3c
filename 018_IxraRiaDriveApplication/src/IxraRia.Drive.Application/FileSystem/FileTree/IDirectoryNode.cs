using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

/// <summary>
/// A directory of the local file tree (see <see cref="DirectoryNode"/>).
/// </summary>
public interface IDirectoryNode : IFileNode
{
    DirectoryKind Kind { get; set; }
    FolderClientAccess? DirectoryClientAccess { get; set; }
}
