/*
 * Hands out at most four short-lived observer-map leases, each keyed by a random id, and expires
 * them once they go 30 seconds without a heartbeat or once the control context no longer matches.
 * Open creates a lease. Heartbeat and Authorize check it, and Close and Stop drop it. Expiry runs
 * in three places: a one-second timer, each library change, and each Open, all through
 * SweepExpired, which reuses Authorize without renewing. Every change to the lease table happens
 * under one lock. Cancelling a lease's token always happens after that lock is released.
 */
using Microsoft.AspNetCore.Http;

namespace DORVIDEX.Local;

public sealed record MobileObserverMapCapability(bool Available = true, int Version = 1);

public sealed class MobileObserverMapException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

/// <summary>
/// The Stop token is cancelled when the lease is removed, so work tied to the view can end with it.
/// </summary>
internal sealed class MobileObserverMapLease(MobileObserverMapTarget target, DateTimeOffset now)
{
    public MobileObserverMapTarget Target { get; } = target;
    /// <summary>
    /// A plain field, written only under the map's lock in Authorize.
    /// </summary>
    public DateTimeOffset LastHeartbeat = now;
    public CancellationTokenSource Stop { get; } = new();
}

public sealed class MobileObserverMap : IAsyncDisposable
{
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);
    public const int MaximumLeases = 4;
    /// <summary>
    /// Used only as an identity key for HttpContext.Items, so reference equality is all that
    /// matters.
    /// </summary>
    internal static readonly object ScopeKey = new();

    private readonly CastLibraryStore library;
    private readonly StreamDeckControl control;
    private readonly object gate = new();
    private readonly Dictionary<string, MobileObserverMapLease> leases = new(StringComparer.Ordinal);
    private readonly TimeProvider clock;
    private readonly CancellationTokenSource lifetime = new();
    private readonly CancellationTokenRegistration stopping;
    private readonly Task expiry;
    private bool disposed;

    public MobileObserverMap(CastLibraryStore library, StreamDeckControl control,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime? hostLifetime = null, TimeProvider? clock = null)
    {
        this.library = library;
        this.control = control;
        this.clock = clock ?? TimeProvider.System;
        // The lambda reads disposed at call time, so the capability reports unavailable once
        // disposal begins.
        control.ObserverMapCapability = () => new MobileObserverMapCapability(!disposed);
        library.Changed += SweepExpired;
        // Without a host lifetime this stays default, and disposing a default registration does
        // nothing.
        stopping = hostLifetime?.ApplicationStopping.Register(Stop)
            ?? default;
        // A lease may never renew again, so expiry cannot wait for the next request. Sweeping on a
        // timer closes an idle token after 30 seconds instead of at the next unrelated poll.
        expiry = ExpireLoop();
    }
    private static MobileObserverMapException Changed()
        => new(409, "Observer-Map nicht mehr gültig. Erneut öffnen.");

    public MobileObserverMapTarget Open(MobileObserverMapOpen selection)
    {
        return library.InCurrentWorkspace(() =>
        {
            // Sweeping first keeps expired leases from counting toward the cap of four.
            SweepExpired();
            lock (gate)
            {
                if (disposed || selection is null
                    || !control.MatchesContext(selection.InstanceId, selection.WorkspaceId))
                { throw Changed(); }
                if (leases.Count >= MaximumLeases)
                { throw new MobileObserverMapException(429, "Zu viele Observer-Ansichten geöffnet."); }
                var target = new MobileObserverMapTarget(
                    Guid.NewGuid().ToString("N"),
                    selection.InstanceId, selection.WorkspaceId,
                    "/observer-map/");
                leases.Add(target.Id, new(target, clock.GetUtcNow()));
                return target;
            }
        });
    }

    internal MobileObserverMapLease Authorize(string id, bool renew = false) => library.InCurrentWorkspace(() =>
    {
        MobileObserverMapLease? lease;
        lock (gate)
        {
            if (disposed || !leases.TryGetValue(id, out lease) || lease.Stop.IsCancellationRequested)
            { throw Changed(); }
            // A negative idle time means the clock moved backwards, and it is treated as expired.
            // With a heartbeat at 0 s, a check at 29 s passes, while a check at exactly 30 s fails
            // and the lease is removed.
            var idle = clock.GetUtcNow() - lease.LastHeartbeat;
            if (idle >= TimeSpan.Zero && idle < IdleTimeout && control.MatchesContext(lease.Target.InstanceId, lease.Target.WorkspaceId))
            {
                if (renew) { lease.LastHeartbeat = clock.GetUtcNow(); }
                return lease;
            }
            // The lease is removed under the lock, but its token is cancelled afterwards so that
            // cancellation callbacks never run while the lock is held.
            leases.Remove(id);
        }
        lease.Stop.Cancel();
        throw Changed();
    });

    public void Heartbeat(string id) => Authorize(id, renew: true);

    public void Close(string id)
    {
        MobileObserverMapLease? lease;
        lock (gate) { leases.Remove(id, out lease); }
        lease?.Stop.Cancel();
    }

    public void Stop()
    {
        MobileObserverMapLease[] leases;
        // The table is copied and cleared under the lock, and the tokens are cancelled outside it.
        lock (gate) { leases = [.. this.leases.Values]; this.leases.Clear(); }
        foreach (var lease in leases) { lease.Stop.Cancel(); }
    }

    /// <summary>Authorising every lease evaluates expiry without any HTTP client.</summary>
    internal void SweepExpired()
    {
        string[] ids;
        lock (gate) { ids = [.. leases.Keys]; }
        // Expiry shows up as an exception, so it is swallowed here, and renew stays false so a
        // sweep never extends a lease.
        foreach (var id in ids) { try { Authorize(id); } catch (MobileObserverMapException) { } }
    }

    private async Task ExpireLoop()
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(1));
        try
        {
            // Cancelling lifetime makes the wait throw OperationCanceledException, which ends the
            // loop.
            while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
            { SweepExpired(); }
        }
        catch (OperationCanceledException) { }
    }

    internal static MobileObserverMapLease? Scope(HttpContext? context)
        => context is not null && context.Items.TryGetValue(ScopeKey, out var value)
            && value is MobileObserverMapLease lease ? lease : null;

    public async ValueTask DisposeAsync()
    {
        // Setting disposed first makes later calls to Open and Authorize throw 409, and it makes a
        // second dispose return at once.
        lock (gate) { if (disposed) { return; } disposed = true; }
        library.Changed -= SweepExpired;
        stopping.Dispose();
        // The loop must be cancelled before it is awaited, or the await would never complete. The
        // token source is disposed only after the loop has stopped using it.
        lifetime.Cancel();
        Stop();
        await expiry.ConfigureAwait(false);
        lifetime.Dispose();
    }
}
