/*
 * Upload result; Unknown is 0, so an unset value reads as Unknown.
 */
namespace IxraRia.Core.Domain.Entities;

public enum DatevDocumentUploadStatus
{
	Unknown = 0,
	Success,
	Error,
}
