/*
 * Maps how many times an update notification has been snoozed to how long it stays hidden.
 */
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services;

internal sealed class UpdateNotificationSnoozePolicy : IUpdateNotificationSnoozePolicy
{
    private const int FirstSnoozeDaysCooldown = 2;
    private const int SecondSnoozeDaysCooldown = 3;
    private const int ThirdAndFurtherSnoozeDaysCooldown = 14;

    /// <inheritdoc />
    public TimeSpan GetCooldown(int snoozeCount)
    {
        // Zero or negative counts act as a first snooze: 0 gives 2 days, 2 gives 3 and 5 gives 14.
        snoozeCount = snoozeCount <= 0 ? 1 : snoozeCount;

        return snoozeCount switch
        {
            1 => TimeSpan.FromDays(FirstSnoozeDaysCooldown),
            2 => TimeSpan.FromDays(SecondSnoozeDaysCooldown),
            _ => TimeSpan.FromDays(ThirdAndFurtherSnoozeDaysCooldown)
        };
    }
}
