/*
 * Wraps one document-creation request with its account id, building the DTO itself from the
 * constructor's arguments.
 */
namespace IxraRia.Domain.ApiArgs;

using Dto;

/// <summary>
/// Arguments for creating a single document.
/// </summary>
public class CreateDocumentArgs
{
    public CreateDocumentArgs(long accountId, long directoryId, string name, string blobId, bool? isBlobESigned = null)
    {
        AccountId = accountId;
        // blobId goes into BlobSignedId; bill ids, approval, lock and notes stay null here.
        Dto = new CreateDocumentDto
        {
            DirectoryId = directoryId,
            Name = name,
            BlobSignedId = blobId,
            IsBlobESigned = isBlobESigned,
        };
    }

    public CreateDocumentDto Dto { get; }

    public long AccountId { get; }
}
