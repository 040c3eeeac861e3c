/*
 * Adds Windows file attributes and a security descriptor to the account node, and reports the
 * account node as not syncable.
 */
using System.IO;
using System.Security.AccessControl;
using Newtonsoft.Json;
using IxraRia.Drive.Application.FileSystem;

namespace IxraRia.Drive.Win.Application.FileSystem.Nodes;

/// <summary>
/// Windows drive version of AccountNode, carrying file attributes and security.
/// </summary>
public class WinAccountNode : AccountNode, IHasFileAttributes, IWinNode
{
    public WinAccountNode(string path, IAccountRootProvider accountRootProvider)
        : base(path, accountRootProvider)
    {
    }
    
    public override bool IsSyncable { get; } = false;

    public virtual FileAttributes Attributes { get; set; }

    /// <summary>
    /// Newtonsoft.Json skips this, so a serialized node keeps its attributes but not its security.
    /// </summary>
    [JsonIgnore]
    public FileSystemSecurity? Security { get; set; }
}
