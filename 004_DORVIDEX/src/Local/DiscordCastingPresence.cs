/*
 * Publishes a Discord activity while a casting game session is running, from one background loop.
 * StartMonitoringAsync or TrackAsync starts the loop once. TrackAsync also records an explicitly
 * launched process. Each poll, the loop picks a session: first a tracked launch that is still
 * running, else an externally found process backed by HLAE or a fresh live snapshot. It connects a
 * client, republishes every publish interval, and clears the activity when the session changes or
 * settings turn it off. The gate serializes start, track and dispose, and each status change
 * raises Changed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

/// <summary>
/// Background publication of one running Casting activity to Discord.
/// </summary>
public sealed class DiscordCastingPresence : IAsyncDisposable
{
    /// <summary>
    /// Status used at start, while no session is selected, and after the loop ends.
    /// </summary>
    const string UnrecognizedLaunchStatus = "Warte auf eine bestätigte CS2-Verbindung.";

    readonly Func<LiveSnapshot?> snapshot;
    readonly Func<CancellationToken, Task<IDiscordPresenceClient>> connect;
    readonly Func<bool>? hlaeConnected;
    readonly Func<DiscordGameProcess?>? findConnectedProcess;
    readonly Func<bool>? serviceAvailable;
    /// <summary>
    /// Evaluated on every check rather than stored once, so the allowed snapshot age can change
    /// while the loop runs; the default is 15 seconds.
    /// </summary>
    readonly Func<TimeSpan> connectionMaxAge;
    /// <summary>
    /// Guards stop, worker and disposed so that at most one worker is started and disposal waits
    /// for it.
    /// </summary>
    readonly SemaphoreSlim gate = new(1);
    readonly TimeSpan poll;
    readonly TimeSpan publish;
    DiscordPresenceSettings settings = new();
    CancellationTokenSource? stop;
    Task worker = Task.CompletedTask;
    /// <summary>
    /// Set by TrackAsync on the caller's thread and cleared by the worker when its process stops,
    /// so it is accessed only through Volatile and Interlocked.
    /// </summary>
    ActivitySession? launched;
    bool disposed;
    string status = UnrecognizedLaunchStatus;

    public DiscordCastingPresence(
        Func<LiveSnapshot?> snapshot,
        Func<CancellationToken, Task<IDiscordPresenceClient>>? connect = null,
        TimeSpan? pollInterval = null,
        TimeSpan? publishInterval = null,
        Func<bool>? hlaeConnected = null,
        Func<DiscordGameProcess?>? findConnectedProcess = null,
        Func<bool>? serviceStatus = null,
        Func<TimeSpan>? stale = null)
    {
        this.snapshot = snapshot;
        this.connect = connect ?? DiscordIpcClient.ConnectAsync;
        this.hlaeConnected = hlaeConnected;
        this.findConnectedProcess = findConnectedProcess;
        serviceAvailable = serviceStatus;
        connectionMaxAge = stale ?? (() => TimeSpan.FromSeconds(15));
        poll = pollInterval ?? TimeSpan.FromSeconds(1);
        publish = publishInterval ?? TimeSpan.FromSeconds(15);
    }

    public string Status => Volatile.Read(ref status);

    public DiscordPresenceSettings Settings => Volatile.Read(ref settings);

    public event Action? Changed;

    public void Configure(DiscordPresenceSettings value)
    {
        Volatile.Write(ref settings, value);
    }

    public void ReportUnidentifiedLaunch()
    {
        SetStatus(UnrecognizedLaunchStatus);
    }

    void SetStatus(string value)
    {
        // Exchange stores the new text and returns the old one; string == compares by value, so
        // Changed fires only when the text actually differs.
        if (Interlocked.Exchange(ref status, value) == value)
        {
            return;
        }

        // Handlers run one by one, each in its own try, so a throwing subscriber neither skips the
        // others nor fails the worker loop.
        foreach (var handler in Changed?.GetInvocationList()
                 ?? Array.Empty<Delegate>())
        {
            try
            {
                ((Action)handler)();
            }
            catch
            {
            }
        }
    }

    public async Task StartMonitoringAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!disposed)
            {
                EnsureMonitoring();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    void EnsureMonitoring()
    {
        // Returns early once a worker exists, so repeated start or track calls share one loop.
        if (stop is not null)
        {
            return;
        }

        stop = new CancellationTokenSource();
        var token = stop.Token;
        worker = Task.Run(() => Run(token));
    }

    public async Task TrackAsync(
        Func<bool> isRunning,
        DateTimeOffset launchedAt,
        DateTimeOffset? previousGsiAt)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposed)
            {
                return;
            }

            // The caller supplies only a liveness check, so the process id is -1. A new session
            // object makes Select return a different reference, and the loop then clears the
            // previous activity before publishing.
            Volatile.Write(
                ref launched,
                new ActivitySession(
                    new DiscordGameProcess(-1, launchedAt, isRunning),
                    previousGsiAt));
            EnsureMonitoring();
        }
        finally
        {
            gate.Release();
        }
    }

    internal static bool FreshCs2Connection(
        LiveSnapshot? value,
        DateTimeOffset now,
        TimeSpan maxAge)
    {
        // Example with maxAge 15 s: a Live snapshot for app 730 received 5 s ago passes; one
        // received 20 s ago, or stamped after now, fails.
        return value is
            {
                Freshness: DataFreshness.Live,
                ReceivedAt: { } receivedAt,
                Game.Provider.AppId: 730
            }
            && receivedAt <= now
            && now - receivedAt <= maxAge;
    }

    static DiscordGameProcess? FindConnectedProcess()
    {
        var process = LaunchedCs2.FindRunning();
        return process is null
            ? null
            : new DiscordGameProcess(
                process.ProcessId,
                process.StartedAt,
                process.IsRunning);
    }

    static bool Running(DiscordGameProcess process)
    {
        try
        {
            // A throwing liveness check counts as not running, so Select drops the session instead
            // of faulting.
            return process.IsRunning();
        }
        catch
        {
            return false;
        }
    }

    async Task Run(CancellationToken token)
    {
        IDiscordPresenceClient? client = null;
        DiscordCastingActivity? sent = null;
        var retryAt = DateTimeOffset.MinValue;
        var connectionDetailsChanged = false;
        ActivitySession? active = null;
        ActivitySession? external = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (!Volatile.Read(ref settings).Enabled)
                {
                    // Disabling removes any published activity and disconnects; retryAt is reset
                    // so re-enabling publishes on the next pass.
                    await Clear();
                    active = null;
                    retryAt = DateTimeOffset.MinValue;
                    SetStatus("Discord-Anzeige ausgeschaltet.");
                }
                else
                {
                    var now = DateTimeOffset.UtcNow;
                    try
                    {
                        var current = snapshot();
                        var selected = Select(current, now);
                        // Select returns the same instance while the session is unchanged, so
                        // comparing references detects a switch; the old activity is cleared and
                        // retryAt is reset to publish at once.
                        if (!ReferenceEquals(active, selected))
                        {
                            await Clear();
                            active = selected;
                            connectionDetailsChanged = false;
                            retryAt = DateTimeOffset.MinValue;
                        }

                        if (selected is null)
                        {
                            SetStatus(UnrecognizedLaunchStatus);
                            await Task.Delay(poll, token).ConfigureAwait(false);
                            continue;
                        }

                        // After a failure, retryAt lies one publish interval ahead, which delays
                        // the reconnect.
                        if (client is null && now >= retryAt)
                        {
                            SetStatus("Verbindung zu Discord wird hergestellt …");
                            client = await connect(token).ConfigureAwait(false);
                            sent = null;
                        }

                        // This is also the publish throttle. After a send, retryAt = now +
                        // publish, so with defaults the activity is resent every 15 s and the 1 s
                        // polls in between only rerun Select.
                        if (client is not null && now >= retryAt)
                        {
                            // Connecting may take a while, so settings and selection are checked
                            // again. If either changed, the activity is cleared and continue skips
                            // the poll delay.
                            current = snapshot();
                            now = DateTimeOffset.UtcNow;
                            var reconfirmed = Volatile.Read(ref settings).Enabled
                                && ReferenceEquals(
                                    selected,
                                    Select(current, now));
                            if (!reconfirmed)
                            {
                                await Clear();
                                active = null;
                                continue;
                            }

                            // Sticky for the session: && binds tighter than ||, and a null
                            // ReceivedAt makes both comparisons false. Example: launch at 12:00:00
                            // with PreviousGsiAt 11:59:50. A snapshot from 11:59:50 does not
                            // count; one from 12:00:03 does.
                            connectionDetailsChanged = connectionDetailsChanged
                                || current?.ReceivedAt >= selected.Process.StartedAt
                                && current?.ReceivedAt != selected.PreviousGsiAt;
                            // Without a confirmed, fresh connection, the game part is stripped so
                            // the activity does not show details from an older game state.
                            if (!connectionDetailsChanged
                                || !FreshCs2Connection(
                                    current,
                                    now,
                                    connectionMaxAge()))
                            {
                                if (current is not null)
                                {
                                    current = current with { Game = null };
                                }
                            }

                            var activity = DiscordCastingActivity.Create(
                                current,
                                selected.Process.StartedAt);
                            await client.SetActivityAsync(activity, token)
                                .ConfigureAwait(false);
                            sent = activity;
                            retryAt = now + publish;
                            SetStatus(
                                "Casting-Aktivität an Discord übergeben.");
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // Only cancellation of this loop's own token ends it; other cancellations
                        // fall through to the general catch below.
                        break;
                    }
                    catch
                    {
                        // Any other failure drops the client and waits one publish interval before
                        // reconnecting. Active is kept, so no session change is recorded.
                        await DisposeClientAsync();
                        sent = null;
                        retryAt = now + publish;
                        SetStatus("Discord nicht erreichbar. dorviDex versucht es erneut.");
                    }
                }

                await Task.Delay(poll, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs however the loop exits, so the published activity is cleared and the client
            // disposed on shutdown.
            await Clear();
            SetStatus(UnrecognizedLaunchStatus);
        }

        // Returns null when the service check fails. Otherwise a running tracked launch wins over
        // an externally found process.
        ActivitySession? Select(LiveSnapshot? current, DateTimeOffset now)
        {
            if (serviceAvailable is not null && !serviceAvailable())
            {
                return null;
            }

            var session = Volatile.Read(ref launched);
            if (session is not null)
            {
                if (Running(session.Process))
                {
                    return session;
                }

                // CompareExchange clears the field only if TrackAsync has not replaced this
                // session in the meantime.
                Interlocked.CompareExchange(ref launched, null, session);
            }

            var hlae = hlaeConnected?.Invoke() ?? false;
            // An external process is considered only when HLAE reports a connection or the
            // snapshot is a fresh live one.
            if (!hlae && !FreshCs2Connection(current, now, connectionMaxAge()))
            {
                return null;
            }

            // The found session is cached while its process runs, so the same reference is
            // returned on every poll.
            if (external is not null && !Running(external.Process))
            {
                external = null;
            }

            if (external is null)
            {
                var find = findConnectedProcess ?? FindConnectedProcess;
                var process = find();
                if (process is not null)
                {
                    // Rejects a process that has already stopped or claims a start in the future.
                    // Without HLAE, it also rejects one started after the latest snapshot, since
                    // that snapshot cannot belong to it.
                    if (!Running(process)
                        || process.StartedAt > now
                        || !hlae && current?.ReceivedAt < process.StartedAt)
                    {
                        return null;
                    }

                    external = new ActivitySession(process, null);
                }
            }

            // Without HLAE, the snapshot must be no older than the process start, and a null
            // ReceivedAt fails the comparison.
            return external is not null
                && Running(external.Process)
                && (hlae || current?.ReceivedAt >= external.Process.StartedAt)
                ? external
                : null;
        }

        async Task DisposeClientAsync()
        {
            if (client is null)
            {
                return;
            }

            try
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
            }

            // A null client makes the loop reconnect once retryAt has passed.
            client = null;
        }

        async Task Clear()
        {
            if (client is not null && sent is not null)
            {
                try
                {
                    // Clearing is bounded to 2 seconds and its failures are ignored, so a stalled
                    // Discord cannot hold up a session switch or shutdown.
                    using var timeout = new CancellationTokenSource(
                        TimeSpan.FromSeconds(2));
                    await client.SetActivityAsync(null, timeout.Token)
                        .ConfigureAwait(false);
                }
                catch
                {
                }
            }

            await DisposeClientAsync();
            sent = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposed)
            {
                return;
            }

            // Set before cancelling, so StartMonitoringAsync and TrackAsync calls waiting on the
            // gate return without starting a new worker.
            disposed = true;
            if (stop is not null)
            {
                stop.Cancel();
                // Waiting while holding the gate is possible because the worker never takes the
                // gate; when this returns, the worker's finally block has already cleared the
                // activity.
                await worker.ConfigureAwait(false);
                stop.Dispose();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Sessions are compared by reference in the loop, so every TrackAsync call or newly found
    /// process yields a distinct instance.
    /// </summary>
    sealed record ActivitySession(
        DiscordGameProcess Process,
        DateTimeOffset? PreviousGsiAt);
}
