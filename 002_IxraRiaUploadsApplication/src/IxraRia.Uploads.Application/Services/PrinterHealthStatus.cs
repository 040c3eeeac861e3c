using IxraRia.Printer.External.Shared;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// How the print pipeline is set up, for the printer card: a component out of place makes it misconfigured,
/// a component in a warning state (e.g. a previous app's print queue) adds a warning.
/// </summary>
public sealed class PrinterHealthStatus
{
    private readonly bool _isKnown;

    private PrinterHealthStatus(bool isKnown, bool isMisconfigured, IReadOnlyList<string> warnings)
    {
        _isKnown = isKnown;
        IsMisconfigured = isMisconfigured;
        Warnings = warnings;
    }

    /// <summary>Nothing is known yet, or the pipeline could not be queried.</summary>
    public static PrinterHealthStatus Unknown { get; } = new(false, false, []);

    public bool IsMisconfigured { get; }

    public IReadOnlyList<string> Warnings { get; }

    public bool HasWarnings => Warnings.Count > 0;

    public bool IsHealthy => _isKnown && !IsMisconfigured && !HasWarnings;

    public static PrinterHealthStatus From(PrinterStatus status)
    {
        var components = status.Components.Values.ToList();
        return new PrinterHealthStatus(
            isKnown: true,
            isMisconfigured: components.Any(component => component.State == PrinterComponentState.Misconfigured),
            warnings: components
                .Where(component => component.State == PrinterComponentState.Warning)
                .Select(component => component.Description ?? string.Empty)
                .ToList());
    }
}
