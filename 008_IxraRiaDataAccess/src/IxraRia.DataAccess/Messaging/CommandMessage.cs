/*
 * JSON shape of an outgoing command: a command name, a boolean token flag and a channel
 * identifier. All three keys are required when read.
 */
using Newtonsoft.Json;

namespace IxraRia.DataAccess.Messaging;

internal class CommandMessage
{
    [JsonProperty("command", Required = Required.Always)]
    public required string Command { get; init; }

    [JsonProperty("token", Required = Required.Always)]
    public required bool Token { get; init; }

    [JsonProperty("identifier", Required = Required.Always)]
    public required string Identifier { get; init; }
}
