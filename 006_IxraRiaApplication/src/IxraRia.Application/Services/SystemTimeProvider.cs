using IxraRia.Application.Interfaces;

namespace IxraRia.Application.Services;

internal sealed class SystemTimeProvider : ITimeProvider
{
	/// <summary>
	/// Pause expiry times are stored and compared in UTC against this value.
	/// </summary>
	public DateTime UtcNow => DateTime.UtcNow;

	public TimeZoneInfo LocalTimeZone => TimeZoneInfo.Local;
}
