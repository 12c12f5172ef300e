using System.Security.Cryptography;
using DORVIDEX.Contracts;
using DORVIDEX.Local;
using System.Text.Json;

namespace DORVIDEX.Maui;

/// <summary>Cross-surface close coordination for one popout editor.</summary>
public sealed class CastEditorSession
{
    private volatile bool closed;
    private volatile bool closeConfirmationPending;
    public required string Kind { get; init; }
    public string Id { get; init; }
    public string CompetitionId { get; init; }
    public string SeasonId { get; init; }
    public string ParentSectionId { get; init; }
    public string WorkspaceDirectory { get; init; }
    public long? WorkspaceRevision { get; init; }
    public string MatchId { get; init; }
    public string PlayercamAuthorizationScope { get; init; }
    public CameraSourceEditorRequest CameraSource { get; init; }
    /// <summary>Set while the editor holds unsaved changes.</summary>
    public bool Dirty { get; set; }
    public bool IsClosed => closed;

    /// <summary>True while a close confirmation for this editor is awaiting an answer.</summary>
    public bool CloseConfirmationPending
    {
        get => closeConfirmationPending;
        internal set => closeConfirmationPending = value;
    }
    public Action Close { get; set; } = () => { };

    /// <summary>Closes a clean editor, or asks once about discarding its current changes.</summary>
    internal async Task RequestCloseAsync(Func<Task<bool>> confirmDiscard, Action closeWindow)
    {
        if (IsClosed) return;
        if (Dirty)
        {
            // A second close request while the prompt is open is dropped, so the user sees only
            // one dialog.
            if (CloseConfirmationPending) return;
            CloseConfirmationPending = true;
            // The editor may have been closed by another path while the dialog was awaited; in
            // that case the window is not closed a second time.
            try { if (!await confirmDiscard() || IsClosed) return; }
            finally { CloseConfirmationPending = false; }
        }
        // Dirty is cleared before closing so the native Closing handler does not cancel the close
        // and prompt again.
        Dirty = false;
        MarkClosed();
        closeWindow();
    }

    internal void MarkClosed() => closed = true;

    /// <summary>The preview needs both the authenticated subject/API identity and the workspace,
    /// so local data never inherits another account or API endpoint.</summary>
    public static string CapturePlayercamAuthorizationScope(DORVIDEX.Maui.Cloud.CloudSession cloud, DORVIDEX.Maui.Cloud.WorkspaceSync sync)
    {
        // Only an admitted profile with a reader, editor or manager role on the current workspace
        // gets a scope; otherwise null.
        if (!cloud.Admitted || cloud.Profile is not { } profile || string.IsNullOrWhiteSpace(profile.Id) ||
            sync.Current is not { } workspace ||
            !cloud.Workspaces.Any(value => value.Id == workspace.Id &&
                value.Role is "Reader" or "Editor" or "Manager"))
            return null;
        // Serializing the parts as a JSON array keeps field boundaries distinct, so different
        // splits of the same characters hash differently.
        byte[] identity = JsonSerializer.SerializeToUtf8Bytes(new[]
        {
            cloud.Authority, cloud.ApiAddress, profile.Id, workspace.Id.ToString("N")
        });
        return Convert.ToHexString(SHA256.HashData(identity));
    }
}

/// <summary>Opens each Blazor editor in its own .NET MAUI window.</summary>
public sealed class CastEditorWindows(DORVIDEX.Maui.Cloud.CloudSession cloud, DORVIDEX.Maui.Cloud.WorkspaceSync sync, DORVIDEX.Local.CastLibraryStore store, LocalRuntime runtime)
{
    /// <summary>One open popout per editor key; reopening focuses it rather than stacking a second
    /// window over the same item.</summary>
    private readonly Dictionary<object, (Window Window, CastEditorSession Session)> windows = [];
    private bool closingAll;

