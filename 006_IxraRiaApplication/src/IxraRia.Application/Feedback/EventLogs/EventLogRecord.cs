using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace IxraRia.Application.Feedback.EventLogs
{
    /// <summary>
    /// Represents a single Windows event log record retrieved from the Windows Event Log API.
    /// </summary>
    internal sealed record EventLogRecord
    {
        /// <summary>
        /// Gets the fully qualified name of the event log that contains the record.
        /// </summary>
        public required string LogName { get; init; }

        /// <summary>
        /// Gets the name of the application that logged the event.
        /// </summary>
        public required string Source { get; init; }

        /// <summary>
        /// Gets the local date and time when the event occurred (ISO 8601 format).
        /// </summary>
        public required string Date { get; init; }

        /// <summary>
        /// Gets the event identifier that the publisher uses to identify the specific event type.
        /// </summary>
        public required string EventId { get; init; }

        /// <summary>
        /// Gets the publisher-defined task category.
        /// </summary>
        public required string Task { get; init; }

        /// <summary>
        /// Gets the severity level of the event (e.g. Information, Warning, Error).
        /// </summary>
        public required string Level { get; init; }

        /// <summary>
        /// Gets the activity identifier defined by the event publisher.
        /// </summary>
        public required string Opcode { get; init; }

        /// <summary>
        /// Gets the keyword indicator that classifies data within a log event.
        /// </summary>
        public required string Keyword { get; init; }

        /// <summary>
        /// Gets the SID of the user account associated with the event, or <see langword="null"/> when unavailable.
        /// </summary>
        public string? UserSid { get; init; }

        /// <summary>
        /// Gets the name of the computer that logged the event.
        /// </summary>
        public required string Computer { get; init; }

        /// <summary>
        /// Gets the fully formatted human-readable event message.
        /// </summary>
        public required string Description { get; init; }

        /// <summary>
        /// Gets the unformatted data specific to this event type, or an empty list when none is present.
        /// </summary>
        public required IReadOnlyList<EventDataItem> EventData { get; init; }
    }
}
