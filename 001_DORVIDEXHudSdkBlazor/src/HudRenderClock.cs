/*
 * Turns a HudClock into periodic ticks for rendering. Each subscriber gives an interval of at
 * least 16 ms and a callback, and a single Timer fires at the smallest interval while the source
 * clock is synchronized. Each tick reads the clock and calls Advance, which copies the
 * subscription list under the lock, then runs the subscriptions and the Tick event outside it.
 * Exceptions from callbacks go to SubscriberFailed without stopping the other callbacks.
 */
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk.Blazor;
public sealed class HudRenderClock : IAsyncDisposable
{
    readonly object gate=new();
    HudClock? source;
    Timer? timer;
    int scheduledMilliseconds;
    bool disposed;
    readonly List<Subscription> subscriptions=[];
    public event Action<DateTimeOffset>? Tick;
    public event Action<Exception>? SubscriberFailed;
    public bool IsReady { get { return TryGetNow(out _); } }
    /// <summary>
    /// Throws when disposed, when no source is set, or when the source gives no time.
    /// </summary>
    public DateTimeOffset Now { get { return TryGetNow(out var now) ? now : throw new InvalidOperationException("The HUD server clock is not ready."); } }
    public bool TryGetNow(out DateTimeOffset now)
    {
        if (!disposed && source is { } clock)
            return clock.TryGetUtcNow(out now);
        now=default;
        return false;
    }

    internal void SetSource(HudClock clock)
    {
        lock (gate)
        {
            source=clock;
            Reschedule();
        }

        // Advancing right away means subscribers get a tick as soon as the clock becomes ready,
        // without waiting for the timer.
        if (clock.TryGetUtcNow(out var now))
            Advance(now);
    }

    public IDisposable Subscribe(int milliseconds,Action<DateTimeOffset> callback,DateTimeOffset? anchor=default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        if (milliseconds<16) throw new ArgumentOutOfRangeException(nameof(milliseconds),"HUD clock intervals must be at least 16 ms.");
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed,this);
            // The anchor is the explicit one, else the current time if ready, else null. A null
            // anchor makes the first Advance fire at once.
            var subscription=new Subscription(this,milliseconds,callback,anchor??(TryGetNow(out var now) ? now:null));
            subscriptions.Add(subscription);
            Reschedule();
            return subscription;
        }
    }

    void Reschedule()
    {
        var clock=source;
        // A value of 0 means no timer: disposed, source unsynchronized, or no subscriptions.
        int next=disposed||clock?.IsSynchronized!=true||subscriptions.Count==0?0:subscriptions.Min(item=>item.Milliseconds);
        // An existing timer with the same interval is kept, so its phase is not reset.
        if (timer is not null && scheduledMilliseconds==next) return;
        timer?.Dispose();
        timer=null;
        scheduledMilliseconds=next;
        if (next==0||clock is null) return;
        timer=new Timer(_=>{if (clock.TryGetUtcNow(out var now)) Advance(now);},null,next,next);
    }

    public void Advance(DateTimeOffset now)
    {
        Subscription[] current;
        lock (gate)
        {
            if (disposed) return;
            current=subscriptions.ToArray();
        }
        foreach (var subscription in current)
            try { subscription.Advance(now); } catch (Exception error) { Failed(error); }

        // Handlers are invoked one by one so a throwing handler does not skip the rest.
        foreach (Action<DateTimeOffset> subscriber in Tick?.GetInvocationList() ?? [])
            try { subscriber(now); } catch (Exception error) { Failed(error); }
    }

    void Failed(Exception error)
    {
        foreach (Action<Exception> subscriber in SubscriberFailed?.GetInvocationList() ?? [])
            try { subscriber(error); } catch { }
    }

    void Remove(Subscription item)
    {
        lock (gate)
        {
            subscriptions.Remove(item);
            Reschedule();
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            // After this, Advance returns early and Subscribe throws.
            disposed=true;
            timer?.Dispose();
            timer=null;
            subscriptions.Clear();
        }
        return ValueTask.CompletedTask;
    }

    sealed class Subscription(HudRenderClock owner,int milliseconds,Action<DateTimeOffset> callback,DateTimeOffset? anchor) : IDisposable
    {
        public int Milliseconds { get; } = milliseconds;
        DateTimeOffset? last=anchor;
        bool disposed;

        public void Advance(DateTimeOffset now)
        {
            // A subscription fires with no previous time, when the clock went backwards, or once
            // its interval has passed. A 50 ms subscriber on a 16 ms timer fires on the fourth
            // tick, because 64 minus 0 is at least 50.
            if (!disposed && (last is not { } previous || now<previous || now-previous>=TimeSpan.FromMilliseconds(Milliseconds)))
            {
                last=now;
                callback(now);
            }
        }

        public void Dispose()
        {
            // Dispose can be called more than once; the first call removes the subscription and
            // reschedules the owner's timer.
            if (disposed) return;
            disposed=true;
            owner.Remove(this);
        }
    }
}
