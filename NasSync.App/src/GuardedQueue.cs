/*
 * Extension methods wrap dispatcher-queue callbacks and timer ticks in Faults.Run at the moment
 * they run; Post reports whether the work was queued, and OnTick returns the delegate it
 * subscribed.
 */
namespace NasSync.App;

/// <summary>
/// Wraps callbacks posted to a DispatcherQueue and handlers attached to a
/// DispatcherQueueTimer in Faults.Run, so an exception thrown inside the
/// dispatcher pump goes through the shared fault handling instead of escaping
/// unguarded. The normal path behaves as a plain TryEnqueue / Tick subscription.
/// </summary>
static class GuardedQueue
{
    public static bool Post(this Microsoft.UI.Dispatching.DispatcherQueue queue,
        Microsoft.UI.Dispatching.DispatcherQueueHandler callback)
    {
        // The result is TryEnqueue's own: false means nothing was queued, so neither callback nor
        // Faults.Run will run.
        return queue.TryEnqueue(() => Faults.Run(() => callback()));
    }

    public static bool Post(this Microsoft.UI.Dispatching.DispatcherQueue queue,
        Microsoft.UI.Dispatching.DispatcherQueuePriority priority,
        Microsoft.UI.Dispatching.DispatcherQueueHandler callback)
    {
        // Same wrapping as above, with the queue ordering the callback by the given priority.
        return queue.TryEnqueue(priority, () => Faults.Run(() => callback()));
    }

    public static Windows.Foundation.TypedEventHandler<Microsoft.UI.Dispatching.DispatcherQueueTimer, object> OnTick(
        this Microsoft.UI.Dispatching.DispatcherQueueTimer timer, System.Action tick)
    {
        // The wrapper, not tick, is what gets subscribed, so only this returned delegate can later
        // be removed with timer.Tick -=.
        Windows.Foundation.TypedEventHandler<Microsoft.UI.Dispatching.DispatcherQueueTimer, object> handler =
            (_, _) => Faults.Run(() => tick());
        timer.Tick += handler;
        return handler;
    }

    public static Windows.Foundation.TypedEventHandler<Microsoft.UI.Dispatching.DispatcherQueueTimer, object> OnTick(
        this Microsoft.UI.Dispatching.DispatcherQueueTimer timer, System.Action<Microsoft.UI.Dispatching.DispatcherQueueTimer> tick)
    {
        Windows.Foundation.TypedEventHandler<Microsoft.UI.Dispatching.DispatcherQueueTimer, object> handler =
            (s, _) => Faults.Run(() => tick(s));
        timer.Tick += handler;
        return handler;
    }
}
