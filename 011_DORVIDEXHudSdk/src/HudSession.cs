/*
 * Runs one session-graph watch on its own session client and turns each update into a
 * sequence-numbered snapshot for subscribers and events. StartAsync launches Run once. Run streams
 * updates and passes options JSON through Prepare, which decodes typed options only when the JSON
 * differs from the cached copy; each session connection change clears that cache. Publish is the
 * only place snapshots are stored: it stamps a sequence under the lock, then delivers outside it
 * to Observe subscriptions and StateChanged. Handler exceptions go to SubscriberFailed instead of
 * escaping. DisposeAsync cancels the run, waits for it, then drops every subscription.
 */
namespace DORVIDEX.Hud.Sdk;

using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using DORVIDEX.Live.Contracts;

public sealed class HudSession<TOptions> : IAsyncDisposable
{
    private readonly HudClient client;
    private readonly JsonTypeInfo<TOptions> optionsType;
    /// <summary>
    /// Guards started, disposed, completion, sequence stamping and the subscriptions list. It is
    /// never held while user callbacks run.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Cancelled by DisposeAsync and linked with the caller's token inside Run, so either one ends
    /// the stream.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly List<ISubscription> subscriptions = [];
    private bool started;
    private bool disposed;
    /// <summary>
    /// Cache of the last decoded options. previousOptions keeps the JSON they came from, and
    /// hasOptions tells an empty cache apart from a default JsonElement.
    /// </summary>
    private TOptions? preparedOptions;
    private JsonElement previousOptions;
    private bool hasOptions;
    /// <summary>
    /// Last raw panel object seen, so an unchanged reference can reuse the existing HudPanelView
    /// instead of wrapping it again.
    /// </summary>
    private HudPanelState? panelSource;
    private HudSessionSnapshot<TOptions> current = new(false, HudConnectionStatus.Stopped, null, null, null, default, null);
    /// <summary>
    /// Stays a completed task until StartAsync, so awaiting Completion or disposing before start
    /// finishes at once.
    /// </summary>
    private Task completion = Task.CompletedTask;

