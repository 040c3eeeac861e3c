/*
 * Signature states; Unknown is 0, so an unset value reads as Unknown.
 */
namespace IxraRia.Core.Domain.Entities;

public enum SignatureStatus
{
	Unknown = 0,
	Created, Signed, PartiallySigned, OptedOut, KbaFailed, Requested, Voided,
}
