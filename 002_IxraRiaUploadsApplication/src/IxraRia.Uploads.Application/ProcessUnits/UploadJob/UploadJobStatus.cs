/*
 * The five values an upload job's Status property can hold.
 */
namespace IxraRia.Uploads.Application.ProcessUnits.UploadJob;

public enum UploadJobStatus
{
    New,
    UploadingBlob,
    CreatingDocument,
    Finished,
    Unsuccessful
}
