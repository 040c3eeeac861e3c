/*
 * JSON shape of a disconnect envelope. Every field is optional, so missing keys leave Type and
 * Reason null and Reconnect false.
 */
using Newtonsoft.Json;

namespace IxraRia.DataAccess.Messaging;

// Disconnect envelope: {"type":"disconnect","reason":"unauthorized","reconnect":false}
internal class DisconnectMessage
{
    public const string TypeName = "disconnect";
    public const string UnauthorizedReason = "unauthorized";

    [JsonProperty("type")]
    public string? Type { get; init; }

    [JsonProperty("reason")]
    public string? Reason { get; init; }

    [JsonProperty("reconnect")]
    public bool Reconnect { get; init; }
}
