/*
 * File action flags, each a distinct power of two, so any set combines with bitwise OR and is
 * tested with HasFlag or a mask.
 */
namespace IxraRia.Core.Domain.ValueObjects;

[Flags]
public enum FilePermissions
{
	None = 0,
	CanCreate = 1 << 0,
	CanUpdate = 1 << 1,
	CanDestroy = 1 << 2,
	CanMove = 1 << 3,
	CanCreateFileRequest = 1 << 4,
	CanDuplicate = 1 << 5,
	CanCancelSignatureRequest = 1 << 6,
	CanCreateSignatureRequest = 1 << 7,
	CanVoidSignatureRequest = 1 << 8,
	CanEditUserAccess = 1 << 9,
	CanMarkAsRead = 1 << 10,
	CanMarkAsReadForClient = 1 << 11,
	CanRequestApproval = 1 << 12,
	CanResetSignatureRequestFailedKba = 1 << 13,
	CanUnlock = 1 << 14,
	CanDownload = 1 << 15,
	/// <summary>
	/// Equals 30 (2+4+8+16), and leaves out CanCreate.
	/// </summary>
	CanAllForDirectory = CanUpdate | CanDestroy | CanMove | CanCreateFileRequest,
	/// <summary>
	/// Equals 16590 (2+4+8+64+128+16384), and leaves out CanCreate.
	/// </summary>
	CanAllForDocument = CanUpdate | CanDestroy | CanMove | CanCancelSignatureRequest | CanCreateSignatureRequest | CanUnlock,
}
