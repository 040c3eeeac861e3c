/*
 * Sets the paused-session logout timeout to a fixed one hour.
 */
using IxraRia.Application.Interfaces;

namespace IxraRia.Application.Services;

internal sealed class SessionPausePolicy : ISessionPausePolicy
{
	public TimeSpan PausedSessionLogoutTimeout => TimeSpan.FromHours(1.0);
}
