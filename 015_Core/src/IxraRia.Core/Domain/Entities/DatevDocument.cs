/*
 * Outcome of a document's most recent upload; every field stays null until set.
 */
using System.Text.Json.Serialization;

namespace IxraRia.Core.Domain.Entities;

public sealed class DatevDocument
{
    public DateTime? LastUploadedAt { get; init; }

    public DatevDocumentUploadStatus? LastUploadStatus { get; init; }

    public string? LastUploadError { get; init; }
}
