using DokanNet;

namespace IxraRia.Drive.Win.Application.FileSystem.Diagnostics;

/// <summary>
/// Identifies the Windows process that a Dokan callback runs on behalf of.
/// </summary>
public readonly record struct DokanCaller(int ProcessId, string ProcessName)
{
	/// <summary>
	/// A ProcessId of 0 renders as "none", and a missing name renders as "?".
	/// </summary>
	public override string ToString() => ProcessId != 0 ? $"{ProcessName ?? "?"} (pid {ProcessId})" : "none";
}
