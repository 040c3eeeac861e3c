using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;
using System.Xml.Linq;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Feedback.EventLogs;

/// <summary>
/// Reads Windows event log channels through the Windows Event Log API, newest first, and writes each event as one
/// comma-separated line. Off Windows there are no event logs: the export reports that instead of failing.
/// </summary>
[Localizable(false)]
public sealed class EventLogsProvider : IEventLogsProvider
{
    private static readonly string[] Columns =
        ["LogName", "Source", "Date", "EventId", "Task", "Level", "Opcode", "Keyword", "UserSid", "Computer", "Description", "EventData"];

    private readonly ILogger _logger = LogManager.GetLogger();

    public Task<EventLogExportResult> ExportChannelAsText(string channel, TimeSpan lookBack,
        CancellationToken cancellationToken = default, int maxEvents = 5000)
    {
        var fileName = MakeFileName(channel);
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(new EventLogExportResult
            {
                Channel = channel,
                FileName = fileName,
                Content = "Event logs are available on Windows only.\n",
                Success = false,
            });
        }

        return Task.Run(() => Export(channel, fileName, lookBack, maxEvents, cancellationToken), cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private EventLogExportResult Export(string channel, string fileName, TimeSpan lookBack, int maxEvents,
        CancellationToken cancellationToken)
    {
        var content = new StringBuilder();
        content.Append(string.Join(',', Columns)).Append('\n');
        try
        {
            var pathType = channel.EndsWith(".evtx", StringComparison.OrdinalIgnoreCase) ? PathType.FilePath : PathType.LogName;
            var query = new EventLogQuery(channel, pathType, BuildXPath(lookBack)) { ReverseDirection = true };
            using var reader = new EventLogReader(query);

            var count = 0;
            for (var record = reader.ReadEvent(); record != null && count < maxEvents; record = reader.ReadEvent())
            {
                using (record)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    AppendLine(content, ToRecord(record));
                    count++;
                }
            }

            return new EventLogExportResult { Channel = channel, FileName = fileName, Content = content.ToString(), Success = true };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Failed to export the event log channel.", channel);
            return new EventLogExportResult
            {
                Channel = channel,
                FileName = fileName,
                Content = $"Failed to export '{channel}': {ex.GetType().Name}: {ex.Message}\n",
                Success = false,
            };
        }
    }

    private static string BuildXPath(TimeSpan lookBack)
    {
        if (lookBack == TimeSpan.MaxValue)
        {
            return "*";
        }

        var milliseconds = (long)lookBack.TotalMilliseconds;
        return $"*[System[TimeCreated[timediff(@SystemTime) <= {milliseconds.ToString(CultureInfo.InvariantCulture)}]]]";
    }

    [SupportedOSPlatform("windows")]
    private static EventLogRecord ToRecord(System.Diagnostics.Eventing.Reader.EventRecord record)
    {
        return new EventLogRecord
        {
            LogName = record.LogName ?? string.Empty,
            Source = record.ProviderName ?? string.Empty,
            Date = record.TimeCreated?.ToString("o", CultureInfo.InvariantCulture) ?? string.Empty,
            EventId = record.Id.ToString(CultureInfo.InvariantCulture),
            Task = Safe(() => record.TaskDisplayName) ?? record.Task?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            Level = Safe(() => record.LevelDisplayName) ?? record.Level?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            Opcode = Safe(() => record.OpcodeDisplayName) ?? record.Opcode?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            Keyword = Safe(() => string.Join(';', record.KeywordsDisplayNames)) ?? string.Empty,
            UserSid = record.UserId?.Value,
            Computer = record.MachineName ?? string.Empty,
            Description = Safe(record.FormatDescription) ?? string.Empty,
            EventData = ReadEventData(record),
        };
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<EventDataItem> ReadEventData(System.Diagnostics.Eventing.Reader.EventRecord record)
    {
        var xml = Safe(record.ToXml);
        if (string.IsNullOrEmpty(xml))
        {
            return [];
        }

        var items = new List<EventDataItem>();
        foreach (var element in XDocument.Parse(xml).Descendants())
        {
            switch (element.Name.LocalName)
            {
                case "Data":
                    items.Add(new EventDataItem(element.Attribute("Name")?.Value ?? string.Empty, element.Value));
                    break;
                case "Binary":
                    items.Add(new EventDataItem("Binary", EventBinaryDataDecoder.DecodeIfPrintable(element.Value).Value));
                    break;
            }
        }

        return items;
    }

    private static void AppendLine(StringBuilder content, EventLogRecord record)
    {
        string[] fields =
        [
            record.LogName, record.Source, record.Date, record.EventId, record.Task, record.Level, record.Opcode,
            record.Keyword, record.UserSid ?? string.Empty, record.Computer, record.Description,
            string.Join("; ", record.EventData.Select(x => string.IsNullOrEmpty(x.Name) ? x.Value : $"{x.Name}={x.Value}")),
        ];
        content.Append(string.Join(',', fields.Select(Quote))).Append('\n');
    }

    private static string Quote(string value)
    {
        var singleLine = value.Replace("\r", " ").Replace("\n", " ");
        return singleLine.IndexOfAny([',', '"']) < 0 ? singleLine : "\"" + singleLine.Replace("\"", "\"\"") + "\"";
    }

    private static string MakeFileName(string channel)
    {
        var name = channel.EndsWith(".evtx", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileNameWithoutExtension(channel)
            : channel;
        foreach (var invalid in Path.GetInvalidFileNameChars().Concat(['/', '\\']))
        {
            name = name.Replace(invalid, '-');
        }

        return name + ".log";
    }

    private static string? Safe(Func<string?> read)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
