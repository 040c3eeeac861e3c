/*
 * Holds one named value as an immutable record; because it is a positional record, two items with
 * the same Name and Value compare equal and hash alike.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxraRia.Application.Feedback.EventLogs;

/// <summary>
/// These attributes only silence the named code-analysis rules for this record; they have no effect
/// at run time, so removing them changes build warnings but not behavior, serialization or
/// equality.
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
internal sealed record EventDataItem(string Name, string Value);
