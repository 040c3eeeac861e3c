namespace IxraRia.Drive.Win.Application.FileSystem.Diagnostics;

/// <summary>
/// Receives every drive listing so that enumeration bursts can be reported.
/// </summary>
public interface IDriveEnumerationMonitor
{
	/// <summary>
	/// Only listings with isFirstListing set count toward a burst. Every listing is tallied in the
	/// period summary.
	/// </summary>
	void RecordListing(int processId, string path, string searchPattern, bool isFirstListing);
}
