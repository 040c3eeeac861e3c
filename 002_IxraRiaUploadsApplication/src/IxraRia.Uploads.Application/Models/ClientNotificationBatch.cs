/*
 * One batch of document ids to notify for an account, stored as JSON with Newtonsoft under
 * camelCase names. Id, AccountId and OpenedAt must be set at creation. The two failure counters
 * and the next attempt time are mutable and start at zero and null.
 */
using Newtonsoft.Json;

namespace IxraRia.Uploads.Application.Models;

public sealed class ClientNotificationBatch
{
    [JsonProperty("id")]
    public required Guid Id { get; init; }

    [JsonProperty("accountId")]
    public required long AccountId { get; init; }

    [JsonProperty("openedAt")]
    public required DateTimeOffset OpenedAt { get; init; }

    [JsonProperty("documentIds")]
    public List<long> DocumentIds { get; init; } = [];

    [JsonProperty("countedFailures")]
    public int CountedFailures { get; set; }

    [JsonProperty("transientFailures")]
    public int TransientFailures { get; set; }

    [JsonProperty("nextAttemptAt")]
    public DateTimeOffset? NextAttemptAt { get; set; }
}
