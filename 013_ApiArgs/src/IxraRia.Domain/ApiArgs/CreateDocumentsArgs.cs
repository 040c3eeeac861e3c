namespace IxraRia.Domain.ApiArgs;

using Dto;

/// <summary>
/// Arguments for creating multiple documents in a batch.
/// </summary>
public class CreateDocumentsArgs
{
    public CreateDocumentsArgs(List<CreateDocumentDto> dtoList, long accountId)
    {
        // The list is kept by reference, so later changes by the caller show here.
        DtoList = dtoList;
        AccountId = accountId;
    }

    public List<CreateDocumentDto> DtoList { get; }

    public long AccountId { get; }
}
