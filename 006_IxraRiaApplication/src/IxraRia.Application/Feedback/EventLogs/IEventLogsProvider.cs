namespace IxraRia.Application.Feedback.EventLogs;

/// <summary>
/// Rows share one field count, so they parse as fixed columns. With the default maxEvents of 5000
/// and 8000 matching events, only the 5000 latest are exported.
/// </summary>
public interface IEventLogsProvider
{
    /// <summary>
    /// Exports the specified event log channel / file as CSV-styled text lines.
    /// Each produced line has the same number of comma-separated fields.
    /// Values containing commas or quotes are quoted and internal quotes doubled.
    /// </summary>
    /// <param name="channel">Event log channel name or file path (.evtx) depending on provider capabilities.</param>
    /// <param name="lookBack">TimeSpan window to include events from (since now - lookBack). Use <see cref="TimeSpan.MaxValue"/> for no time filter.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="maxEvents">Maximum number of events to include (provider applies "latest first" order). Use <see cref="int.MaxValue"/> for no restriction.</param>
    Task<EventLogExportResult> ExportChannelAsText(string channel, TimeSpan lookBack, CancellationToken cancellationToken = default, int maxEvents = 5000);
}
