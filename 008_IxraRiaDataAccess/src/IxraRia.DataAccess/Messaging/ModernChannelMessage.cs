/*
 * JSON shape of a modern channel message: an identifier plus a message that names a resource by
 * numeric id, a type and an event. Every key is required.
 */
using Newtonsoft.Json;

namespace IxraRia.DataAccess.Messaging;

public class ModernChannelMessage
{
    [JsonProperty("identifier", Required = Required.Always)]
    public required string Identifier { get; init; }

    /// <summary>
    /// Unlike ClientChannelMessage, the id sits inside a nested resource object rather than
    /// directly in the message.
    /// </summary>
    [JsonProperty("message", Required = Required.Always)]
    public MessageDto? Message { get; init; }

    public class MessageDto
    {
        [JsonProperty("resource", Required = Required.Always)]
        public required ResourceDto Resource { get; init; }

        [JsonProperty("type", Required = Required.Always)]
        public required string Type { get; init; }

        [JsonProperty("event", Required = Required.Always)]
        public required string Event { get; init; }
    }

    public class ResourceDto
    {
        [JsonProperty("id", Required = Required.Always)]
        public required long Id { get; init; }
    }
}
