using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

public abstract class DirectoryNode : FileNode, IDirectoryNode, IHasDirectoryKind {

	protected DirectoryNode(string path, DirectoryKind kind = DirectoryKind.Default, FolderClientAccess? clientAccess = null)
		: base(path, isDocument: false) {
		Kind = kind;
		DirectoryClientAccess = clientAccess;
	}

	public DateTime CloudTreeUpdatedAt { get; set; }

	public virtual bool IsRoot { get; set; }

	public virtual bool IsAccountRoot { get; set; }

	public override bool IsSyncable => !IsRoot && !IsAccountRoot;

	public DirectoryKind Kind { get; set; }

	public FolderClientAccess? DirectoryClientAccess { get; set; }

	public bool DeletedOnServer { get; set; }

	public DateTime LastSyncTime { get; set; }

	/// <summary>
	/// Loads what the directory needs from the server before its children are synced; only an account's root has
	/// anything to load (<see cref="AccountNode"/>).
	/// </summary>
	public virtual Task EnsureNodeLoadedAsync(Interfaces.IFileTree fileTree) => Task.CompletedTask;
}
