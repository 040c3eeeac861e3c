using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace IxraRia.Application.Services.Update;

/// <summary>
/// What a command-line tool run by <see cref="MacCommand"/> answered.
/// </summary>
internal sealed record MacCommandResult(int ExitCode, string StandardOutput, string StandardError)
{
    public bool Succeeded => ExitCode == 0;
}

/// <summary>
/// Runs a macOS command-line tool (hdiutil, codesign, ditto, open) with its output captured. A tool that does not
/// finish within the time limit is killed and reported as failed.
/// </summary>
[SupportedOSPlatform("macos")]
[Localizable(false)]
internal static class MacCommand
{
    public static async Task<MacCommandResult> RunAsync(string fileName, string[] arguments, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)
                            ?? throw new InvalidOperationException($"Failed to start '{fileName}'.");

        var standardOutput = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var standardError = process.StandardError.ReadToEndAsync(CancellationToken.None);

        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCancellation.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutCancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            cancellationToken.ThrowIfCancellationRequested();
            return new MacCommandResult(-1, await standardOutput.ConfigureAwait(false),
                $"'{fileName}' did not finish within {timeout}.");
        }

        return new MacCommandResult(process.ExitCode, await standardOutput.ConfigureAwait(false),
            await standardError.ConfigureAwait(false));
    }
}
