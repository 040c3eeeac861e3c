/*
 * JSON shape of a client channel message: a channel identifier plus a message holding an account
 * id and a signal string; every key is required.
 */
using Newtonsoft.Json;

namespace IxraRia.DataAccess.Messaging;

public class ClientChannelMessage
{
    [JsonProperty("identifier", Required = Required.Always)]
    public required string Identifier { get; init; }

    [JsonProperty("message", Required = Required.Always)]
    public MessageDto? Message { get; init; }

    public class MessageDto
    {
        /// <summary>
        /// The JSON key is "id", read as the account id.
        /// </summary>
        [JsonProperty("id", Required = Required.Always)]
        public required long AccountId { get; init; }

        [JsonProperty("signal", Required = Required.Always)]
        public required string Signal { get; init; }
    }
}
