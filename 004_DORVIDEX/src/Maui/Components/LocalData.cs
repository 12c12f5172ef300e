/*
 * Renders the connections page, showing the local service status, the freshness of game-state
 * data, radar positions, a Discord presence toggle, current match facts and the raw game JSON.
 * When the runtime's service is Running, one live feed is attached, either at initialization or
 * after a Runtime.Changed event. The feed callback runs on the renderer through InvokeAsync and
 * updates snapshot and connection, and the render reads that shared state to build the page. Start
 * runs the service start on a background thread and then attaches the feed, and each save, start
 * or open attempt reports through message, failed and messageRevision. DisposeAsync sets disposed
 * first so late callbacks stop, then cancels the feed and waits for it before disposing the token
 * source.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;
using DORVIDEX.Live.Client;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Localization;
using static DORVIDEX.Localization.UiText;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Implements IAsyncDisposable so that teardown can await the feed task before the cancellation
/// source is released.
/// </summary>
public class LocalData : LocalizedComponent, IAsyncDisposable
{
    /// <summary>
    /// A single cancellation source that the feed observes. It is cancelled and disposed only in
    /// DisposeAsync.
    /// </summary>
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The running feed task. It is assigned through ??= in AttachFeed, so later Running
    /// notifications never start a second feed.
    /// </summary>
    Task? feed;
    /// <summary>
    /// Holds the last non-null snapshot from the feed. A null value from the feed leaves it
    /// unchanged, so the page keeps showing the last data received.
    /// </summary>
    LiveSnapshot? snapshot;
    FeedConnectionStatus connection = FeedConnectionStatus.Disconnected;
    string message = "";
    /// <summary>
    /// Incremented on every save, every start attempt and every failed open, even when the message
    /// text is the same as before. It is passed to the toast as Revision.
    /// </summary>
    long messageRevision;
    /// <summary>
    /// busy covers a Start call in progress, started turns true once the service has been seen
    /// Running, failed picks the toast kind, and disposed makes callbacks return once teardown has
    /// begun.
    /// </summary>
    bool busy, started, failed, disposed;

    [Inject] LocalRuntime Runtime { get; set; } = default!;

    /// <summary>
    /// Every state not listed, including a disconnected service, falls through to the generic
    /// "Getrennt" label.
    /// </summary>
    string ServiceLabel => Runtime.ServiceStatus.State switch
    {
        LocalServiceState.Running => T("Bereit"),
        LocalServiceState.Starting => T("Wird gestartet …"),
        LocalServiceState.Stopping => T("Wird beendet …"),
        LocalServiceState.Failed => T("Start prüfen"),
        _ => T("Getrennt")
    };

    /// <summary>
    /// Both the service and the feed must report healthy. A Running service whose feed is not
    /// Connected counts as not ready.
    /// </summary>
    bool FeedReady => Runtime.ServiceStatus.State == LocalServiceState.Running &&
                      connection == FeedConnectionStatus.Connected;

    /// <summary>
    /// When the feed is not ready but data was ever received, the label reads interrupted whatever
    /// the snapshot's own freshness is. Live counts only while ready. For example, a snapshot that
    /// reports Live with a null ReceivedAt while the feed is not ready falls to "Noch keine Daten".
    /// </summary>
    string FreshnessLabel => !FeedReady && snapshot?.ReceivedAt is not null
        ? T("Empfang unterbrochen")
        : snapshot?.Freshness switch
        {
            DataFreshness.Live when FeedReady => T("Aktuell"),
            DataFreshness.Stale => T("Veraltet"),
            DataFreshness.Disconnected => T("Empfang unterbrochen"),
            _ => T("Noch keine Daten")
        };

    /// <summary>
    /// Invoked by OpenLauncher before it tries to start the service.
    /// </summary>
    [Parameter] public EventCallback OpenGameLauncher { get; set; }

    /// <summary>
    /// Render tree built by hand. The sequence numbers are fixed per call site so that the renderer
    /// can diff one render against the next, so keep them constant and unique when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var serviceState = Runtime.ServiceStatus.State;
        // Mirrors the early-return guard in Start, so the button is disabled exactly when a click
        // would do nothing.
        var startBlocked = busy || serviceState is LocalServiceState.Starting or LocalServiceState.Running or LocalServiceState.Stopping;
        var game = snapshot?.Game;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "connections-page");

        // This fragment gets its own builder when PageHeader renders it, and it uses sequence
        // numbers 6 to 12 inside that builder.
        RenderFragment headerActions = actions =>
        {
            actions.OpenElement(6, "button");
            actions.AddAttribute(7, "class", "primary");
            actions.AddAttribute(8, "disabled", startBlocked);
            actions.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Start));
            actions.OpenComponent<DorvidexIcon>(10);
            actions.AddComponentParameter(11, "Name", "plug-connected");
            actions.CloseComponent();
            actions.AddContent(12, serviceState == LocalServiceState.Failed ? T("Erneut starten") : T("Dienst starten"));
            actions.CloseElement();
        };

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", T("Verbindungen"));
        builder.AddComponentParameter(4, "Description", T("Empfang von CS2 und HLAE sowie die lokale HUD-Verbindung prüfen."));
        builder.AddAttribute(5, "ChildContent", headerActions);
        builder.CloseComponent();

        if (busy)
        {
            builder.OpenComponent<OperationProgress>(13);
            builder.AddComponentParameter(14, "Label", T("Lokaler Dienst wird gestartet …"));
            builder.AddComponentParameter(15, "Detail", T("Empfang und HUD-Verbindung werden vorbereitet."));
            builder.CloseComponent();
        }

        builder.OpenComponent<ToastMessage>(16);
        // The text is null while a start is in progress, so no toast shows during that time. The
        // progress panel above carries the status instead.
        builder.AddComponentParameter(17, "Text", busy ? null : message);
        builder.AddComponentParameter(18, "Kind", failed ? "error" : "success");
        builder.AddComponentParameter(19, "Title", T("Verbindungen"));
        builder.AddComponentParameter(20, "Revision", messageRevision);
        builder.CloseComponent();
        builder.AddMarkupContent(21, "\r\n");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "connections-workspace");

        builder.OpenElement(24, "section");
        builder.AddAttribute(25, "class", "work-panel connections-status");
        builder.AddAttribute(26, "aria-label", T("Lokale Verbindungen"));

        // Local service
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "connection-row");
        builder.OpenElement(29, "div");
        builder.OpenElement(30, "h2");
        builder.AddContent(31, T("Lokaler Dienst"));
        builder.CloseElement();
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "support");
        builder.AddContent(34, T("Empfang und HUD-Verbindung"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(35, "span");
        // Any state other than Running, including Starting, gets the warning style.
        builder.AddAttribute(36, "class", "status-label " + (serviceState == LocalServiceState.Running ? "status-success" : "status-warning"));
        builder.AddAttribute(37, "role", "status");
        // The service's detail text appears as a tooltip on the status label.
        builder.AddAttribute(38, "title", Runtime.ServiceStatus.Detail);
        builder.AddContent(39, ServiceLabel);
        builder.CloseElement();
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "row-actions");
        builder.OpenElement(42, "button");
        // Diagnostics can be opened only while the service runs. Open("") opens BaseUrl itself.
        builder.AddAttribute(43, "disabled", serviceState != LocalServiceState.Running);
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("")));
        builder.OpenComponent<DorvidexIcon>(45);
        builder.AddComponentParameter(46, "Name", "external-link");
        builder.CloseComponent();
        builder.AddContent(47, T("Diagnose öffnen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n    ");

        // Game state integration
        var gsiLive = FeedReady && snapshot?.Freshness == DataFreshness.Live;
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "connection-row");
        builder.OpenElement(51, "div");
        builder.AddMarkupContent(52, "<h2>CS2 · GSI</h2>");
        builder.OpenElement(53, "span");
        builder.AddAttribute(54, "class", "support");
        builder.AddContent(55, T("Match, Spieler und Ausrüstung"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(56, "span");
        builder.AddAttribute(57, "class", "status-label " + (gsiLive ? "status-success" : "status-warning"));
        builder.AddAttribute(58, "role", "status");
        builder.AddContent(59, FreshnessLabel);
        builder.CloseElement();
        builder.OpenElement(60, "span");
        builder.AddAttribute(61, "class", "support");
        builder.AddContent(62, T("Empfang"));
        builder.AddContent(63, " ");
        // The receive time is converted to local time and shown to the second. A dash appears when
        // there is no snapshot or no receive time.
        builder.AddContent(64, snapshot?.ReceivedAt?.ToLocalTime().ToString("HH:mm:ss") ?? "—");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n    ");

        // Radar positions
        var hasRadar = FeedReady && snapshot?.Game?.Radar is not null;
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "connection-row");
        builder.OpenElement(68, "div");
        builder.AddMarkupContent(69, "<h2>HLAE</h2>");
        builder.OpenElement(70, "span");
        builder.AddAttribute(71, "class", "support");
        builder.AddContent(72, T("Radarpositionen und Killfeed"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(73, "span");
        builder.AddAttribute(74, "class", "status-label " + (hasRadar ? "status-success" : "status-neutral"));
        builder.AddAttribute(75, "role", "status");
        builder.AddContent(76, hasRadar ? T("Positionsdaten empfangen") : T("Keine Positionsdaten"));
        builder.CloseElement();
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "row-actions");
        builder.OpenElement(79, "button");
        // Disabled only while busy, not while the service runs. OpenLauncher still invokes the
        // parent's callback, and Start then returns early when the service is already up.
        builder.AddAttribute(80, "disabled", busy);
        builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLauncher));
        builder.OpenComponent<DorvidexIcon>(82);
        builder.AddComponentParameter(83, "Name", "device-gamepad");
        builder.CloseComponent();
        builder.AddContent(84, T("CS2 starten"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(85, "\r\n    ");

        // Discord presence
        var discordEnabled = Runtime.DiscordPresence.Settings.Enabled;
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "connection-row");
        builder.OpenElement(88, "div");
        builder.AddMarkupContent(89, "<h2>Discord</h2>");
        builder.OpenElement(90, "span");
        builder.AddAttribute(91, "class", "support");
        builder.AddAttribute(92, "role", "status");
        // The runtime's status string is passed through T, so it is shown translated when a
        // translation exists.
        builder.AddContent(93, discordEnabled ? T(Runtime.DiscordPresence.Status) : T("Discord-Anzeige ausgeschaltet."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\r\n        ");
        builder.OpenElement(95, "label");
        builder.AddAttribute(96, "class", "check-row");
        builder.OpenElement(97, "input");
        builder.AddAttribute(98, "id", "connections-discord");
        builder.AddAttribute(99, "type", "checkbox");
        builder.AddAttribute(100, "checked", discordEnabled);
        // The checked attribute is bound one way only. The new value reaches the runtime only
        // through SaveDiscordPresence.
        builder.AddAttribute(101, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SaveDiscordPresence));
        builder.CloseElement();
        builder.AddContent(102, T("Casting-Aktivität auf Discord anzeigen"));
        builder.CloseElement();
        builder.AddMarkupContent(103, "\r\n        ");
        builder.OpenElement(104, "p");
        builder.AddAttribute(105, "class", "support");
        builder.AddContent(106, T("Zeigt dorviDex mit Casting Counter-Strike 2, Match und aktueller Map, sobald eine CS2-Verbindung besteht oder CS2 über dorviDex gestartet wurde. Funktioniert auch nach einem dorviDex-Neustart bei weiterlaufendem CS2. Match und Map werden über Discord für andere sichtbar. Nur auf diesem PC gespeichert."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(107, "\r\n");

        builder.OpenElement(108, "p");
        builder.AddAttribute(109, "class", "support");
        builder.AddContent(110, T("Der Dienst startet nach der Anmeldung und Workspace-Auswahl automatisch. Falls der Start fehlschlägt, kannst du ihn hier erneut versuchen. Die Spielübertragung bleibt auf diesem Rechner."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(111, "\r\n\r\n");

        // Game data
        builder.OpenElement(112, "section");
        builder.AddAttribute(113, "class", "work-panel connections-game");
        builder.AddAttribute(114, "aria-labelledby", "game-heading");
        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "panel-heading");
        builder.OpenElement(117, "h2");
        builder.AddAttribute(118, "id", "game-heading");
        builder.AddContent(119, T("Spieldaten"));
        builder.CloseElement();
        builder.OpenElement(120, "span");
        builder.AddAttribute(121, "class", "support");
        builder.AddContent(122, FreshnessLabel);
        builder.CloseElement();
        builder.CloseElement();

        // The match facts need a game object from the snapshot. Otherwise the empty state appears,
        // and its hint depends on whether the service has been seen Running.
        if (game is not null)
        {
            builder.OpenElement(123, "dl");
            builder.AddAttribute(124, "class", "match-facts");
            builder.OpenElement(125, "div");
            builder.AddMarkupContent(126, "<dt>Map</dt>");
            builder.OpenElement(127, "dd");
            builder.AddContent(128, game.Map ?? "—");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(129, "\r\n        ");
            builder.OpenElement(130, "div");
            builder.OpenElement(131, "dt");
            builder.AddContent(132, T("Spielstand CT : T"));
            builder.CloseElement();
            builder.OpenElement(133, "dd");
            // Each team's score falls back to a dash on its own, so one missing team still shows
            // the other's score.
            builder.AddContent(134, game.Ct?.Score.ToString() ?? "—");
            builder.AddContent(135, " : ");
            builder.AddContent(136, game.T?.Score.ToString() ?? "—");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(137, "\r\n        ");
            builder.OpenElement(138, "div");
            builder.OpenElement(139, "dt");
            builder.AddContent(140, T("Beobachtet"));
            builder.CloseElement();
            builder.OpenElement(141, "dd");
            builder.AddContent(142, game.ObservedPlayer?.Name ?? "—");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(143, "\r\n        ");
            builder.OpenElement(144, "div");
            builder.AddMarkupContent(145, "<dt>HP</dt>");
            builder.OpenElement(146, "dd");
            builder.AddContent(147, game.ObservedPlayer?.Health.ToString() ?? "—");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "empty-state");
            builder.OpenComponent<DorvidexIcon>(150);
            builder.AddComponentParameter(151, "Name", "device-gamepad");
            builder.CloseComponent();
            builder.OpenElement(152, "h3");
            builder.AddContent(153, T("Noch keine Spieldaten"));
            builder.CloseElement();
            builder.OpenElement(154, "p");
            // started stays true once the feed was attached, so the hint never switches back to
            // the "start the service first" text.
            builder.AddContent(155, started
                ? T("Öffne in CS2 eine Demo oder eine Observer-Sitzung. Sobald Daten eintreffen, erscheinen sie hier.")
                : T("Starte zuerst den lokalen Dienst. Öffne anschließend in CS2 eine Demo oder eine Observer-Sitzung."));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(156, "\r\n\r\n");

        builder.OpenComponent<MobileRemotePairing>(157);
        builder.CloseComponent();

        // The technical details section appears only when there is game data to show.
        if (game is not null)
        {
            builder.OpenElement(158, "details");
            builder.AddAttribute(159, "class", "work-panel setup");
            builder.OpenElement(160, "summary");
            builder.AddContent(161, T("Technische Spieldaten"));
            builder.CloseElement();
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "setup-content");
            builder.OpenElement(164, "p");
            // The API version is the literal "v2". The source is the provider name, or a dash when
            // the provider is missing.
            builder.AddContent(165, F("HUD-API {0} · Quelle {1}", "v2", game.Provider?.Name ?? "—"));
            builder.CloseElement();
            builder.AddMarkupContent(166, "\r\n        ");
            builder.OpenElement(167, "p");
            builder.AddContent(168, T("GSI-Bereiche:"));
            builder.AddContent(169, " ");
            builder.AddContent(170, string.Join(", ", game.AvailableSections));
            builder.CloseElement();
            builder.AddMarkupContent(171, "\r\n        ");
            builder.OpenElement(172, "pre");
            // The whole game object is serialized, indented, on every render while game data
            // exists.
            builder.AddContent(173, JsonSerializer.Serialize(game, new JsonSerializerOptions { WriteIndented = true }));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Loads the Discord settings before the first render so the checkbox starts correct. It
    /// subscribes to runtime changes and attaches at once in case the service is already running.
    /// </summary>
    protected override void OnInitialized()
    {
        Runtime.LoadDiscordPresenceSettings();
        Runtime.Changed += RuntimeUpdated;
        AttachFeed();
    }
    /// <summary>
    /// Increments the revision before trying, so a success and a failure both produce a new toast.
    /// Any value other than boolean true is saved as disabled.
    /// </summary>
    void SaveDiscordPresence(ChangeEventArgs args)
    {
        messageRevision++;
        try
        {
            Runtime.SaveDiscordPresenceSettings(args.Value is true);
            failed = false;
            message = T("Discord-Einstellungen gespeichert.");
        }
        catch (Exception)
        {
            failed = true;
            message = T("Discord-Einstellungen konnten nicht gespeichert werden.");
        }
    }
    /// <summary>
    /// Runtime.Changed may fire off the renderer's context, so the work is marshalled through
    /// InvokeAsync. disposed is checked again inside because teardown can happen between scheduling
    /// and running. The returned task is discarded.
    /// </summary>
    void RuntimeUpdated()
    {
        if (disposed) return;
        _ = InvokeAsync(() =>
        {
            if (disposed) return;
            AttachFeed();
            StateHasChanged();
        });
    }
    /// <summary>
    /// Does nothing until the service is Running, and it is safe to call repeatedly because the
    /// feed is created at most once.
    /// </summary>
    void AttachFeed()
    {
        if (disposed || Runtime.ServiceStatus.State != LocalServiceState.Running) return;
        started = true;
        // The feed's callback is marshalled to the renderer. A null value updates only the
        // connection status and keeps the previous snapshot.
        feed ??= new LiveFeed(Runtime.Settings).RunAsync((value, state) => InvokeAsync(() =>
        {
            if (disposed) return;
            if (value is not null) snapshot = value;
            connection = state;
            StateHasChanged();
        }), stop.Token);
    }
    /// <summary>
    /// Starts the service after the parent's launcher callback completes.
    /// </summary>
    async Task OpenLauncher()
    {
        await OpenGameLauncher.InvokeAsync();
        await Start();
    }

    /// <summary>
    /// Returns early under the same conditions that disable the start button. Otherwise it clears
    /// the old message and bumps the revision before starting.
    /// </summary>
    async Task Start()
    {
        if (busy || Runtime.ServiceStatus.State is LocalServiceState.Starting or LocalServiceState.Running or LocalServiceState.Stopping) return;
        busy = true;
        failed = false;
        message = "";
        messageRevision++;
        try
        {
            // Task.Run keeps the start off the UI context. The feed is attached only after
            // StartAsync completes without throwing.
            await Task.Run(Runtime.StartAsync);
            AttachFeed();
            message = T("Lokaler Dienst bereit. Diagnose und HUD können geöffnet werden.");
        }
        catch (Exception ex)
        {
            failed = true;
            // The exception's message is appended to the localized prefix so the cause is visible
            // in the toast.
            message = T("Der lokale Dienst konnte nicht gestartet werden. ") + ex.Message;
        }
        finally
        {
            // busy is cleared on every path. The page redraws because the handler was invoked as
            // an EventCallback, which re-renders the component once the handler completes.
            busy = false;
        }
    }

    /// <summary>
    /// path is appended to BaseUrl with plain string concatenation. Any failure to launch the
    /// browser becomes an error toast.
    /// </summary>
    async Task Open(string path)
    {
        try { await Launcher.Default.OpenAsync(Runtime.Settings.BaseUrl + path); }
        catch
        {
            failed = true;
            message = T("Die Diagnose konnte nicht im Browser geöffnet werden. Bitte den Standardbrowser prüfen.");
            messageRevision++;
        }
    }
    /// <summary>
    /// disposed is set first so pending feed or runtime callbacks return without touching state.
    /// The feed is awaited after cancellation so that it has stopped using stop.Token before the
    /// source is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        disposed = true;
        Runtime.Changed -= RuntimeUpdated;
        stop.Cancel();
        if (feed is not null) await feed;
        stop.Dispose();
    }
}
