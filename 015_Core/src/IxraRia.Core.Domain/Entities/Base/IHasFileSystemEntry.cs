using System.ComponentModel.DataAnnotations;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Entities.Base;

/// <summary>
/// Values are set explicitly, so reordering the members keeps their numbers.
/// </summary>
public enum FileEntryType
{
	Document = 0,
	Directory = 1,
}

public interface IFile
{
	long Id { get; }
	long AccountId { get; }
	/// <summary>
	/// Nullable, so an entry may have no parent directory.
	/// </summary>
	long? ParentId { get; }
	string Name { get; }
}

/// <summary>
/// Represents a type which has an Id (with [Required] attribute).
/// </summary>
public interface IHasId
{
	[Required]
	long Id { get; }
}

/// <summary>
/// Represents a type which has a parent.
/// </summary>
public interface IHasParent
{
	long? ParentId { get; }
}


/// <summary>
/// Approval is four separate flags, so more than one can be true at once.
/// </summary>
public interface IApproveDocument
{
	bool IsApproved { get; set; }
	bool IsDisapproved { get; set; }
	bool IsPendingApproval { get; set; }
	bool IsNeedApproval { get; set; }
	string[] DisapproveReason { get; set; }
}

public interface IHasFilePolicy
{
	FilePolicy Policy { get; }
}

public interface IHasDirectoryKind
{
	DirectoryKind Kind { get; }
}

public interface IDirectory : IFile, IHasDirectoryKind
{
	/// <summary>
	/// Nullable, so a directory may carry no client access value.
	/// </summary>
	FolderClientAccess? DirectoryClientAccess { get; set; }
}
