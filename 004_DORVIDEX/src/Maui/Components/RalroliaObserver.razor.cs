/*
 * Code-behind for a Blazor component that displays and drives a camera-observer controller taken
 * from an injected local runtime. Initialize starts the runtime, takes its controller, subscribes
 * Refresh to controller and response-log change events, loads saved settings, starts a one-second
 * polling loop and restores the account. Refresh marshals onto the renderer and copies controller
 * flags into local fields, which the label properties read to pick their text. DisposeAsync
 * unsubscribes, cancels the shared token source and awaits the polling loop before disposing that
 * source.
 */
using System.Threading;
using Microsoft.Maui.ApplicationModel;
using Ralrolia.Hud;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using DORVIDEX.Localization;
using DORVIDEX.Local;
namespace DORVIDEX.Maui.Components;
public partial class RalroliaObserver:IAsyncDisposable
{
    [Inject] private LocalRuntime? Runtime { get; set; }
    private RalroliaController? controller;
    private RalroliaSettings saved = new();
    private RalroliaResponse[] responses = [];

    private enum TraceFilter { All, Player, Camera }
    /// <summary>
    /// Filters the latest snapshot by responseFilter; All, the enum's default value, keeps every
    /// entry.
    /// </summary>
    private RalroliaResponse[] VisibleResponses => responses.Where(r => responseFilter switch {
        TraceFilter.Player => r.Kind == RalroliaResponseKind.Player,
        TraceFilter.Camera => r.Kind == RalroliaResponseKind.Camera,
        _ => true
    }).ToArray();
    /// <summary>
    /// Inactive takes precedence over paused, so a paused flag left set while inactive still shows
    /// the switched-off label.
    /// </summary>
    private string StateLabel => !controlsActive ? UiText.T("Observer ausgeschaltet")
        : !controlsPaused ? UiText.T("Observer eingeschaltet") : UiText.T("Manuelle Steuerung");
    /// <summary>
    /// Active, paused and linked come from the cached fields, while connection, game data and
    /// status are read live from the controller. For example, active, not paused, connected, with
    /// data and reason "stale_data" yields the waiting-for-data heading.
    /// </summary>
    private string Heading => controlsActive && !controlsPaused && controller.Status?.State
        is "cinematic"
        ? UiText.T("Kamerafahrt läuft")
        : !controlsActive
            ? controlsLinked
                ? controller.CameraConnected
                    ? controller.HasGameData ? UiText.T("Bereit für den Cast") : UiText.T("Demo oder Observer-Sitzung öffnen")
                    : UiText.T("CS2 verbinden")
                : UiText.T("Bei ralrolia anmelden")
            : !controlsPaused
                ? controller.Status?.Reason == "entitlement_expired"
                    ? UiText.T("Ralrolia-Berechtigung abgelaufen")
                    : controller.CameraConnected
                        ? controller.HasGameData
                            ? controller.Status?.Reason == "stale_data"
                                ? UiText.T("Warten auf aktuelle Spieldaten")
                                : string.IsNullOrEmpty(controller.ObservedName)
                                    ? UiText.T("Automatische Kamerasteuerung")
                                    : UiText.F("Im Bild: {0}", controller.ObservedName)
                            : UiText.T("Warten auf aktuelle Spieldaten")
                        : UiText.T("Verbindung zu CS2 unterbrochen")
                : UiText.T("Du steuerst die Kamera");
    /// <summary>
    /// Follows the same branch order as Heading, so each heading has a matching hint.
    /// </summary>
    private string Hint => !controlsActive
        ? controlsLinked
            ? controller.CameraConnected
                ? controller.HasGameData ? UiText.T("Die Cloud-Regie wählt die Spieler aus.") : UiText.T("Der Spielzustand erscheint hier automatisch.")
                : UiText.T("Öffne „CS2 starten“ und starte das Spiel mit HLAE. Diese Seite wartet auf die Verbindung.")
            : UiText.T("Einmal im Browser bestätigen. Deine Anmeldung wird gespeichert.")
        : !controlsPaused ? controller.Status?.Reason == "entitlement_expired"
            ? UiText.T("Internetverbindung und Konto prüfen, dann den Observer erneut starten.")
            : UiText.T("Mit Manuell übernehmen pausierst du Observer und Kamerafahrten.")
            : UiText.T("Mit Fortsetzen übernimmt ralrolia wieder.");

    /// <summary>
    /// Same precedence as Next: not linked leads to login, and linked but not connected or without
    /// data shows a waiting label.
    /// </summary>
    private string NextLabel => controlsLinked
        ? controller.CameraConnected ? controller.HasGameData ? UiText.T("Observer starten") : UiText.T("Warten auf Spieldaten") : UiText.T("Warten auf CS2 / HLAE")
        : UiText.T("Bei ralrolia anmelden");
    /// <summary>
    /// Any message kind not listed falls back to "info".
    /// </summary>
    private string FeedbackKind => controller.MessageKind switch {
        RalroliaMessageKind.Error => "error",
        RalroliaMessageKind.Warning => "warning",
        RalroliaMessageKind.Success => "success",
        _ => "info"
    };
    /// <summary>
    /// Keys must match those accepted by CameraEnabled and ToggleCamera.
    /// </summary>
    private static readonly (string Key, string Title, string Hint)[] CameraChoices =
    [
        ("warmup", "Warmup und Pausen", "Fahrten im Warmup und in Match-Pausen"),
        ("freeze", "Freeze-Time", "Fahrten zwischen den Runden"),
        ("live", "Live-Kamerafahrten", "Von ralrolia während der Runde gewählte Fahrten")
    ];

