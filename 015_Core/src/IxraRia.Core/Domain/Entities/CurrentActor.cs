/*
 * Immutable snapshot of the acting party; only ActorType and Id must be set, and the other fields
 * keep their defaults when omitted.
 */
namespace IxraRia.Core.Domain.Entities;

public sealed class CurrentActor
{
    public required string ActorType { get; init; }
    public required long Id { get; init; }
    public long UserId { get; init; }
    public long FirmId { get; init; }
    public bool CanCreateDocument { get; init; }
    public string? FullName { get; init; }
    public string FirmOwner { get; init; } = null!;
}
