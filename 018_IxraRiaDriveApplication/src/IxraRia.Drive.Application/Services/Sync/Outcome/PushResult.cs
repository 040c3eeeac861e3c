/*
 * Carries the outcome of a push: cloud ids, name, update time, blob id, and flags for outdated or
 * out-of-sync results.
 */
namespace IxraRia.Drive.Application.Services.Sync.Outcome;

public record PushResult
{
	public long? CloudId { get; set; }
	public long? CloudParentId { get; set; }
	public string? Name { get; set; }
	public DateTime CloudUpdatedAt { get; set; }
	public string? BlobId { get; set; }
	public bool AttachedToExistingDocument { get; set; }
	public bool IsOutdated { get; set; }
	public bool IsOutOfSync { get; set; }

	public object? OutOfSyncContext { get; set; }

	/// <summary>
	/// Only IsOutdated is set; every other property keeps its default.
	/// </summary>
	public static PushResult CreateOutdated() => new() { IsOutdated = true };
}
