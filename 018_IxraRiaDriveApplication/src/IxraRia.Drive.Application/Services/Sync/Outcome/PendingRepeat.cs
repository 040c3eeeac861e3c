/*
 * Holds a local change that is waiting to be retried, along with its retry state: the attempt
 * count, the repeat policy, the delay, and the last error and its type, which starts as
 * NotIdentified.
 */
using IxraRia.Common.RepeatPolicies;
using IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

namespace IxraRia.Drive.Application.Services.Sync.Outcome;

public sealed class PendingRepeat
{
	internal ErrorType LastErrorType { get; set; } = ErrorType.NotIdentified;

	internal PendingRepeat(LocalChange change)
	{
		Change = change;
	}

	public LocalChange Change { get; internal set; }
	public TimeSpan Delay { get; internal set; }

	internal int Attempt { get; set; }
	internal IRepeatPolicy? Policy { get; set; }
	internal ErrorData? LastError { get; set; }
}
