using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Builds the file tree's nodes, from the cloud or for a local path. The head (the drive's platform) provides it.
/// </summary>
public interface INodeFactory
{
    Task<IDocumentNode> CreateDocument(Document cloudNode, DirectoryNode parent);
    Task<IDocumentNode> CreateDocument(string path, DirectoryNode parent);
    Task<DirectoryNode> CreateDirectory(Directory cloudNode, DirectoryNode parent, DirectoryKind kind);
    Task<DirectoryNode> CreateDirectory(string path, DirectoryKind kind, DirectoryNode? parent = null);
    Task<DirectoryNode> CreateRoot(string path);
    Task<IDirectoryNode> CreateRoot();
    Task<AccountNode> CreateAccountDirectory(Account account);
}
