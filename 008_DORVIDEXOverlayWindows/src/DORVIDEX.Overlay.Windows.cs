/*
 * Wraps a DirectCompositionOverlay, passing on its status, close and navigation events and its
 * running state, and starts it only for a locally installed HUD address.
 */
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace DORVIDEX.Overlay.Windows;

public sealed class DesktopOverlay
{
    private readonly DirectCompositionOverlay direct = new();

    public DesktopOverlay()
    {
        // These lambdas read the outer events when raised, so subscribers added after construction
        // still get notified.
        direct.StatusChanged += text => StatusChanged?.Invoke(text);
        direct.Closed += () => Closed?.Invoke();
        direct.NavigationCommitted += (address, id, version, route) => NavigationCommitted?.Invoke(address, id, version, route);
    }

    public event Action<string>? StatusChanged;
    public event Action? Closed;
    public event Action<Uri, string, string, string>? NavigationCommitted;
    public bool Running => direct.Running;

    public Task StartAsync(Uri address, string dataDirectory, Action? beforeCommit = null, CancellationToken cancellationToken = default)
    {
        if (address.Scheme != Uri.UriSchemeHttp || address.Host != "127.0.0.1" || address.UserInfo.Length != 0 || (!address.AbsolutePath.StartsWith("/hud-packages/", StringComparison.Ordinal) && !address.AbsolutePath.StartsWith("/huds/", StringComparison.Ordinal)))
            throw new ArgumentException("Für das Overlay ein installiertes lokales HUD wählen.");
        return direct.StartAsync(address, dataDirectory, beforeCommit, cancellationToken);
    }

    public void CancelOpening() => direct.CancelOpening();
    public Task StopAsync() => direct.StopAsync();
}
