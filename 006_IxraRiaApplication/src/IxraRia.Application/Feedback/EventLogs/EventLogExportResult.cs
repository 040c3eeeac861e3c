using System.Diagnostics.CodeAnalysis;

namespace IxraRia.Application.Feedback.EventLogs;

/// <summary>
/// Result of exporting one event log channel.
/// </summary>
[SuppressMessage(
    "Design",
    "CA1034:Nested types should not be visible",
    Justification = "Export DTO models are nested for readable fully qualified JSON-facing API.")]
[SuppressMessage(
    "Design",
    "CA1715:Avoid type names that match namespaces",
    Justification = "Nested classes require .NET 11; DTOs remain nested under Event Log export context.")]
[SuppressMessage(
    "Design",
    "CA1711:Identifiers should not have incorrect suffix",
    Justification = "Export DTO models are nested for readable fully qualified JSON-facing API.")]
[SuppressMessage(
    "Maintainability",
    "CA1515:Consider making public types internal",
    Justification = "Parser uses EventParserTestHook; Application tests cannot reference internal types.")]
[SuppressMessage(
    "Design",
    "CA1724:Type names should not match namespaces",
    Justification = "Nested classes require .NET 11; DTOs remain nested under Event Log export context.")]
public record EventLogExportResult
{
    /// <summary>
    /// Gets the name of the event log channel exported.
    /// </summary>
    public required string Channel { get; init; }

    /// <summary>
    /// Gets the generated file name for the exported XML content.
    /// </summary>
    public required string FileName { get; init; }

    /// <summary>
    /// Gets the exported event log content.
    /// </summary>
    public required string Content { get; init; }

    /// <summary>
    /// Gets a value indicating whether the export completed without an error.
    /// </summary>
    public required bool Success { get; init; }
}
