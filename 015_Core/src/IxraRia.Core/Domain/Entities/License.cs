/*
 * Trial expiry and trial type, both required and immutable after creation.
 */
namespace IxraRia.Core.Domain.Entities;

public sealed class License
{
    public required DateTimeOffset TrialExpiresAt { get; init; }

    public required string TrialType { get; init; }
}
