using IxraRia.Application.Interfaces;

namespace IxraRia.Application.Services;

/// <summary>
/// <see cref="IAutostartService"/> for platforms that do not have the feature.
/// </summary>
internal sealed class UnsupportedAutostartService : IAutostartService
{
	public bool IsSupported => false;

	public bool IsEnabled => false;

	public void SetEnabled(bool enabled)
	{
		throw new PlatformNotSupportedException("Autostart management is not supported on this platform.");
	}

	/// <summary>
	/// Does nothing, unlike SetEnabled, so it can be called without checking IsSupported.
	/// </summary>
	public void EnsureRegistered()
	{
	}
}
