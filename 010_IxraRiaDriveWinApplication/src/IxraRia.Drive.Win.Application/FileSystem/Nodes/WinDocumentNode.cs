/*
 * Adds Windows file attributes, a security descriptor and a concurrent map of open handles to a
 * document node, which reports itself as syncable. The version store and the optional backup
 * service pass straight to the base constructor.
 */
using System.IO;
using Newtonsoft.Json;
using System.Security.AccessControl;
using System.Collections.Concurrent;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Win.Application.FileSystem.Handles;

namespace IxraRia.Drive.Win.Application.FileSystem.Nodes;

/// <summary>
/// Windows drive version of DocumentNode. Extends DocumentNode with tracking of its open handles.
/// </summary>
public class WinDocumentNode : DocumentNode, IHasFileAttributes, IWinNode
{
    public WinDocumentNode(string path, 
        IDocumentVersionStore versionStore, 
        IBackupService? backupService = null) 
        : base(path, versionStore, backupService)
    {
    }

    public override bool IsSyncable { get; } = true;

    /// <summary>
    /// Keyed by a native-sized integer and safe for concurrent add and remove. JsonIgnore keeps
    /// these live handles out of the serialized node, as it does for Security.
    /// </summary>
    [JsonIgnore]
    public ConcurrentDictionary<nint, FileHandle> Handles { get; } = new();
    
    public virtual FileAttributes Attributes { get; set; }

    [JsonIgnore]
    public FileSystemSecurity? Security { get; set; }
}
