using IxraRia.Common.RepeatPolicies;

namespace IxraRia.Common.Tests;

public class RepeatPolicyTests
{
    [Fact]
    public void Exponential_policy_doubles_the_delay_up_to_the_cap_and_stops_after_the_last_repeat()
    {
        var policy = new ExponentialDelayRepeatPolicy(4, TimeSpan.FromSeconds(1), 2, TimeSpan.FromSeconds(5));

        var delays = Enumerable.Range(0, 4).Select(attempt => policy.Evaluate(attempt).Delay).ToArray();

        Assert.Equal([TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(5)], delays);
        Assert.False(policy.Evaluate(4).NeedRepeat);
    }

    [Fact]
    public void Pause_after_failures_counts_the_first_failure_as_attempt_zero()
    {
        var policy = new ExponentialDelayRepeatPolicy(null, TimeSpan.FromSeconds(1), 2, TimeSpan.FromMinutes(1));

        Assert.Equal(TimeSpan.FromSeconds(1), policy.PauseAfter(1, TimeSpan.FromMinutes(1)));
        Assert.Equal(TimeSpan.FromSeconds(4), policy.PauseAfter(3, TimeSpan.FromMinutes(1)));
    }
}
