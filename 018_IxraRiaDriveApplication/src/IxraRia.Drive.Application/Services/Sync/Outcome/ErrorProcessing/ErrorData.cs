/*
 * Pairs a local change with the exception it raised, and renders both as one log-friendly string.
 */
using IxraRia.Common.Extensions;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

public record ErrorData
{
    public required LocalChange Change { get; init; }

    public required Exception Exception { get; init; }

    public override string ToString()
    {
        return $"{Change?.ChangeId.ToLoggedVar()} {Exception}";
    }
}
