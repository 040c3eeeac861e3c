using System.Collections.Generic;

namespace IxraRia.DataAccess.Interfaces;

// Result of a blob upload: the assigned blob id, plus whether the blob was classified as e-signed.
public sealed class UploadBlobResult(string blobId, bool isBlobESigned)
{
    public string BlobId { get; } = blobId;

    public bool IsESigned { get; } = isBlobESigned;
}

/// <summary>
/// All members are required at initialization, so an instance always carries an id, status, upload
/// URL and headers.
/// </summary>
public sealed class PresignedBlob
{
    public required string BlobId { get; init; }

    public required BlobUploadStatus Status { get; init; }

    public required string DirectUploadUrl { get; init; }

    public required IReadOnlyDictionary<string, string> DirectUploadHeaders { get; init; }
}

/// <summary>
/// Only Status is required; the raw text and both paths may be null.
/// </summary>
public sealed class BlobStatusInfo
{
    public required BlobUploadStatus Status { get; init; }

    public string? RawStatus { get; init; }

    public string? DownloadPath { get; init; }

    public string? PreviewPath { get; init; }
}
