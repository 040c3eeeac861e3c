namespace IxraRia.Drive.Application.Services.Drive;

using System;

/// <summary>
/// Turns "did Finder call the provider lately" into a liveness signal, so a
/// silent extension is noticed instead of looking mounted and working.
/// </summary>
/// <remarks>
/// Thread-safe: the watchdog timer and the main thread meet on it.
/// </remarks>
/// <param name="timeProvider">The time source.</param>
/// <param name="firstContactGrace">How long after arming the first contact may take.</param>
public sealed class MacExtensionLivenessWatchdog(TimeProvider timeProvider, TimeSpan firstContactGrace)
{
	private readonly TimeProvider _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
	private readonly TimeSpan _firstContactGrace = firstContactGrace;
	private readonly object _gate = new();
	private long? _armedAtTimestamp;
	/// <summary>
	/// Once set, later silence is never reported as BecameSilent until the next Arm.
	/// </summary>
	private bool _sawContact;
	private bool _isSilent;

	/// <summary>Gets a value indicating whether the last observation found the extension silent.</summary>
	public bool IsSilent
	{
		get
		{
			lock (_gate)
			{
				return _isSilent;
			}
		}
	}

	/// <summary>
	/// Starts counting after a snapshot applied.
	/// </summary>
	public void Arm()
	{
		lock (_gate)
		{
			// Re-arming restarts the grace window and forgets earlier contact, so each snapshot is
			// judged afresh.
			_armedAtTimestamp = _timeProvider.GetTimestamp();
			_sawContact = false;
			_isSilent = false;
		}
	}

	/// <summary>
	/// Stops counting and clears the last observation.
	/// </summary>
	public void Disarm()
	{
		lock (_gate)
		{
			_armedAtTimestamp = null;
			_sawContact = false;
			_isSilent = false;
		}
	}

	/// <summary>
	/// Folds in one observation and reports only a change of reaction, so a
	/// silence already seen does not warn again on every tick. Reports nothing
	/// while disarmed.
	/// </summary>
	/// <param name="hasContact">Whether Finder reached the provider since the last observation.</param>
	public MacExtensionLivenessTransition Observe(bool hasContact)
	{
		lock (_gate)
		{
			if (_armedAtTimestamp is not { } armedAt)
			{
				return MacExtensionLivenessTransition.None;
			}

			// Contact ends any silence; a revival is reported only when it was silent.
			if (hasContact)
			{
				// This stays true after a revival, so silence following a BecameAlive is not
				// reported again until re-armed.
				_sawContact = true;
				if (!_isSilent)
				{
					return MacExtensionLivenessTransition.None;
				}

				_isSilent = false;
				return MacExtensionLivenessTransition.BecameAlive;
			}

			// Contact seen earlier, or silence already reported: nothing new.
			if (_sawContact || _isSilent)
			{
				return MacExtensionLivenessTransition.None;
			}

			// Silence inside the grace window is not an observation yet.
			if (_timeProvider.GetElapsedTime(armedAt) < _firstContactGrace)
			{
				return MacExtensionLivenessTransition.None;
			}

			_isSilent = true;
			return MacExtensionLivenessTransition.BecameSilent;
		}
	}
}
