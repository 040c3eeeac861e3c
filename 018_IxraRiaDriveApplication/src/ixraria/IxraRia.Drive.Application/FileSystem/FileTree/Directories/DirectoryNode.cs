using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

public abstract class DirectoryNode : FileNode, IDirectoryNode {

	public DateTime CloudTreeUpdatedAt { get; set; }

	public virtual bool IsRoot { get; set; }

	public virtual bool IsAccountRoot { get; set; }

	public override bool IsSyncable => !IsRoot && !IsAccountRoot;

	public DirectoryKind Kind { get; set; }

	public FolderClientAccess? DirectoryClientAccess { get; set; }

	public bool DeletedOnServer { get; set; }

	public DateTime LastSyncTime { get; set; }
}
