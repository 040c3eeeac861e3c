/*
 * Pairs an account-creation DTO with the acting party's id and type string; all three are stored
 * unchecked and are read-only afterward.
 */
namespace IxraRia.Domain.ApiArgs;

using Dto;

/// <summary>
/// Arguments for creating an account.
/// </summary>
public class CreateAccountArgs
{
    public CreateAccountArgs(CreateAccountDto dto, long actorId, string actorType)
    {
        Dto = dto;
        ActorId = actorId;
        ActorType = actorType;
    }

    public CreateAccountDto Dto { get; }
    public long ActorId { get; }
    public string ActorType { get; }
}
