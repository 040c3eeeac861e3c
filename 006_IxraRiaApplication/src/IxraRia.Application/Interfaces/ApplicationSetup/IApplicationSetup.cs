using IxraRia.Application.ApplicationInfo;

namespace IxraRia.Application.Interfaces;

/// <summary>
/// Read-only setup values. BaseApplicationUrl can differ by admin or client namespace profile, so
/// read it here instead of hardcoding a host.
/// </summary>
public interface IApplicationSetup
{
    /// <summary>
    /// Returns folder where this application executable is located
    /// </summary>
    string ApplicationFolder { get; }

    /// <summary>
    /// Returns just root of the application host.
    /// In case it is changed due to admin/client namespace profile.
    /// For requests, path should be specified by append to BaseApplicationUrl
    /// </summary>
    Uri BaseApplicationUrl { get; }

    /// <summary>
    /// Returns web auth root.
    /// For requests, path should be specified by append to BaseAuthUrl
    /// </summary>
    Uri BaseAuthUrl { get; }
    Uri BaseCableUrl { get; }
    UpdateConfig UpdateConfig { get; }
}
