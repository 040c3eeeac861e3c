/*
 * Lists blob upload states, from Unknown and NotTracked through Completed or Failed.
 */
namespace IxraRia.DataAccess.Interfaces;

public enum BlobUploadStatus
{
	Unknown,
	NotTracked,
	Uploading,
	Uploaded,
	Scanned,
	Processed,
	Completed,
	Failed
}
