namespace IxraRia.Domain.ApiArgs;

/// <summary>
/// Represents arguments for sending batch of notifications to client(s).
/// </summary>
/// <param name="AccountId">The identifier of account.</param>
/// <param name="DocumentIds">The identifiers of documents.</param>
public sealed record SendBatchClientNotificationArgs(long AccountId, IReadOnlyCollection<long> DocumentIds);