    public HudSession(HudClient client, JsonTypeInfo<TOptions> optionsType)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(optionsType);
        // Identity and ProcessingMeasured go through this derived client, not through the instance
        // that was passed in.
        this.client = client.CreateSessionClient();
        this.optionsType = optionsType;
    }

    public HudIdentity Identity => client.Identity;
    /// <summary>
    /// The volatile read lets Current be read without the lock while Publish replaces it.
    /// </summary>
    public HudSessionSnapshot<TOptions> Current => Volatile.Read(ref current);
    public event Action<HudSessionSnapshot<TOptions>>? StateChanged;
    public event Action<HudPanelAction>? PanelAction;
    public event Action<HudSessionFault>? ErrorOccurred;
    public event Action<Exception>? SubscriberFailed;
    public Task Completion
    {
        get
        {
            // Read under the lock because StartAsync replaces the task.
            lock (gate)
            {
                return completion;
            }
        }
    }
    public Action<HudProcessingMeasurement>? ProcessingMeasured
    {
        get => client.ProcessingMeasured;
        set => client.ProcessingMeasured = value;
    }

    /// <summary>
    /// Later calls return at once. Failures and the end of the run show through Completion and
    /// snapshots, not through the returned task.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (started)
            {
                return Task.CompletedTask;
            }

            started = true;
            completion = Run(cancellationToken);
            return Task.CompletedTask;
        }
    }

    private async Task Run(CancellationToken cancellationToken)
    {
        // Yields so that Run hands control back to StartAsync before doing any work, and the
        // streaming starts only after gate is released.
        await Task.Yield();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellationToken);
        // Attached for the lifetime of this run and removed in finally.
        client.ConnectionChanged += OnConnectionChanged;
        client.ConnectionFailed += OnConnectionFailed;
        try
        {
            await foreach (var update in client.WatchSessionGraphV3Async(Prepare, linked.Token))
            {
                // Stops without publishing an update that was already available when cancellation
                // arrived.
                if (linked.IsCancellationRequested)
                {
                    break;
                }

                var previous = Current;
                // Reuses the previous view when the raw panel is the same object, so the view's
                // identity stays stable for observers. The previous.Panel check covers snapshots
                // that cleared it, such as after a connection change.
                var panel = ReferenceEquals(update.Panel, panelSource) && previous.Panel is not null ? previous.Panel : new HudPanelView(update.Panel);
                panelSource = update.Panel;
                // preparedOptions was set by Prepare during this stream.
                Publish(new HudSessionSnapshot<TOptions>(
                    true,
                    HudConnectionStatus.Connected,
                    update.Game,
                    panel,
                    update.View,
                    preparedOptions,
                    null));
                // Raised after Publish, so panel action handlers already see the new Current.
                var action = update.Message.Panel?.Action;
                if (action is not null)
                {
                    Notify(PanelAction, action);
                }
            }
        }
        catch (HudCompatibilityException error)
        {
            // Compatibility errors end the run as Stopped with a fault. OnConnectionFailed ignores
            // them, so they are reported once, here.
            var fault = new HudSessionFault(HudSessionFaultKind.Compatibility, error);
            Publish(new HudSessionSnapshot<TOptions>(false, HudConnectionStatus.Stopped, null, null, null, default, fault));
            Notify(ErrorOccurred, fault);
        }
        catch (OptionsFailure error)
        {
            // Unwraps to the exception that Prepare caught; OptionsFailure only marks where it
            // came from.
            var fault = new HudSessionFault(HudSessionFaultKind.Options, error.InnerException ?? error);
            Publish(new HudSessionSnapshot<TOptions>(false, HudConnectionStatus.Stopped, null, null, null, default, fault));
            Notify(ErrorOccurred, fault);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
        }
        finally
        {
            client.ConnectionChanged -= OnConnectionChanged;
            client.ConnectionFailed -= OnConnectionFailed;
            // The final Stopped snapshot carries forward any fault just published, so
            // Current.Error survives shutdown.
            Publish(new HudSessionSnapshot<TOptions>(false, HudConnectionStatus.Stopped, null, null, null, default, Current.Error));
        }

        void OnConnectionFailed(string channel, Exception error)
        {
            // Only session-channel failures during an active run are handled. Compatibility errors
            // are left to the catch in Run.
            if (channel != "session" || linked.IsCancellationRequested || error is HudCompatibilityException)
            {
                return;
            }

            // Sync and JSON errors count as protocol faults and anything else as transport. Either
            // kind publishes Reconnecting with the fault.
            var fault = new HudSessionFault(
                error is HudV3SyncException || error is JsonException ? HudSessionFaultKind.Protocol : HudSessionFaultKind.Transport,
                error);
            Publish(new HudSessionSnapshot<TOptions>(false, HudConnectionStatus.Reconnecting, null, null, null, default, fault));
            Notify(ErrorOccurred, fault);
        }
    }

    /// <summary>
    /// Called by the watch with each options payload. Any failure, including a non-object payload
    /// or a null result, is wrapped in OptionsFailure so that Run can classify it.
    /// </summary>
    private void Prepare(JsonElement json)
    {
        try
        {
            if (json.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("HUD options must be an object.");
            }

            // Repeated identical JSON skips decoding, so observers comparing options keep seeing
            // the same instance.
            if (hasOptions && JsonElement.DeepEquals(previousOptions, json))
            {
                return;
            }

            var options = JsonSerializer.Deserialize(json, optionsType)
                ?? throw new JsonException("Typed HUD options cannot be null.");
            preparedOptions = options;
            // Cloned so the cached copy stays valid after the document behind the incoming element
            // is released.
            previousOptions = json.Clone();
            hasOptions = true;
        }
        catch (Exception error)
        {
            throw new OptionsFailure(error);
        }
    }

    /// <summary>
    /// Adds the subscription and reads current in the same locked step, so no publish falls between
    /// them. The first Deliver seeds the comparison value even when emitCurrent is false.
    /// </summary>
    public IDisposable Observe<T>(
        Func<HudSessionSnapshot<TOptions>, T> selector,
        Action<T> callback,
        IEqualityComparer<T>? comparer = null,
        bool emitCurrent = true)
    {
        ArgumentNullException.ThrowIfNull(selector);
        ArgumentNullException.ThrowIfNull(callback);
        var subscription = new Subscription<T>(this, selector, callback, comparer ?? EqualityComparer<T>.Default);
        HudSessionSnapshot<TOptions> state;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            subscriptions.Add(subscription);
            state = current;
        }

        // Runs outside the lock. If a concurrent Publish has already delivered a newer snapshot,
        // this older one is dropped by the sequence check.
        subscription.Deliver(state, emitCurrent);
        return subscription;
    }

    private void Publish(HudSessionSnapshot<TOptions> value)
    {
        ISubscription[] targets;
        lock (gate)
        {
            // Stamped under the lock so sequences strictly increase; for example, a current
            // sequence of 4 makes this 5.
            value = value with { Sequence = current.Sequence + 1 };
            Volatile.Write(ref current, value);
            targets = subscriptions.ToArray();
        }

        foreach (var target in targets)
        {
            // Delivered outside gate, so subscribers can call Observe or Dispose from their
            // callback without deadlock. Arrivals out of order are filtered per subscription.
            target.Deliver(value, true);
        }

        Notify(StateChanged, value);
    }

    /// <summary>
    /// Invokes each handler on its own, so one throwing handler doesn't stop the rest, and its
    /// exception goes to SubscriberFailed.
    /// </summary>
    private void Notify<T>(Action<T>? handlers, T value)
    {
        if (handlers is null)
        {
            return;
        }

        foreach (var handler in handlers.GetInvocationList().Cast<Action<T>>())
        {
            try
            {
                handler(value);
            }
            catch (Exception error)
            {
                ObserverFailure(error);
            }
        }
    }

    /// <summary>
    /// Exceptions from SubscriberFailed handlers are swallowed, so failure reporting cannot recurse
    /// or throw.
    /// </summary>
    private void ObserverFailure(Exception error)
    {
        var observers = SubscriberFailed;
        if (observers is null)
        {
            return;
        }

        foreach (var observer in observers.GetInvocationList().Cast<Action<Exception>>())
        {
            try
            {
                observer(error);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Only the first call cancels stop and later disposes it, but every call awaits the run.
    /// Subscriptions are cleared after the run ends, so its final Stopped snapshot still reaches
    /// them.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task task;
        bool cancel;
        lock (gate)
        {
            cancel = !disposed;
            disposed = true;
            task = completion;
        }

        if (cancel)
        {
            stop.Cancel();
        }

        await task;
        ISubscription[] remaining;
        lock (gate)
        {
            remaining = subscriptions.ToArray();
            subscriptions.Clear();
        }

        foreach (var subscription in remaining)
        {
            subscription.Dispose();
        }

        if (cancel)
        {
            stop.Dispose();
        }
    }

    /// <summary>
    /// Any session-channel status change clears the cached options, so the next payload is decoded
    /// afresh. It then publishes a snapshot with no data that carries the new status and the last
    /// fault.
    /// </summary>
    private void OnConnectionChanged(string channel, HudConnectionStatus status)
    {
        if (channel != "session")
        {
            return;
        }

        hasOptions = false;
        previousOptions = default;
        preparedOptions = default;
        Publish(new HudSessionSnapshot<TOptions>(false, status, null, null, null, default, Current.Error));
    }

    private interface ISubscription : IDisposable
    {
        void Deliver(HudSessionSnapshot<TOptions> value, bool emit);
    }

    /// <summary>
    /// Filters delivery for one observer. Its own lock serializes callbacks, the sequence field
    /// drops stale or repeated snapshots, and previous holds the last selected value for change
    /// detection.
    /// </summary>
    private sealed class Subscription<T> : ISubscription
    {
        private readonly HudSession<TOptions> owner;
        private readonly Func<HudSessionSnapshot<TOptions>, T> selector;
        private readonly Action<T> callback;
        private readonly IEqualityComparer<T> comparer;
        private readonly object gate = new();
        private bool disposed;
        private bool hasValue;
        /// <summary>
        /// Starts at -1 so that any non-negative first sequence is accepted.
        /// </summary>
        private long sequence = -1;
        private T? previous;

        public Subscription(HudSession<TOptions> owner, Func<HudSessionSnapshot<TOptions>, T> selector, Action<T> callback, IEqualityComparer<T> comparer)
        {
            this.owner = owner;
            this.selector = selector;
            this.callback = callback;
            this.comparer = comparer;
        }

        public void Deliver(HudSessionSnapshot<TOptions> state, bool emit)
        {
            lock (gate)
            {
                if (disposed || state.Sequence <= sequence)
                {
                    return;
                }

                // The sequence advances even if the selector or callback throws, so a failing
                // snapshot is not retried.
                sequence = state.Sequence;
                try
                {
                    var value = selector(state);
                    // For example, a selector returning the status calls back once for Connected
                    // followed by Connected.
                    var changed = !hasValue || !comparer.Equals(previous, value);
                    previous = value;
                    hasValue = true;
                    if (emit && changed)
                    {
                        callback(value);
                    }
                }
                catch (Exception error)
                {
                    owner.ObserverFailure(error);
                }
            }
        }

        /// <summary>
        /// Setting disposed first blocks further deliveries before removal from the owner's list.
        /// The two locks are taken one after the other, never nested.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
            }

            lock (owner.gate)
            {
                owner.subscriptions.Remove(this);
            }
        }
    }

    /// <summary>
    /// Marker type so that Run can tell options-decoding errors apart from other exceptions
    /// escaping the stream.
    /// </summary>
    private sealed class OptionsFailure(Exception inner) : Exception("Typed HUD options could not be decoded.", inner);
}
