/*
 * Lowercase snake_case string constants naming the tax return preparation states: created, sent to
 * client, approved, rejected.
 */
namespace IxraRia.Core.Domain.ValueObjects;

public static class TaxReturnPreparationStates
{
	public const string Created = "created";
	public const string SentToClient = "sent_to_client";
	public const string Approved = "approved";
	public const string Rejected = "rejected";
}
