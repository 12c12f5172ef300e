/*
 * A SignalR hub that streams live snapshots from the state store to clients. Connections on
 * /hud-live with no mobile observer scope are tracked in HudConnections. Scoped watchers are
 * authorized again before each snapshot and aborted when that fails.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

public sealed class LiveHub : Hub {
    private readonly LiveStateStore store;
    private readonly HudConnections connections;
    public LiveHub(LiveStateStore store, HudConnections connections) { this.store = store; this.connections = connections; }
    public override Task OnConnectedAsync() {
        var http = Context.GetHttpContext();
        // A connection is added only when there is an HTTP context, the path is under /hud-live
        // and there is no observer scope. Disconnect removes every connection regardless.
        if (http != null && http.Request.Path.StartsWithSegments("/hud-live") && MobileObserverMap.Scope(http) == null)
            connections.Add(Context.ConnectionId);
        return base.OnConnectedAsync();
    }
    public override Task OnDisconnectedAsync(Exception exception) { connections.Remove(Context.ConnectionId); return base.OnDisconnectedAsync(exception); }
    public async IAsyncEnumerable<LiveSnapshot> Watch([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token) {
        var http = Context.GetHttpContext();
        var scope = MobileObserverMap.Scope(http);
        await foreach (var snapshot in store.Watch(token)) {
            if (scope != null) {
                try {
                    // The check runs on every snapshot, so access that is withdrawn ends the
                    // stream at the next update.
                    http!.RequestServices.GetRequiredService<MobileObserverMap>().Authorize(scope.Target.Id, false);
                } catch (MobileObserverMapException) {
                    Context.Abort();
                    yield break;
                }
            }
            yield return snapshot;
        }
    }
}
