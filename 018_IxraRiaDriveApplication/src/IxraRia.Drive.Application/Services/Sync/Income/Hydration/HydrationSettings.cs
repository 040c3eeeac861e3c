using System;

namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

/// <summary>
/// Tunables of the hydration engine.
/// </summary>
public sealed record HydrationSettings
{
	/// <summary>Size of one transfer unit.</summary>
	public int BlockSize { get; init; } = 262144;

	/// <summary>
	/// Cap on blocks one download request may cover.
	/// </summary>
	public int MaxBlocksPerRequest { get; init; } = 8;

	/// <summary>
	/// Number of independent partitions a large file is transferred in.
	/// </summary>
	public int PartitionCount { get; init; } = 4;

	/// <summary>
	/// How long a read waits for one block.
	/// </summary>
	public TimeSpan ReadWaitBudget { get; init; } = TimeSpan.FromSeconds(15);

	/// <summary>Wall-clock budget for a <c>GetContent</c> answer.</summary>
	public TimeSpan ContentWaitBudget { get; init; } = TimeSpan.FromMinutes(2);

	/// <summary>Wall-clock budget for <c>AttachItems</c>.</summary>
	public TimeSpan AttachWaitBudget { get; init; } = TimeSpan.FromSeconds(10);

	/// <summary>
	/// Wall-clock budget for a <c>SealItem</c> call.
	/// </summary>
	public TimeSpan SealWaitBudget { get; init; } = TimeSpan.FromSeconds(10);

	/// <summary>
	/// Consecutive failures that open the circuit breaker and end the
	/// provider call.
	/// </summary>
	public int MaxConsecutiveFailures { get; init; } = 3;

	/// <summary>Total budget of one background call.</summary>
	public TimeSpan BackgroundBudget { get; init; } = TimeSpan.FromMinutes(10);

	/// <summary>
	/// Files at or below this size are downloaded automatically during
	/// background upkeep without a per-file confirmation.
	/// </summary>
	public long MaxUnattendedPrefetchSize { get; init; } = 256L * 1024 * 1024;

	/// <summary>
	/// Age after which a temp object that sealed but never attached is
	/// swept.
	/// </summary>
	public TimeSpan AbandonedDownloadTtl { get; init; } = TimeSpan.FromDays(1);
}
