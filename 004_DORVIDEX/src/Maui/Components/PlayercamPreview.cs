/*
 * Shows a live preview for one playercam editor session. Initialization captures the session's
 * workspace, match, camera id and authorization scope. The viewer URL and playback status are then
 * rebuilt whenever the store, sync, cloud metadata, runtime or camera service raise a change, and
 * once per second from a timer. Each rebuild first checks that the captured context still matches
 * the live state; once it does not, the session is closed and stays closed. Rebuilds run on the
 * renderer and are tracked, so DisposeAsync can unsubscribe, stop the timer and await outstanding
 * work.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;

namespace DORVIDEX.Maui.Components;

public partial class PlayercamPreview : IAsyncDisposable
{
    private CancellationTokenSource stop = new();
    private Task? monitor;
    private readonly object updateGate = new();
    private readonly List<Task> updates = [];
    private PlayercamLocalService? local;
    private PlayercamLocalCameraStatus? playback;
    private Guid camera;
    private string? workspace;
    private string? match;
    private string? authorizationScope;
    private string cameraName = "";
    private string matchName = "";
    private string? viewerUrl;
    private string? previewError;
    private int delaySeconds;
    private bool disposed, closed;

    [Parameter, EditorRequired] public CastEditorSession Session { get; set; } = null!;
    [Inject] private LocalRuntime Runtime { get; set; } = null!;
    [Inject] private CastLibraryStore Store { get; set; } = null!;
    [Inject] private WorkspaceSync Sync { get; set; } = null!;
    [Inject] private CloudSession Cloud { get; set; } = null!;


    protected override void OnInitialized()
    {
        workspace = Session.WorkspaceDirectory;
        match = Session.MatchId;
        authorizationScope = Session.PlayercamAuthorizationScope;
        // camera stays Guid.Empty unless Session.Id is 32 hex digits without dashes, so Current
        // fails and the first Refresh closes the session.
        _ = Guid.TryParseExact(Session.Id, "N", out camera);
        cameraName = UiText.T("Playercam");
        Store.Changed += ContextChanged;
        Sync.Changed += ContextChanged;
        Cloud.MetadataChanged += ContextChanged;
        Runtime.Changed += ContextChanged;
        Refresh();
        // Refresh can close the session right away, so the monitor starts only if the first check
        // passed.
        if (!closed) monitor = Monitor(stop.Token);
    }

    /// <summary>
    /// True only while the session is a playercam, every captured value is set, the service grants
    /// viewer access with an admission id equal to the captured scope, and the store's data
    /// directory (ignoring case) and active match still equal the captured ones; read errors count
    /// as not current.
    /// </summary>
    private bool Current()
    {
        if (disposed || closed || Session.Kind != "playercam" || camera == Guid.Empty
            || workspace is null || match is null || authorizationScope is null) return false;
        var service = Runtime.Playercams;
        if (service is null || !service.HasViewerAccess(camera)
            || authorizationScope != service.ViewerAdmissionId(camera)) return false;
        try
        {
            return Store.InCurrentWorkspace(() =>
                string.Equals(workspace, Store.DataDirectory, StringComparison.OrdinalIgnoreCase)
                && Store.Load().ActiveMatchId == match);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    private void CloseScope()
    {
        viewerUrl = null;
        playback = null;
        // The URL and playback are cleared on every call, but Session.Close runs at most once.
        if (closed || disposed) return;
        closed = true;
        Session.Close();
    }

    private void ContextChanged()
    {
        lock (updateGate)
        {
            if (disposed || closed) return;
            // Dropping finished tasks keeps the list short; unfinished or unsuccessful ones stay
            // for DisposeAsync to await.
            updates.RemoveAll(task => task.IsCompletedSuccessfully);
            // Adding under the lock means no task can slip in after DisposeAsync takes its
            // snapshot.
            updates.Add(RefreshOnDispatcher());
        }
    }

    /// <summary>Refreshes on the renderer; a failed pass shows the preview error instead of ending the window.</summary>
    private Task RefreshOnDispatcher() => InvokeAsync(() =>
    {
        if (disposed || closed) return;
        try { Refresh(); previewError = null; }
        catch (Exception) { FailPreview(); }
        StateHasChanged();
    });

    private void FailPreview()
    {
        viewerUrl = null;
        playback = null;
        previewError = UiText.T("Kameravorschau konnte nicht aktualisiert werden.");
    }

    private void Refresh()
    {
        if (!Current()) { CloseScope(); return; }
        var service = Runtime.Playercams;
        // When the runtime swaps its service instance, the Changed subscription moves to the new
        // one and the old URL is discarded.
        if (!ReferenceEquals(local, service))
        {
            if (local is not null) local.Changed -= ContextChanged;
            local = service;
            viewerUrl = null;
            if (local is not null) local.Changed += ContextChanged;
        }
        playback = null;
        if (service is null) { viewerUrl = null; return; }
        try
        {
            matchName = Store.Load().Matches.FirstOrDefault(value => value.Id == match)?.Name ?? "";
            var source = service.GetCameraSources().SingleOrDefault(value => value.Id == camera);
            var status = service.GetStatus();
            delaySeconds = status.DelaySeconds;
            // Checked again because the loads above may see a workspace or match that changed
            // meanwhile.
            if (!Current()) { CloseScope(); return; }
            if (source is null) { viewerUrl = null; return; }
            cameraName = source.Name;
            playback = status.Cameras.FirstOrDefault(value => value.Id == camera);
            var grant = service.CreateViewerGrant(camera);
            // The grant must be exactly /playercams/local/view/ followed by this camera's id, a
            // 32-hex token and a 64-hex token after the '#'; anything else shows no viewer.
            if (!Regex.IsMatch(grant.Url, @"\A/playercams/local/view/" + camera.ToString("N") + @"#[a-f0-9]{32}:[a-f0-9]{64}\z",
                    RegexOptions.IgnoreCase))
            {
                viewerUrl = null;
                return;
            }
            var baseUri = new Uri(Runtime.Settings.BaseUrl);
            if (baseUri.Scheme != "http" || baseUri.Host != "127.0.0.1" || baseUri.UserInfo.Length != 0
                || baseUri.AbsolutePath != "/" || baseUri.Query.Length != 0 || baseUri.Fragment.Length != 0)
            {
                viewerUrl = null;
                return;
            }
            if (!Current()) { CloseScope(); return; }
            // The runtime may have replaced the service during this pass; a grant from a stale
            // service is not shown.
            viewerUrl = ReferenceEquals(service, Runtime.Playercams)
                ? new Uri(baseUri, grant.Url).AbsoluteUri
                : null;
        }
        catch (Exception exception) when (exception is InvalidOperationException or UriFormatException)
        {
            // Grant or URI failures hide the preview but keep the window; storage errors below
            // close it.
            viewerUrl = null;
            playback = null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            CloseScope();
        }
    }

    private string PlaybackStatus()
    {
        // local is null only when the runtime has no camera service.
        if (local is null) return UiText.T("Lokalen Dienst starten, um Kameras zu empfangen und die Verzögerung einzustellen.");
        if (playback is null) return UiText.T("Kamera nicht verfügbar.");
        return PlayercamRosterSession.FormatPlayback(Runtime.CameraInputs, playback, delaySeconds);
    }

    private async Task Monitor(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // Cancelling stop ends the wait; the catch swallows only that cancellation.
            while (await timer.WaitForNextTickAsync(token))
            {
                if (disposed || closed) break;
                // Awaiting each pass keeps timer refreshes from overlapping one another.
                await RefreshOnDispatcher();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    public async ValueTask DisposeAsync()
    {
        Task[] pending;
        lock (updateGate)
        {
            // Setting the flag under the lock makes disposal run once and blocks new updates
            // before the snapshot.
            if (disposed) return;
            disposed = true;
            viewerUrl = null;
            stop.Cancel();
            pending = [.. updates];
        }
        Store.Changed -= ContextChanged;
        Sync.Changed -= ContextChanged;
        Cloud.MetadataChanged -= ContextChanged;
        Runtime.Changed -= ContextChanged;
        if (local is not null) local.Changed -= ContextChanged;
        local = null;
        try
        {
            // stop is disposed only after the monitor and every pending refresh have finished.
            if (monitor is not null) await monitor;
            await Task.WhenAll(pending);
        }
        finally { stop.Dispose(); }
    }
}
