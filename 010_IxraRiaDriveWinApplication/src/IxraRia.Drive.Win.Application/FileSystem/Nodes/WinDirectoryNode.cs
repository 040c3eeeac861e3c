/*
 * Adds Windows file attributes and a security descriptor to a directory node. The path, kind and
 * client access pass straight to the base constructor; the kind defaults to Default and the client
 * access to null.
 */
using System.IO;
using Newtonsoft.Json;
using System.Security.AccessControl;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Win.Application.FileSystem.Nodes;

/// <summary>
/// Windows drive version of DirectoryNode, carrying file attributes and security.
/// </summary>
public class WinDirectoryNode : DirectoryNode, IHasFileAttributes, IWinNode
{
    public WinDirectoryNode(string path,
        DirectoryKind kind = DirectoryKind.Default,
        FolderClientAccess? clientAccess = null) : base(path, kind, clientAccess)
    {
    }

    public virtual FileAttributes Attributes { get; set; }

    /// <summary>
    /// Left out of Newtonsoft.Json serialization, so only the attributes survive a round trip.
    /// </summary>
    [JsonIgnore]
    public FileSystemSecurity? Security { get; set; }
}
