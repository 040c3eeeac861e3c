/*
 * Supplies the current UTC time and the local time zone, so callers need not read the system clock
 * directly.
 */
namespace IxraRia.Application.Interfaces;

public interface ITimeProvider
{
    DateTime UtcNow { get; }
    TimeZoneInfo LocalTimeZone { get; }
}
