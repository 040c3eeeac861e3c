namespace IxraRia.Application.Feedback.Installation;

/// <summary>
/// Synchronous call; the registry is one possible source among other providers.
/// </summary>
public interface IInstallationInfoCollector
{
    /// <summary>
    /// Collects installed uninstall entries (Registry or other providers) and returns them.
    /// </summary>
    InstallationInfoResult Collect();
}
