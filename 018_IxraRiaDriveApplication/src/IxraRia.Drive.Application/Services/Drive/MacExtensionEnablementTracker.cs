namespace IxraRia.Drive.Application.Services.Drive;

/// <summary>
/// Tracks the last observed enablement of the macOS file-provider extension, so the caller
/// reacts to a transition only rather than to every report.
/// </summary>
/// <remarks>
/// Thread-safe: the members may be read from several threads at the same time.
/// </remarks>
public sealed class MacExtensionEnablementTracker
{
	private readonly object _gate = new();

	private bool _isDisabled;

	/// <summary>
	/// Gets a value indicating whether the last observed state was the user disabling the extension.
	/// </summary>
	public bool IsDisabled
	{
		get
		{
			lock (_gate)
			{
				return _isDisabled;
			}
		}
	}

	/// <summary>
	/// Records an observed enablement and reports whether it changed.
	/// </summary>
	/// <param name="userEnabled">The enablement the platform reported, or <c>null</c> when it reported none.</param>
	/// <returns>What the caller should do about the change.</returns>
	public MacExtensionEnablementTransition Observe(bool? userEnabled)
	{
		// The platform did not say, so there is no transition to record either way.
		if (userEnabled is not { } enabled)
		{
			return MacExtensionEnablementTransition.None;
		}

		lock (_gate)
		{
			if (_isDisabled == !enabled)
			{
				return MacExtensionEnablementTransition.None;
			}

			_isDisabled = !enabled;
			return _isDisabled
				? MacExtensionEnablementTransition.BecameDisabled
				: MacExtensionEnablementTransition.BecameEnabled;
		}
	}

	/// <summary>
	/// Forgets the last observed state, so the next report is read as a fresh transition.
	/// </summary>
	public void Reset()
	{
		lock (_gate)
		{
			_isDisabled = false;
		}
	}
}
