/*
 * JSON shape that names a channel; deserialization fails when "channel" is absent.
 */
using Newtonsoft.Json;

namespace IxraRia.DataAccess.Messaging;

public class ChannelIdentifier
{
    [JsonProperty("channel", Required = Required.Always)]
    public required string Channel { get; init; }
}
