using Newtonsoft.Json;

namespace IxraRia.DataAccess.Api.Accounts;

/// <summary>
/// An account ("client") as the server answers it in <c>clients</c> / <c>client</c>.
/// </summary>
public class Account
{
	[JsonProperty("id")]
	public required long Id { get; init; }

	[JsonProperty("code")]
	public required string Code { get; init; }

	[JsonProperty("full_name")]
	public required string FullName { get; init; }

	[JsonProperty("status")]
	public string? Status { get; init; }

	[JsonProperty("email")]
	public string? Email { get; init; }

	[JsonProperty("url")]
	public string? Url { get; init; }

	[JsonProperty("created_at")]
	public DateTime CreatedAt { get; init; }

	[JsonProperty("updated_at")]
	public DateTime? UpdatedAt { get; init; }

	[JsonProperty("tree_nodes_updated_at")]
	public DateTime TreeNodesUpdatedAt { get; init; }

	[JsonProperty("archived")]
	public bool IsArchived { get; init; }

	[JsonProperty("policy")]
	public AccountPolicy? Policy { get; init; }

	public override string ToString() => FullName;
}
