/*
 * Describes one document to create; directory, name and blob id must be set at initialization, the
 * rest may stay null, and no property can be reassigned afterward.
 */
namespace IxraRia.Domain.ApiArgs.Dto;

/// <summary>
/// Represents the DTO for document creation.
/// </summary>
public class CreateDocumentDto
{
    public required long DirectoryId { get; init; }

    public required string Name { get; init; }

    public required string BlobSignedId { get; init; }

    public bool? IsBlobESigned { get; init; }

    public List<long>? BillIds { get; init; }

    public bool? NeedApproval { get; init; }

    public bool? LockBill { get; init; }

    public string? Notes { get; init; }
}
