/*
 * Immutable state of a document's signature request; SignatureStatus drives Document's signed and
 * initiated flags, while the nullable booleans can be left unset.
 */
using System.Text.Json.Serialization;

namespace IxraRia.Core.Domain.Entities;

public sealed class SignatureRequest
{
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public required string State { get; init; }

    public SignatureStatus SignatureStatus { get; init; }

    public bool? HasAnyAnswer { get; init; }

    public required string Kind { get; init; }
    public bool KbaRequired { get; init; }
    public bool? IsPendingSignFromCurrentUser { get; init; }
}
