/*
 * Folder access for clients; Read is 0, so an unset value reads as Read.
 */
namespace IxraRia.Core.Domain.ValueObjects;

public enum FolderClientAccess
{
	Read,
	ReadWrite,
	NoAccess
}