    /// <summary>Opens a source editor for the active camera settings context.</summary>
    public void OpenCameraSource(CameraSettingsContext scope, string kind,
        LocalCameraSelection source = null, bool rename = false)
    {
        if (CameraSourceEditorRequest.TryCreate(scope, kind, source, rename) is not { } request ||
            !request.IsCurrent(runtime)) return;
        ShowEditor(request.WindowKey, new CastEditorSession { Kind = "camera-source", CameraSource = request },
            typeof(DORVIDEX.Maui.Components.CameraSourceEditor));
    }

    /// <summary>Opens an editor in its own OS window, parameterized by its kind and
    /// (for an existing item) the stored id.</summary>
    public void Open(string kind, string id = null, string competitionId = null, string seasonId = null, string parentSectionId = null, string workspaceDirectory = null, string matchId = null)
    {
        // Camera-source editors need a validated request, so this generic entry refuses them.
        if (kind == "camera-source") return; // Use OpenCameraSource with its validated Settings scope.
        if (kind == "playercam-preparation")
        {
            if (string.IsNullOrWhiteSpace(matchId) || string.IsNullOrWhiteSpace(workspaceDirectory)) return;
            // The Match window can lag the shared active workspace during an explicit workspace switch.
            var preparation = store.InCurrentWorkspace(() =>
                Path.GetFullPath(workspaceDirectory).Equals(Path.GetFullPath(store.DataDirectory), StringComparison.OrdinalIgnoreCase)
                    ? new CastEditorSession { Kind = kind, MatchId = matchId,
                        WorkspaceDirectory = store.DataDirectory, WorkspaceRevision = store.WorkspaceRevision } : null);
            // A null result means the requested directory is not the current workspace, and
            // nothing opens.
            if (preparation is not null)
            {
                // Keying by workspace revision lets a switched workspace open a fresh preparation
                // window for the same match.
                ShowEditor(("playercam-preparation", preparation.WorkspaceRevision, matchId), preparation,
                    typeof(DORVIDEX.Maui.Components.MatchPlayercamPreparation));
            }
            return;
        }
        string owningMatchId = null;
        if (kind == "playercam")
        {
            if (!Guid.TryParseExact(id, "N", out Guid playercamId) ||
                string.IsNullOrEmpty(matchId) || string.IsNullOrEmpty(workspaceDirectory)) return;
            workspaceDirectory = Path.GetFullPath(workspaceDirectory);
            // A preview only opens for the active match of the current workspace with a live viewer admission.
            if (!string.Equals(workspaceDirectory, Path.GetFullPath(store.DataDirectory), StringComparison.OrdinalIgnoreCase) ||
                store.Load().ActiveMatchId != matchId || runtime.Playercams is not { } playercams ||
                !playercams.HasViewerAccess(playercamId) ||
                playercams.ViewerAdmissionId(playercamId) is not { } admissionId) return;
            // The admission id is kept as the session's authorization scope, so a new admission
            // gives a new window key and session.
            owningMatchId = admissionId;
            id = playercamId.ToString("N");
        }
        // Playercam keys are JSON arrays so values that contain separators cannot collide; the
        // directory is upper-cased to match the case-insensitive comparison above.
        string key = kind == "playercam"
            ? JsonSerializer.Serialize(new[] { kind, id, matchId, workspaceDirectory.ToUpperInvariant(), owningMatchId })
            : kind + ":" + (kind == "recording" ? workspaceDirectory + ":" : "") + (id ?? $"new:{competitionId}:{seasonId}:{parentSectionId}");
        var session = new CastEditorSession { Kind = kind, Id = id, CompetitionId = competitionId,
            SeasonId = seasonId, ParentSectionId = parentSectionId, WorkspaceDirectory = workspaceDirectory,
            MatchId = matchId, PlayercamAuthorizationScope = owningMatchId };
        var editorType =
            kind == "playercam" ? typeof(DORVIDEX.Maui.Components.PlayercamPreview) :
            kind == "recording" ? typeof(DORVIDEX.Maui.Components.MatchRecordingViewer) :
            kind == "panel" ? typeof(DORVIDEX.Maui.Components.HudPanelEditor) :
            kind is "competition" or "season" or "competition-section" ? typeof(DORVIDEX.Maui.Components.CompetitionEditor) : typeof(DORVIDEX.Maui.Components.CastEditor);
        ShowEditor(key, session, editorType);
    }
    private void ShowEditor(object key, CastEditorSession session, Type editorType)
    {
        // No new editors open while a close-all is in progress, since they would escape its
        // snapshot.
        if (closingAll) return;
        // A closed session whose window is not yet destroyed does not block opening a replacement.
        if (windows.TryGetValue(key, out var open) && !open.Session.IsClosed)
        {
#if WINDOWS
            // A minimized editor is restored before it is activated.
            if (open.Window.Handler?.PlatformView is Microsoft.UI.Xaml.Window native &&
                native.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter &&
                presenter.State == Microsoft.UI.Windowing.OverlappedPresenterState.Minimized)
                presenter.Restore();
#endif
            Application.Current.ActivateWindow(open.Window);
            return;
        }
        string kind = session.Kind;
        var web = new Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView
        {
            HostPage = "wwwroot/index.html"
        };
        ManagerBrowser.Configure(web);
        web.RootComponents.Add(new Microsoft.AspNetCore.Components.WebView.Maui.RootComponent
        {
            Selector = "#app",
            ComponentType = typeof(DORVIDEX.Localization.LocalizedRoot),
            Parameters = new Dictionary<string, object>
            {
                ["ComponentType"] = editorType,
                ["Parameters"] = new Dictionary<string, object> { ["Session"] = session }
            }
        });
        var page = new ContentPage { Content = web };
        var window = new Window(page)
        {
            Title = EditorTitle(),
            Width = kind == "playercam" ? 960 : kind == "recording" ? 1100 :
                kind == "camera-source" ? 720 : 850,
            Height = kind switch
            {
                "playercam" => 680,
                "recording" => 850,
                "camera-source" when session.CameraSource?.Rename == true => 540,
                "camera-source" => 610,
                _ => 780
            },
            MinimumWidth = 420,
            MinimumHeight = 480
        };
        // Guards against double cleanup, because removal runs from Destroying and also from a
        // failed open.
        bool destroyed = false;
        // Close the native window only (not Application.Quit, which would exit the launcher).
        session.Close = () => MainThread.BeginInvokeOnMainThread(RequestClose);
        Localization.UiText.Changed += UpdateTitle;
        // Destroying is the single cleanup point for both programmatic and native closes.
        window.Destroying += (_, _) => RemoveWindow();
#if WINDOWS
        // The native close button asks before discarding unsaved changes.
        window.Created += (_, _) => ((Microsoft.UI.Xaml.Window)window.Handler.PlatformView).AppWindow.Closing += OnClosing;
#endif
        windows[key] = (window, session);
        try
        {
            Application.Current.OpenWindow(window);
        }
        catch { RemoveWindow(); throw; }

        // Window title by editor kind, re-localized when the UI language changes.
        string EditorTitle()
        {
            string title = session.CameraSource?.Title ?? kind switch
            {
                "playercam" => "Kameravorschau",
                "playercam-preparation" => "Playercams vorbereiten",
                "recording" => "Matchaufzeichnung",
                "panel" => "HUD-Panel",
                "team" => "Team bearbeiten",
                "pool" => "Mappool bearbeiten",
                "map" => "Map bearbeiten",
                "competition" => "Wettbewerb",
                "season" => "Season / Ausgabe",
                "competition-section" => "Wettbewerbsbereich",
                _ => "Match bearbeiten"
            };
            return "dorviDex · " + Localization.UiText.T(title);
        }

        void RemoveWindow()
        {
            if (destroyed) return;
            destroyed = true;
            session.MarkClosed();
            Localization.UiText.Changed -= UpdateTitle;
            // The key is only removed if it still maps to this window, so a newer editor under the
            // same key is not dropped.
            if (windows.TryGetValue(key, out var value) && ReferenceEquals(value.Window, window)) windows.Remove(key);
        }
        // Language change events may arrive off the UI thread; a destroyed window is no longer
        // retitled.
        void UpdateTitle() => MainThread.BeginInvokeOnMainThread(() => { if (!destroyed) window.Title = EditorTitle(); });

        async void RequestClose()
        {
            if (!destroyed)
                await session.RequestCloseAsync(
                    () => PageDisplayAlert(page, session, "Änderungen verwerfen?", "Die ungespeicherten Änderungen in diesem Fenster gehen verloren.",
                        "Verwerfen", "Weiter bearbeiten"), () => Application.Current.CloseWindow(window));
        }

        static async Task<bool> PageDisplayAlert(Page page, CastEditorSession session, string title, string message, string accept, string cancel)
        {
            try { return await page.DisplayAlertAsync(Localization.UiText.T(title), Localization.UiText.T(message), Localization.UiText.T(accept), Localization.UiText.T(cancel)); }
            catch (Exception error) when (DialogUnavailable(error, session)) { return false; }
        }

#if WINDOWS
        void OnClosing(Microsoft.UI.Windowing.AppWindow _, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
        {
            if (!session.Dirty)
            {
                // A clean window closes directly; it is marked closed only when no other handler
                // cancelled the close.
                if (!args.Cancel) session.MarkClosed();
                return;
            }
            // A dirty window cancels the native close and goes through the confirmation path,
            // which closes it programmatically after consent.
            args.Cancel = true;
            session.Close();
        }
#endif
    }

    public Func<Task<bool>> CloseLauncherAsync { get; set; }

    /// <summary>
    /// A closed editor may fail its dialog for any reason except memory exhaustion, and that is
    /// still treated as unavailable.
    /// </summary>
    private static bool DialogUnavailable(Exception error, CastEditorSession session) =>
        error is InvalidOperationException or OperationCanceledException or System.Runtime.InteropServices.COMException ||
        (session.IsClosed && error is not OutOfMemoryException);

    /// <summary>Closes the launcher and all editors, asking once before unsaved changes are discarded.</summary>
    public Task<bool> CloseAllAsync() => MainThread.InvokeOnMainThreadAsync(CloseAllOnMainThreadAsync);

    private async Task<bool> CloseAllOnMainThreadAsync()
    {
        // Refused while another close-all runs or any editor is already asking, so prompts never
        // overlap.
        if (closingAll || windows.Values.Any(w => w.Session.CloseConfirmationPending)) return false;
        closingAll = true;
        var open = windows.Values.ToArray();
        // Reserve one consistent close transaction for the whole graph before the first native
        // prompt. If an editor closes itself while this task is awaiting, the registry may
        // mutate — but the closed sessions keep their reservation.
        foreach (var (_, session) in open) session.CloseConfirmationPending = true;
        try
        {
            // The launcher is asked first; if it declines, no editor is touched.
            if (CloseLauncherAsync is not null && !await CloseLauncherAsync()) return false;
            // Only one dialog is shown for all dirty editors, on the first one still open.
            var confirm = open.FirstOrDefault(w => !w.Session.IsClosed && w.Session.Dirty);
            if (confirm.Window?.Page is { } page)
            {
                try { if (!await page.DisplayAlertAsync(Localization.UiText.T("Bearbeitungsfenster schließen?"),
                    Localization.UiText.T("Ungespeicherte Änderungen werden beim Beenden verworfen."), Localization.UiText.T("Verwerfen und beenden"), Localization.UiText.T("Zurück"))) return false; }
                catch (Exception error) when (DialogUnavailable(error, confirm.Session)) { return false; }
            }
            foreach (var (_, session) in open)
                if (!session.IsClosed)
                {
                    // Cleared so each editor's own close path skips its discard prompt.
                    session.Dirty = false;
                    session.Close();
                }
            return true;
        }
        finally
        {
            // Released even after a refusal so individual editors can prompt again.
            foreach (var (_, session) in open) session.CloseConfirmationPending = false;
            closingAll = false;
        }
    }

}
