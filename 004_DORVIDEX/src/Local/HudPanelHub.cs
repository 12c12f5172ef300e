/*
 * A SignalR hub that streams live panel messages and view state for one HUD id and version to
 * browser clients. Both methods first check for a lease from MobileHudWeb.Scope on the HTTP
 * request. When that lease is present, any id or version other than its target is rejected with a
 * HubException. Cancellation flows through the token into the store streams.
 */
using Microsoft.AspNetCore.SignalR;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

public sealed class HudPanelHub : Hub
{
    private readonly HudPanelStore panels;
    private readonly HudViewStore views;
    private readonly HudPackageStore packages;
    public HudPanelHub(HudPanelStore panels, HudViewStore views, HudPackageStore packages)
    {
        this.panels = panels;
        this.views = views;
        this.packages = packages;
    }
    public IAsyncEnumerable<HudPanelMessage> Watch(
        string id,
        string version,
        CancellationToken token)
    {
        var lease = MobileHudWeb.Scope(Context.GetHttpContext());
        // A null lease means no binding applies, so any id/version passes this check.
        if (lease is not null && (lease.Target.HudId != id || lease.Target.Version != version))
        {
            throw new HubException("HUD-Webansicht ist an das ausgewählte HUD gebunden.");
        }
        return panels.Watch(id, version, token);
    }
    public IAsyncEnumerable<HudViewStateV3> WatchView(
        string id,
        string version,
        CancellationToken token)
    {
        var lease = MobileHudWeb.Scope(Context.GetHttpContext());
        if (lease is not null && (lease.Target.HudId != id || lease.Target.Version != version))
        {
            throw new HubException("HUD-Webansicht ist an das ausgewählte HUD gebunden.");
        }
        // The view stream also needs the exact version to be listed and allowed to start, while
        // Watch skips these checks.
        if (!packages.List().Any(p =>
                p.Manifest.Id == id && p.Manifest.Version == version) ||
            !packages.MayStart(id, version))
        {
            throw new HubException("HUD view is unavailable.");
        }
        return views.Watch(id, version, token);
    }
}
