using IxraRia.Core.Domain.Entities;
using Directory = IxraRia.Core.Domain.Entities.Directory;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Uploads.Application.ProcessUnits.UploadJob;

public record UploadJobArgs
{
    public required long AccountId { get; init; }

    // we keep here account name to show properly on the UI. We need it in local job
    public required string AccountName { get; init; }

    public required Directory Directory { get; init; }

    public required IUploadSource Source { get; init; }

    public required string FinalName { get; init; }

    public string? Description { get; init; }

    public List<long> PathIds { get; init; } = [];

    /// <summary>
    /// Total number of uploads to be created. It is common for queue or upload process
    /// </summary>
    public int TotalUploadsCount { get; init; } = 1;

    /// <summary>
    /// A change id, which is required if the user wants to update an existing document version
    /// </summary>
    public Guid? ChangeId { get; init; }
}