    /// <summary>
    /// When linked but not yet ready this does nothing. It reads controller.Linked directly rather
    /// than the cached controlsLinked.
    /// </summary>
    private async Task Next() => await (controller.Linked
        ? controller.CameraConnected && controller.HasGameData ? controller.StartAsync() : Task.CompletedTask
        : Login());
    protected override Task OnInitializedAsync() => Initialize();

    private bool initializing;
    private async Task Initialize()
    {
        // Blocks overlapping runs; the flag is cleared in finally so a failed attempt can be
        // retried.
        if (initializing) return;
        initializing = true;
        try
        {
            await Runtime.StartAsync();
            controller = Runtime.Ralrolia;
            // Fills the cached fields before the handlers are attached.
            UpdateControls();
            controller.Changed += Refresh;
            controller.Responses.Changed += Refresh;
            // A settings load failure is reported but does not abort startup; saved keeps its
            // defaults.
            try { saved = controller.LoadSettings(); }
            catch { controller.Report(UiText.T("Einstellungen konnten nicht geladen werden. Bitte Einrichtung prüfen.")); }
            // Started before the account restore is awaited, so polling runs while the restore is
            // pending; kept so DisposeAsync can await it.
            monitor = Monitor();
            await controller.RestoreAccountAsync();
        }
        catch { initialMessage = UiText.T("Lokaler Dienst nicht verfügbar. Verbindung unter „Verbindungen“ prüfen und erneut versuchen."); }
        finally { initializing = false; }
    }

    private bool controlsActive;
    private bool controlsPaused;
    private bool controlsLinked;
    private string? initialMessage;

    /// <summary>
    /// Responses are refreshed on every call, but the flags stay frozen while Busy, so the labels
    /// keep the last settled state during an operation.
    /// </summary>
    private void UpdateControls()
    {
        if (controller is null) return;
        responses = controller.Responses.Snapshot();
        if (controller.Busy)
        {
            return;
        }
        controlsActive = controller.Active;
        controlsPaused = controller.Paused;
        controlsLinked = controller.Linked;
    }
    private void Refresh()
    {
        // Once disposal has cancelled the source, events and ticks are ignored so no render is
        // queued.
        if (stop.IsCancellationRequested)
        {
            return;
        }
        // Events can arrive off the renderer's context, hence InvokeAsync; the returned task is
        // discarded.
        _ = InvokeAsync(() =>
        {
            UpdateControls();
            StateHasChanged();
        });
    }

    private Task monitor = Task.CompletedTask;
    private readonly CancellationTokenSource stop = new();
    private async Task Monitor()
    {
        try
        {
            // Cancelling the token makes WaitForNextTickAsync throw OperationCanceledException,
            // which the catch swallows to end the loop.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(stop.Token))
            {
                Refresh();
            }
        }
        catch (OperationCanceledException) { }
    }
    private TraceFilter responseFilter;
    private void ChangeResponseFilter(ChangeEventArgs e)
    {
        // TryParse also accepts numeric text such as "7", so IsDefined rejects undefined values;
        // invalid input keeps the current filter.
        if (Enum.TryParse(e.Value?.ToString(), out TraceFilter filter)
            && Enum.IsDefined(filter))
        {
            responseFilter = filter;
        }
    }
    private bool CameraEnabled(string key)
        => key switch { "warmup" => saved.Warmup, "freeze" => saved.Freezetime, "live" => saved.LiveCinematics, _ => false };
    private async Task ToggleCamera(string key, bool value)
    {
        if (key is not "warmup" and not "freeze" and not "live")
        {
            return;
        }
        // The UI key "freeze" is sent as "freezetime". Settings are reloaded only on success, so
        // saved reflects the stored state.
        if (await controller.SetCinematicAsync(key == "freeze" ? "freezetime" : key, value))
        {
            saved = controller.LoadSettings();
        }
    }
    /// <summary>
    /// Hands the controller a callback that opens the login address in the system browser.
    /// </summary>
    private Task Login() => controller.LoginAsync(url => Launcher.Default.OpenAsync(url));
    private async Task OpenLogin()
    {
        // Does nothing when there is no pending link or no verification URL.
        if (controller?.Link?.VerificationUrl is { } url)
        {
            try { await Launcher.Default.OpenAsync(url); }
            catch { controller.Report(UiText.T("Browser nicht verfügbar. Die Adresse unter ‚Browser öffnet sich nicht?‘ verwenden.")); }
        }
    }
    private async Task CopyCode()
    {
        // Without a code, an empty string is copied.
        try { await Clipboard.Default.SetTextAsync(controller?.Link?.UserCode ?? ""); }
        catch { controller?.Report(UiText.T("Code konnte nicht kopiert werden. Bitte den angezeigten Code verwenden.")); }
    }

    public async ValueTask DisposeAsync()
    {
        // Controller is still null if Initialize failed before assigning it.
        if (controller is not null)
        {
            controller.Changed -= Refresh;
            controller.Responses.Changed -= Refresh;
        }
        // Cancel first so the loop can finish, and dispose only after awaiting it so the token is
        // never used after disposal.
        await stop.CancelAsync();
        if (monitor is not null) await monitor;
        stop.Dispose();
    }
}
