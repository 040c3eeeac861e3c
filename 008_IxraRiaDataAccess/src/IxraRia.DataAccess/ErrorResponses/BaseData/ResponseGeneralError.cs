/*
 * Error model for a general error that carries one optional message and a required reason string,
 * read from JSON.
 */
using Newtonsoft.Json;
namespace IxraRia.DataAccess.ErrorResponses.BaseData;

internal class ResponseGeneralError : ResponseGeneralErrorAbstract {
    [JsonProperty("message")]
    public string? Message { get; init; }

    [JsonProperty("reason")]
    public required string Reason { get; init; }

    /// <summary>
    /// Gives an empty array when no message was sent, so callers never see a null entry.
    /// </summary>
    internal override string[] GetAllErrorMessages() => Message is null ? [] : [Message];
}
