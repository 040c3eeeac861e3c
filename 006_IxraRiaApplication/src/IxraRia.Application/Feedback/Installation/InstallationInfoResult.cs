namespace IxraRia.Application.Feedback.Installation;

// Wraps either collected installation context or a safe collection error for the existing result envelope.
public sealed class InstallationInfoResult
{
    // Null when no snapshot records were found or when diagnostics collection itself fails.
    public InstallationInfo Info { get; init; }

    // Never contains registry bytes or values; only a collector failure message.
    public string Error { get; init; }
}
