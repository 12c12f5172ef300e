/*
 * A SignalR hub that streams live HUD data to clients. On connect, it registers connections on the
 * /hud-live path that carry no observer-map scope in the shared connection set; on disconnect, it
 * removes every connection from that set. Watch turns the store's v3 snapshots into encoded
 * messages. WatchHud hands per-HUD session streams to the session service after checking the
 * caller's scope.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

public sealed class LiveV3Hub(LiveStateStore store, HudConnections connections, HudSessionStreamV3 sessions) : Hub
{
    public override Task OnConnectedAsync()
    {
        var http = Context.GetHttpContext();
        // Observer-map connections and connections on other paths are left out of the tracked set.
        if (http is not null && http.Request.Path.StartsWithSegments("/hud-live") && MobileObserverMap.Scope(http) is null)
            connections.Add(Context.ConnectionId);

        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        connections.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    public async IAsyncEnumerable<HudMessageV3> Watch([EnumeratorCancellation] CancellationToken token)
    {
        var http = Context.GetHttpContext()!;
        var lease = MobileObserverMap.Scope(http);
        var encoder = new HudV3Encoder();
        await foreach (var snapshot in store.WatchV3Snapshots(token))
        {
            if (lease is not null)
            {
                try
                {
                    // Authorization is checked again before each snapshot, so a lease that stops
                    // authorizing aborts the connection and ends the stream at the next snapshot.
                    http.RequestServices.GetRequiredService<MobileObserverMap>().Authorize(lease.Target.Id);
                }
                catch (MobileObserverMapException)
                {
                    Context.Abort();
                    break;
                }
            }

            yield return encoder.Encode(snapshot);
        }
    }

    public IAsyncEnumerable<HudSessionMessageV3> WatchHud(
        string id,
        string version,
        CancellationToken token)
    {
        var http = Context.GetHttpContext();
        if (MobileObserverMap.Scope(http) is not null)
            throw new HubException("Observer map connections use their existing v2 contract.");
        // A web-view lease is bound to one HUD, so a mismatch in either the id or the version is
        // rejected.
        if (MobileHudWeb.Scope(http) is { } lease
            && (lease.Target.HudId != id || lease.Target.Version != version))
            throw new HubException("HUD-Webansicht ist an das ausgewählte HUD gebunden.");

        return sessions.Watch(id, version, token);
    }
}
