using IxraRia.Common.EventBus;

namespace IxraRia.Common.Tests;

public class EventBusTests
{
    private sealed record Pinged(int Number) : IEvent;

    [Fact]
    public async Task Published_event_reaches_the_subscriber_until_its_listener_is_disposed()
    {
        var bus = new IxraRia.Common.EventBus.EventBus();
        var received = new TaskCompletionSource<Pinged>(TaskCreationOptions.RunContinuationsAsynchronously);
        var count = 0;

        var listener = bus.SubscribeListener<Pinged>(ev =>
        {
            Interlocked.Increment(ref count);
            received.TrySetResult(ev);
        });
        bus.Publish(new Pinged(7));

        Assert.Equal(7, (await received.Task.WaitAsync(TimeSpan.FromSeconds(5))).Number);

        listener.Dispose();
        bus.PublishSync(new Pinged(8));
        Assert.Equal(1, count);
        bus.Dispose();
    }

    [Fact]
    public void A_failing_handler_does_not_keep_the_event_from_the_others()
    {
        var bus = new IxraRia.Common.EventBus.EventBus();
        var delivered = false;

        bus.Subscribe<Pinged>(_ => throw new InvalidOperationException("handler failure"));
        bus.Subscribe<Pinged>(_ => delivered = true);
        bus.PublishSync(new Pinged(1));

        Assert.True(delivered);
        bus.Dispose();
    }
}
