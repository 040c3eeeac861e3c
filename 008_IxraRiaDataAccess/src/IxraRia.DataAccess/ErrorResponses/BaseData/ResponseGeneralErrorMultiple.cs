/*
 * General error whose JSON "message" field holds an array of strings, which is returned unchanged
 * as its messages.
 */
using Newtonsoft.Json;
namespace IxraRia.DataAccess.ErrorResponses.BaseData;

internal class ResponseGeneralErrorMultiple : ResponseGeneralErrorAbstract {
    [JsonProperty("message")]
    public required string[] Messages { get; init; }

    [JsonProperty("reason")]
    public required string Reason { get; init; }

    internal override string[] GetAllErrorMessages() => Messages;
}
