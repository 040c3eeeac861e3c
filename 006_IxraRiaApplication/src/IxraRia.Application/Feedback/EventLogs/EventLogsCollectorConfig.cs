/*
 * Carries the look-back window and per-channel event cap that EventLogsCollector applies to every
 * channel it queries.
 */
using System;

namespace IxraRia.Application.Feedback.EventLogs
{
    public class EventLogsCollectorConfig
    {
        public required TimeSpan LookBack { get; init; }
        public required int MaxEvents { get; init; }
    }
}
