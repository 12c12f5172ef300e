/*
 * Builds the active-match screen with a hand-written Blazor render tree: a header, a toast, and
 * either an empty state or a workspace with five tab panels for overview, maps, teams, settings
 * and recordings. State comes from the store's active match, which Reload copies into an editable
 * draft. Every edit goes through Save, which writes the draft back and then reloads, so the shown
 * state always comes from the store and not from local edits. A one-second Monitor loop refreshes
 * the live game snapshot and team recognition, and Store and Sync change events trigger a full
 * reload. Pending confirmations and a cancellable import share the component's lifetime token,
 * which DisposeAsync cancels before it waits for the loop to end.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;
using DORVIDEX.Local;
using DORVIDEX.Live.Contracts;
using System.Globalization;
using System.Text.Json;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Implements IAsyncDisposable so disposal can await the Monitor loop before the lifetime token
/// source is disposed.
/// </summary>
public class ActiveMatch : LocalizedComponent, IAsyncDisposable
{
    [Parameter] public bool Visible { get; set; } = true;
    /// <summary>
    /// Holds the selected tab key. SelectTab only ever sets it to one of the five panel keys, and
    /// each panel compares against it to set its hidden attribute.
    /// </summary>
    private string tab = "overview";
    private ElementReference overviewTab;
    private ElementReference mapsTab;
    private ElementReference teamsTab;
    private ElementReference settingsTab;
    private ElementReference recordingsTab;
    /// <summary>
    /// Set by SelectTab and consumed once by OnAfterRenderAsync, so focus moves to the newly
    /// selected tab button only after the render that marks it active.
    /// </summary>
    private bool tabFocusPending;
    /// <summary>
    /// Stays true once the teams tab has been opened. From then on the Playercams component stays
    /// mounted even while its panel is hidden.
    /// </summary>
    private bool teamsOpened;
    private readonly CastImagePreview images = new();
    private CastLibrary library = new();
    /// <summary>
    /// The active match as held inside the loaded library. It is only compared against and passed
    /// to the store; edits go to draft instead.
    /// </summary>
    private CastMatch? original;
    /// <summary>
    /// A JSON deep copy of original that form bindings and result edits change in place. Save
    /// persists it, and the reload that follows replaces it with a fresh copy.
    /// </summary>
    private CastMatch? draft;
    /// <summary>
    /// Team recognition result for the current snapshot and library. It feeds side labels, live map
    /// matching, round score ordering and whether manual side assignment is allowed.
    /// </summary>
    private ManagedMatch? resolved;
    /// <summary>
    /// Raised on every assignment to message. ToastMessage therefore gets a new Revision value even
    /// when the same text is set twice in a row.
    /// </summary>
    private long messageRevision;
    private string? messageValue;
    private string messageKind = "success";
    /// <summary>
    /// A pending reset confirmation. It holds a JSON copy of the map result as it was when the
    /// reset was requested, so ConfirmReset can detect a change made in between.
    /// </summary>
    private (string MatchId, string MapId, CastMapResult Result)? resetRequest;
    /// <summary>
    /// A pending switch from a stored series score to per-map results, keeping the wins seen at
    /// request time. For example, a request at 2 : 1 is rejected if the stored score is no longer 2
    /// : 1.
    /// </summary>
    private (string MatchId, int WinsA, int WinsB)? resultConversion;
    /// <summary>
    /// busy blocks a second import while one runs. disposed stops event handlers and focus work
    /// after teardown. hasError forces the toast kind to "error" until an action clears it.
    /// </summary>
    private bool busy, disposed, hasError;
    /// <summary>
    /// Cancelled in DisposeAsync. It ends the Monitor loop, and the linked token in Refresh is
    /// derived from it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Token source of the running import, if any. It lets the progress Cancel button and
    /// DisposeAsync abort that import.
    /// </summary>
    private CancellationTokenSource? pending;
    private Task? monitor;
    /// <summary>
    /// False only until the first Reload. It prevents that first load from counting as a match
    /// change.
    /// </summary>
    private bool loadedMatch;
    /// <summary>
    /// Session and frame sequence of the runtime snapshot seen when the active match changed.
    /// MatchGame ignores that exact frame, so live data received for the previous match is not
    /// shown against the new one until a newer frame arrives.
    /// </summary>
    private (Guid SessionId, long Sequence)? frameBeforeMatchChange;
    [Inject] private WorkspaceSync Sync { get; set; } = null!;
    [Inject] private CloudMatchImportService Imports { get; set; } = null!;
    [Inject] private CastEditorWindows Editors { get; set; } = null!;
    [Inject] private LocalRuntime Runtime { get; set; } = null!;
    /// <summary>
    /// Latest runtime snapshot, refreshed by Resolve on each Monitor tick, on each reload and
    /// before manual side changes.
    /// </summary>
    private LiveSnapshot? snapshot;
    [Inject] private DORVIDEX.Local.CastLibraryStore Store { get; set; } = null!;
    [Parameter] public EventCallback OpenMatches { get; set; }
    [Parameter] public EventCallback OpenCameraSettings { get; set; }
    [Parameter] public EventCallback OpenHuds { get; set; }
    [Parameter] public EventCallback OpenConnections { get; set; }
    [Parameter] public EventCallback OpenLauncher { get; set; }

    /// <summary>
    /// Sequence numbers are literal and unique within this method and the helpers it calls. Gaps
    /// such as 7 then 9 leave room for the two numbers AddIcon uses.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cast-management active-match regie-cast");
        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", UiText.T("Aktives Match"));
        // The switch-match button appears only once a match is loaded; in the empty state the body
        // offers its own select button.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(header =>
        {
            if (draft is not null && OpenMatches.HasDelegate)
            {
                header.OpenElement(5, "button");
                header.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMatches));
                AddIcon(header, 7, "trophy");
                header.AddContent(9, UiText.T("Match wechseln"));
                header.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.OpenComponent<ToastMessage>(11);
        builder.AddComponentParameter(12, "Text", message);
        builder.AddComponentParameter(13, "Revision", messageRevision);
        builder.AddComponentParameter(14, "Kind", hasError ? "error" : messageKind);
        builder.CloseComponent();
        // The draft-less branch shows guidance plus the recordings list, so recordings stay
        // reachable without an active match.
        if (draft is null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "empty-state");
            AddIcon(builder, 17, "trophy");
            builder.OpenElement(19, "h2");
            builder.AddContent(20, UiText.T("Wähle ein Match für deinen Cast"));
            builder.CloseElement();
            builder.OpenElement(21, "p");
            builder.AddContent(22, UiText.T("Unter Matches ein Match mit „Im Cast öffnen“ aktivieren. Hier erscheinen anschließend Teams, Pick/Ban und Ergebnisse."));
            builder.CloseElement();
            if (OpenMatches.HasDelegate)
            {
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "class", "primary");
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMatches));
                AddIcon(builder, 26, "trophy");
                builder.AddContent(28, UiText.T("Match auswählen"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenComponent<MatchRecordings>(30);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "regie-cast-workspace");
            builder.OpenComponent<CastOutput>(33);
            builder.AddComponentParameter(34, "OpenHuds", EventCallback.Factory.Create(this, OpenHuds));
            builder.AddComponentParameter(35, "OpenConnections", EventCallback.Factory.Create(this, OpenConnections));
            builder.AddComponentParameter(36, "OpenLauncher", EventCallback.Factory.Create(this, OpenLauncher));
            // CastOutput supplies an OutputSummary to its child content, and BuildWorkspace uses
            // it for the HUD and overlay readiness rows.
            builder.AddAttribute(37, "ChildContent", (RenderFragment<CastOutput.OutputSummary>)(hud => body => BuildWorkspace(body, hud)));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Uses two sequence numbers, sequence and sequence + 1, so callers step their next number by
    /// two.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenComponent<DorvidexIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.CloseComponent();
    }

    /// <summary>
    /// Guards against a null draft because CastOutput may render this child content at a point
    /// where the active match has already been cleared.
    /// </summary>
    private void BuildWorkspace(RenderTreeBuilder builder, CastOutput.OutputSummary hud)
    {
        if (draft is null) return;
        var liveGame = MatchGame;
        var live = liveGame?.Phase == MatchPhase.Live;
        // A live map is only looked up while the filtered game is in the live phase with a
        // non-blank map name. It is matched case-insensitively against the GameName of the
        // resolved maps, and otherwise it is null.
        var liveMap = live && !string.IsNullOrWhiteSpace(liveGame!.Map)
            ? resolved?.Maps.FirstOrDefault(map => string.Equals(map.GameName, liveGame.Map, StringComparison.OrdinalIgnoreCase))
            : null;
        // Null unless a live round score can be ordered to the match's teams. The score block then
        // falls back to map wins only.
        var score = RoundScore(draft);

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "regie-cast-main");
        // In read-only mode the notice says match data and results stay unchanged, while manual
        // team sides still apply to this cast.
        if (Store.WorkspaceReadOnly)
        {
            builder.OpenElement(40, "p");
            builder.AddAttribute(41, "class", "support");
            builder.AddContent(42, UiText.T("Du hast Leserechte. Matchdaten und Ergebnisse bleiben unverändert; manuelle Teamseiten gelten weiterhin nur für deinen Cast."));
            builder.CloseElement();
        }

        builder.OpenElement(43, "header");
        builder.AddAttribute(44, "class", "regie-cast-match");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "regie-cast-context");
        builder.OpenElement(47, "span");
        builder.AddContent(48, draft.Name);
        builder.CloseElement();
        builder.OpenElement(49, "span");
        builder.AddContent(50, "Best of ");
        builder.AddContent(51, draft.BestOf);
        builder.CloseElement();
        if (CompetitionName is { } competition)
        {
            builder.OpenElement(52, "span");
            builder.AddContent(53, competition);
            builder.CloseElement();
        }
        builder.OpenElement(54, "span");
        builder.AddAttribute(55, "class", "regie-cast-state");
        // Priority of the state text: a completed map shown by the game comes first, then the live
        // phase, then the series status derived from stored results.
        builder.AddContent(56, liveMap?.Status == MapResultStatus.Completed ? UiText.T("CS2 zeigt eine abgeschlossene Map")
            : live ? UiText.T("Match live")
            : SeriesStatus);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "regie-cast-opponents");
        // BuildTeamHeader consumes sequences 60 to 74 and 100 to 114. The score block between them
        // uses 76 to 99, so the ranges must not overlap.
        BuildTeamHeader(builder, 60, draft.TeamA);
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "regie-cast-score");
        // During a live round the large numbers are that round's score in team A : team B order
        // from RoundScore, and map wins move to a secondary line. Otherwise map wins are the
        // headline.
        if (score is { } rounds)
        {
            builder.OpenElement(78, "strong");
            builder.AddContent(79, rounds.Ct);
            builder.AddContent(80, " ");
            builder.AddMarkupContent(81, "<span>:</span> ");
            builder.AddContent(82, rounds.T);
            builder.CloseElement();
            builder.OpenElement(83, "span");
            builder.AddContent(84, UiText.T("Rundenstand"));
            builder.CloseElement();
            builder.OpenElement(86, "span");
            builder.AddContent(87, UiText.T("Mapgewinne"));
            builder.AddContent(88, " ");
            builder.AddContent(89, MatchResults.WinsA(draft));
            builder.AddContent(90, " : ");
            builder.AddContent(91, MatchResults.WinsB(draft));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(92, "strong");
            builder.AddContent(93, MatchResults.WinsA(draft));
            builder.AddContent(94, " ");
            builder.AddMarkupContent(95, "<span>:</span> ");
            builder.AddContent(96, MatchResults.WinsB(draft));
            builder.CloseElement();
            builder.OpenElement(97, "span");
            builder.AddContent(98, UiText.T("Mapgewinne"));
            builder.CloseElement();
        }
        builder.CloseElement();
        BuildTeamHeader(builder, 100, draft.TeamB);
        builder.CloseElement();

        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "cast-readiness");
        builder.OpenElement(118, "dl");
        builder.OpenElement(119, "div");
        builder.OpenElement(120, "dt");
        builder.AddContent(121, UiText.T("CS2-Empfang"));
        builder.CloseElement();
        builder.OpenElement(122, "dd");
        builder.AddContent(123, FeedLabel);
        builder.CloseElement();
        builder.CloseElement();
        // MatchGame is null whenever the snapshot cannot safely be tied to this match, and in that
        // case the map, round and focus rows are left out entirely.
        if (liveGame is { } game)
        {
            // The map and round row appears when any of live phase, a map name or a round number
            // is present. The text prefers the library map name over the raw game map name.
            if (game.Phase == MatchPhase.Live || !string.IsNullOrWhiteSpace(game.Map) || game.RoundNumber.HasValue)
            {
                builder.OpenElement(124, "div");
                builder.OpenElement(125, "dt");
                builder.AddContent(126, UiText.T("Map und Runde"));
                builder.CloseElement();
                builder.OpenElement(127, "dd");
                builder.AddContent(128, liveMap?.Name ?? (string.IsNullOrWhiteSpace(game.Map) ? UiText.T("Map unbekannt") : game.Map));
                builder.OpenElement(130, "span");
                builder.AddAttribute(131, "class", "cast-map-round");
                if (game.RoundNumber is { } round) builder.AddContent(132, UiText.F("Runde {0}", round));
                // The countdown only shows in its live phase and for 0 to 86400 seconds. That
                // bounds the value before the double is cast to int.
                if (game.Countdown is { Phase: CountdownPhase.Live, SecondsRemaining: { } remaining } && remaining >= 0 && remaining <= 86400)
                {
                    // Rounds up and formats as m:ss. For example, 75.2 seconds becomes 76, which
                    // shows as 1:16, and 3600 shows as 60:00 because minutes are not wrapped into
                    // hours.
                    var seconds = (int)Math.Ceiling(remaining);
                    builder.AddContent(133, $"{(game.RoundNumber is null ? "" : " · ")}{seconds / 60}:{seconds % 60:00}");
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            // Slot and health are appended only when present, each with a middle-dot separator.
            if (game.ObservedPlayer is { } observed && !string.IsNullOrEmpty(observed.Name))
            {
                builder.OpenElement(134, "div");
                builder.OpenElement(135, "dt");
                builder.AddContent(136, UiText.T("Im Fokus"));
                builder.CloseElement();
                builder.OpenElement(137, "dd");
                builder.AddContent(138, observed.Name);
                if (observed.ObserverSlot is { } slot)
                {
                    builder.OpenElement(139, "span");
                    builder.AddMarkupContent(140, "· ");
                    builder.AddContent(141, UiText.F("Slot {0}", slot));
                    builder.CloseElement();
                }
                if (observed.Health is { } health)
                {
                    builder.OpenElement(142, "span");
                    builder.AddMarkupContent(143, "· ");
                    builder.AddContent(144, health);
                    builder.AddContent(145, " HP");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.OpenElement(146, "div");
        builder.AddMarkupContent(147, "<dt>HUD</dt>");
        builder.OpenElement(148, "dd");
        // Without a HUD name, a null snapshot is reported as a disconnected service; otherwise no
        // HUD is installed yet.
        builder.AddContent(149, hud.Hud ?? (snapshot is null ? UiText.T("Dienst getrennt") : UiText.T("Noch kein HUD installiert")));
        if (hud.View is not null)
        {
            builder.OpenElement(150, "span");
            builder.AddMarkupContent(151, "· ");
            builder.AddContent(152, hud.View);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(154, "div");
        builder.OpenElement(155, "dt");
        builder.AddContent(156, UiText.T("Desktop-Overlay"));
        builder.CloseElement();
        builder.OpenElement(157, "dd");
        builder.AddContent(158, hud.OverlayOpen ? UiText.T("Geöffnet") : UiText.T("Geschlossen"));
        if (hud.OverlayHud is not null)
        {
            builder.OpenElement(159, "span");
            builder.AddContent(160, hud.OverlayHud);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Only one follow-up action is shown, checked in order: connections when data is not live,
        // HUD choice when none is set, the teams tab when live data has no accepted match game,
        // and otherwise a link to the HUD output.
        if (snapshot?.Freshness != DataFreshness.Live && OpenConnections.HasDelegate)
        {
            builder.OpenElement(161, "button");
            builder.AddAttribute(162, "class", "button-subtle");
            builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenConnections));
            AddIcon(builder, 164, "plug-connected");
            builder.AddContent(166, UiText.T("Verbindungen prüfen"));
            builder.CloseElement();
        }
        else if (hud.Hud is null && OpenHuds.HasDelegate)
        {
            builder.OpenElement(167, "button");
            builder.AddAttribute(168, "class", "button-subtle");
            builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenHuds));
            AddIcon(builder, 170, "stack");
            builder.AddContent(172, UiText.T("HUD auswählen"));
            builder.CloseElement();
        }
        else if (snapshot?.Freshness == DataFreshness.Live && MatchGame is null)
        {
            builder.OpenElement(173, "button");
            builder.AddAttribute(174, "class", "button-subtle");
            builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab("teams")));
            AddIcon(builder, 176, "users");
            builder.AddContent(178, UiText.T("Seitenerkennung"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(179, "a");
            builder.AddAttribute(180, "href", "#cast-output");
            builder.AddContent(181, UiText.T("Zur HUD-Ausgabe"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(183, "div");
        builder.AddAttribute(184, "class", "regie-cast-meta");
        builder.OpenElement(185, "div");
        builder.AddAttribute(186, "class", "regie-cast-times");
        builder.OpenElement(187, "span");
        builder.AddContent(188, draft.StartsAt?.ToLocalTime().ToString(UiText.T("dd.MM.yyyy · HH:mm 'Uhr'")) ?? UiText.T("Startzeit noch offen"));
        builder.CloseElement();
        if (draft.DelayedStartsAt is { } delayed)
        {
            builder.OpenElement(189, "span");
            builder.AddContent(190, UiText.T("Verzögerter Start"));
            builder.AddContent(191, ": ");
            builder.AddContent(192, delayed.ToLocalTime().ToString(UiText.T("dd.MM.yyyy · HH:mm 'Uhr'")));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(193, "button");
        builder.AddAttribute(194, "class", "button-subtle");
        // Opens the match editor window for the draft's id. The label changes to "view" in
        // read-only mode, and the button is shown either way.
        builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editors.Open("match", draft!.Id, null, null, null, null, null)));
        AddIcon(builder, 196, "pencil");
        builder.AddContent(198, Store.WorkspaceReadOnly ? UiText.T("Match ansehen") : UiText.T("Match bearbeiten"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "regie-cast-source");
        builder.OpenElement(202, "p");
        builder.AddAttribute(203, "class", "support");
        builder.AddAttribute(204, "role", "status");
        // Sync reports which machine supplies results for this match. The claim button is offered
        // only when writable, when a sync session exists and when this machine is not already the
        // source.
        builder.AddContent(205, Sync.ResultSourceStatus(draft.Id));
        builder.CloseElement();
        if (!Store.WorkspaceReadOnly && Sync.Current is not null && !Sync.IsResultSource(draft.Id))
        {
            builder.OpenElement(206, "button");
            builder.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TakeResultSource));
            builder.AddContent(208, UiText.T("Diesen Rechner als Ergebnisquelle verwenden"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(210, "nav");
        builder.AddAttribute(211, "class", "view-tabs regie-cast-tabs");
        builder.AddAttribute(212, "aria-label", UiText.T("Matchbereiche"));
        builder.OpenElement(213, "div");
        builder.AddAttribute(214, "class", "regie-cast-tab-list");
        builder.AddAttribute(215, "role", "tablist");
        builder.AddAttribute(216, "aria-label", UiText.T("Matchbereiche"));
        // Each BuildTab call uses ten sequence numbers, so the bases step by eleven. The captured
        // element references are what OnAfterRenderAsync focuses.
        BuildTab(builder, 217, "overview", UiText.T("Übersicht"), value => overviewTab = value);
        BuildTab(builder, 228, "maps", UiText.T("Maps & Veto"), value => mapsTab = value);
        BuildTab(builder, 239, "teams", "Teams", value => teamsTab = value);
        BuildTab(builder, 250, "settings", UiText.T("Matchangaben"), value => settingsTab = value);
        BuildTab(builder, 261, "recordings", UiText.T("Aufzeichnungen"), value => recordingsTab = value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(272, "section");
        builder.AddAttribute(273, "id", "cast-panel-overview");
        builder.AddAttribute(274, "role", "tabpanel");
        builder.AddAttribute(275, "tabindex", "0");
        builder.AddAttribute(276, "aria-labelledby", "cast-tab-overview");
        // All panels are always rendered and only toggled with hidden, so form state in hidden
        // panels survives tab switches. Playercams in the teams panel is the exception.
        builder.AddAttribute(277, "hidden", tab != "overview");
        builder.AddAttribute(278, "aria-label", UiText.T("Matchübersicht"));
        builder.OpenElement(279, "div");
        builder.AddAttribute(280, "class", "regie-cast-overview-grid");
        builder.OpenElement(281, "div");
        builder.AddAttribute(282, "class", "regie-cast-map-overview editor-group");
        builder.OpenElement(283, "div");
        builder.AddAttribute(284, "class", "regie-cast-section-heading");
        builder.OpenElement(285, "h2");
        builder.AddContent(286, UiText.T("Mapserie"));
        builder.CloseElement();
        builder.OpenElement(287, "button");
        builder.AddAttribute(288, "class", "button-subtle");
        builder.AddAttribute(289, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab("maps")));
        AddIcon(builder, 290, "pencil");
        builder.AddContent(292, UiText.T("Maps & Veto"));
        builder.CloseElement();
        builder.CloseElement();
        if (draft.MapIds.Count == 0)
        {
            builder.OpenElement(293, "div");
            builder.AddAttribute(294, "class", "empty-state");
            builder.OpenElement(295, "h3");
            builder.AddContent(296, UiText.T("Noch keine Maps festgelegt"));
            builder.CloseElement();
            builder.OpenElement(297, "p");
            builder.AddContent(298, UiText.T("Stelle die Spielreihenfolge unter „Maps & Veto“ zusammen oder übernimm sie aus dem verknüpften FACEIT-Match."));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Warns when the game is live but its map could not be matched to any map of the
            // resolved series.
            if (live && liveMap is null)
            {
                builder.OpenElement(299, "p");
                builder.AddAttribute(300, "class", "support");
                builder.AddContent(301, UiText.T("Die laufende Runde ist noch keiner Map der Serie zugeordnet."));
                builder.CloseElement();
            }
            builder.OpenElement(302, "ol");
            builder.AddAttribute(303, "class", "regie-cast-map-series");
            foreach (var id in draft.MapIds)
            {
                // A row is current only when it is the matched live map and its stored result is
                // not yet completed. Completed maps keep their stored score even while the game
                // still reports them.
                var result = draft.MapResults?.Find(r => r.MapId == id);
                var current = id == liveMap?.Id && result?.Status != MapResultStatus.Completed;
                var rowScore = current ? score : null;
                builder.OpenElement(304, "li");
                builder.AddAttribute(305, "aria-current", current ? "step" : null);
                builder.SetKey(id);
                builder.OpenElement(306, "span");
                builder.AddAttribute(307, "class", "regie-cast-map-number");
                // The number is the one-based position in MapIds padded to two digits, so the
                // third map shows 03.
                builder.AddContent(308, (draft.MapIds.IndexOf(id) + 1).ToString("00"));
                builder.CloseElement();
                builder.OpenElement(310, "div");
                builder.OpenElement(311, "strong");
                builder.AddContent(312, library.Maps.Find(m => m.Id == id)?.Name);
                builder.CloseElement();
                builder.OpenElement(313, "span");
                builder.AddAttribute(314, "class", "support");
                builder.AddContent(315, MapDecision(id));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(317, "div");
                builder.AddAttribute(318, "class", "regie-cast-map-score");
                builder.OpenElement(319, "strong");
                // The live round score replaces the stored score only on the current row. A
                // missing score on either side shows a dash.
                builder.AddContent(320, (rowScore is { } liveA ? liveA.Ct : result?.ScoreA)?.ToString() ?? "—");
                builder.AddContent(321, " : ");
                builder.AddContent(322, (rowScore is { } liveB ? liveB.T : result?.ScoreB)?.ToString() ?? "—");
                builder.CloseElement();
                builder.OpenElement(324, "span");
                builder.AddAttribute(325, "class", "support");
                builder.AddContent(326, current ? UiText.T("Live aus CS2") : ResultLabel(result));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(327, "p");
        builder.AddAttribute(328, "class", "support regie-cast-caption");
        AddIcon(builder, 329, "info-circle");
        // A null MapResults means the series was recorded as a bare win count. An empty list means
        // per-map results are in use but nothing is entered yet.
        builder.AddContent(331, draft.MapResults is null
            ? UiText.T("Der Serienstand wurde ohne einzelne Mapergebnisse erfasst.")
            : UiText.T("CS2 aktualisiert erkannte Maps automatisch. Ergebnisse kannst du unter Maps & Veto prüfen und korrigieren."));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(333, "section");
        builder.AddAttribute(334, "class", "regie-cast-team-overview editor-group");
        builder.AddAttribute(335, "aria-label", UiText.T("Kaderübersicht"));
        builder.OpenElement(336, "div");
        builder.AddAttribute(337, "class", "regie-cast-section-heading");
        builder.AddMarkupContent(338, "<h2>Teams</h2>");
        builder.OpenElement(339, "button");
        builder.AddAttribute(340, "class", "button-subtle");
        builder.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab("teams")));
        AddIcon(builder, 342, "users");
        builder.AddContent(344, UiText.T("Seitenerkennung"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(346, "div");
        builder.AddAttribute(347, "class", "regie-cast-rosters regie-cast-roster-grid");
        // The CSS row count is the larger roster plus two. For example, rosters of 5 and 6 give 8.
        builder.AddAttribute(348, "style", $"--roster-rows:{RosterSize + 2}");
        foreach (var teamId in new[] { draft.TeamA, draft.TeamB })
        {
            // Coaches sort after players because false orders before true, then names follow
            // case-insensitively in the current culture.
            var players = library.Players.Where(p => p.TeamId == teamId).OrderBy(p => p.IsCoach).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
            builder.OpenElement(349, "section");
            builder.AddAttribute(350, "class", "regie-cast-roster");
            builder.SetKey(teamId);
            builder.OpenElement(351, "h3");
            builder.AddContent(352, TeamName(teamId));
            builder.CloseElement();
            builder.OpenElement(353, "p");
            builder.AddAttribute(354, "class", "support");
            builder.AddContent(355, SideLabel(teamId));
            builder.CloseElement();
            if (players.Length == 0)
            {
                builder.OpenElement(356, "p");
                builder.AddAttribute(357, "class", "support");
                builder.AddContent(358, UiText.T("Noch kein Kader hinterlegt."));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(359, "ul");
                builder.AddAttribute(360, "role", "list");
                foreach (var player in players)
                {
                    builder.OpenElement(361, "li");
                    builder.OpenElement(362, "span");
                    builder.AddContent(363, player.Name);
                    builder.CloseElement();
                    builder.OpenElement(364, "span");
                    builder.AddAttribute(365, "class", "support");
                    builder.AddContent(366, player.IsCoach ? "Coach" : UiText.T("Spieler"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(368, "section");
        builder.AddAttribute(369, "id", "cast-panel-settings");
        builder.AddAttribute(370, "class", "match-settings-tab");
        builder.AddAttribute(371, "role", "tabpanel");
        builder.AddAttribute(372, "tabindex", "0");
        builder.AddAttribute(373, "aria-labelledby", "cast-tab-settings");
        builder.AddAttribute(374, "hidden", tab != "settings");
        builder.AddAttribute(375, "aria-label", UiText.T("Matchangaben"));
        builder.OpenElement(376, "div");
        builder.AddAttribute(377, "class", "match-tab-heading");
        builder.OpenElement(378, "div");
        builder.OpenElement(379, "h2");
        builder.AddContent(380, UiText.T("Matchangaben"));
        builder.CloseElement();
        builder.OpenElement(381, "p");
        builder.AddAttribute(382, "class", "support");
        builder.AddContent(383, UiText.T("Gültige Änderungen werden sofort gespeichert und an die HUDs übergeben."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(385, "fieldset");
        builder.AddAttribute(386, "class", "editor-fields editor-workspace-fields");
        // A disabled fieldset disables every control inside it, so read-only workspaces can view
        // but not change the match data.
        builder.AddAttribute(387, "disabled", Store.WorkspaceReadOnly);
        builder.OpenElement(388, "div");
        builder.AddAttribute(389, "class", "editor-layout editor-match-layout");
        builder.OpenElement(390, "section");
        builder.AddAttribute(391, "class", "form-section editor-group editor-primary");
        builder.OpenElement(392, "h2");
        builder.AddContent(393, UiText.T("Matchdaten"));
        builder.CloseElement();
        builder.OpenElement(395, "div");
        builder.AddAttribute(396, "class", "cast-form-grid match-details-grid");
        builder.OpenElement(397, "label");
        builder.AddContent(398, UiText.T("Bezeichnung"));
        builder.OpenElement(399, "input");
        builder.AddAttribute(400, "value", BindConverter.FormatValue(draft.Name));
        // Each field writes into draft and saves at once. Save's reload then replaces draft, so a
        // rejected value snaps back to the stored one.
        builder.AddAttribute(401, "onchange", EventCallback.Factory.CreateBinder(this, value => { draft!.Name = value!; Save(); }, draft.Name));
        // Lets the renderer treat the change event as updating value, which keeps its tracked
        // attribute in step with what the user typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<MatchStartPicker>(403);
        builder.AddComponentParameter(404, "Match", draft);
        builder.AddComponentParameter(405, "Changed", EventCallback.Factory.Create(this, Save));
        builder.CloseComponent();
        builder.OpenComponent<MatchStartPicker>(407);
        builder.AddComponentParameter(408, "Match", draft);
        builder.AddComponentParameter(409, "Delayed", true);
        builder.AddComponentParameter(410, "Changed", EventCallback.Factory.Create(this, Save));
        builder.CloseComponent();
        builder.OpenElement(412, "label");
        builder.AddContent(413, UiText.T("Mappool"));
        builder.OpenElement(414, "select");
        builder.AddAttribute(415, "value", BindConverter.FormatValue(draft.MapPoolId));
        builder.AddAttribute(416, "onchange", EventCallback.Factory.CreateBinder(this, value => { draft!.MapPoolId = value; Save(); }, draft.MapPoolId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(417, "option");
        builder.AddAttribute(418, "value");
        builder.AddContent(419, UiText.T("Mappool auswählen"));
        builder.CloseElement();
        foreach (var pool in library.MapPools)
        {
            builder.OpenElement(420, "option");
            builder.AddAttribute(421, "value", pool.Id);
            builder.AddContent(422, pool.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(424, "label");
        builder.AddContent(425, "Format");
        builder.OpenElement(426, "select");
        builder.AddAttribute(427, "value", BindConverter.FormatValue(draft.BestOf));
        builder.AddAttribute(428, "onchange", EventCallback.Factory.CreateBinder(this, value => { draft!.BestOf = value; Save(); }, draft.BestOf));
        builder.SetUpdatesAttributeName("value");
        // Format is limited to best of 1, 3, 5 or 7. SeriesStatus treats a series as decided once
        // either side has more than BestOf / 2 wins, for example 2 in a best of 3.
        foreach (var bestOf in new[] { 1, 3, 5, 7 })
        {
            builder.OpenElement(429, "option");
            builder.AddAttribute(430, "value", bestOf);
            builder.AddContent(431, "BO" + bestOf);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(433, "section");
        builder.AddAttribute(434, "class", "editor-group editor-secondary");
        builder.AddAttribute(435, "aria-label", UiText.T("Wettbewerbszuordnung"));
        builder.OpenComponent<MatchCompetitionPicker>(436);
        builder.AddComponentParameter(437, "Library", library);
        builder.AddComponentParameter(438, "Match", draft);
        builder.AddComponentParameter(439, "Changed", EventCallback.Factory.Create(this, Save));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(441, "section");
        builder.AddAttribute(442, "id", "cast-panel-teams");
        builder.AddAttribute(443, "role", "tabpanel");
        builder.AddAttribute(444, "tabindex", "0");
        builder.AddAttribute(445, "aria-labelledby", "cast-tab-teams");
        builder.AddAttribute(446, "hidden", tab != "teams");
        builder.AddAttribute(447, "aria-label", UiText.T("Teams und Seitenerkennung"));
        // Playercams is created on the first visit to the teams tab and then kept. Visible tells
        // it whether it is actually on screen, combining the component's own Visible with the
        // selected tab.
        if (teamsOpened)
        {
            builder.OpenComponent<Playercams>(448);
            builder.AddComponentParameter(449, "MatchId", draft.Id);
            builder.AddComponentParameter(450, "Players", library.Players.Where(player => player.TeamId == draft.TeamA || player.TeamId == draft.TeamB).ToArray());
            builder.AddComponentParameter(451, "Teams", new[] { draft.TeamA, draft.TeamB }.Select(id => library.Teams.FirstOrDefault(team => team.Id == id)).OfType<CastTeam>().ToArray());
            builder.AddComponentParameter(452, "OpenCameraSettings", EventCallback.Factory.Create(this, OpenCameraSettings));
            // The roster footer is BuildSides, so the side controls render inside Playercams at
            // its chosen spot.
            builder.AddComponentParameter(453, "Visible", Visible && tab == "teams");
            builder.AddAttribute(454, "RosterFooter", (RenderFragment)BuildSides);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(502, "section");
        builder.AddAttribute(503, "id", "cast-panel-maps");
        builder.AddAttribute(504, "role", "tabpanel");
        builder.AddAttribute(505, "tabindex", "0");
        builder.AddAttribute(506, "aria-labelledby", "cast-tab-maps");
        builder.AddAttribute(507, "hidden", tab != "maps");
        builder.AddAttribute(508, "aria-label", UiText.T("Maps, Veto und Ergebnisse"));
        // With no selected pool, or a pool that has no library maps, a hint replaces guidance. The
        // veto editor below still renders with an empty map list.
        if (PoolMaps.Count == 0)
        {
            builder.OpenElement(509, "div");
            builder.AddAttribute(510, "class", "empty-state");
            builder.OpenElement(511, "h3");
            builder.AddContent(512, draft.MapPoolId is null ? UiText.T("Noch kein Mappool gewählt") : UiText.T("Dieser Mappool enthält keine Maps"));
            builder.CloseElement();
            builder.OpenElement(513, "p");
            builder.AddContent(514, Store.WorkspaceReadOnly
                ? UiText.T("Zum Festlegen des Mappools sind Schreibrechte erforderlich. Du kannst die Matchangaben ansehen.")
                : UiText.T("Öffne die Matchangaben und wähle einen Mappool mit spielbaren Maps. Vorhandene Entscheidungen bleiben erhalten."));
            builder.CloseElement();
            builder.OpenElement(515, "button");
            builder.AddAttribute(516, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editors.Open("match", draft!.Id, null, null, null, null, null)));
            AddIcon(builder, 517, "pencil");
            builder.AddContent(519, Store.WorkspaceReadOnly ? UiText.T("Matchangaben ansehen") : UiText.T("Mappool im Match wählen"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // The import section only exists for matches with a linked FaceitId. The opposite hint
        // near the end of the panel covers matches without one.
        if (!string.IsNullOrWhiteSpace(draft.FaceitId))
        {
            builder.OpenElement(520, "section");
            builder.AddAttribute(521, "class", "active-import editor-group");
            builder.OpenElement(522, "div");
            builder.AddAttribute(523, "class", "form-section-heading");
            builder.OpenElement(524, "h2");
            builder.AddContent(525, UiText.T("Mapliste von FACEIT übernehmen"));
            builder.CloseElement();
            builder.OpenElement(526, "button");
            // Disabled while an import runs, so Refresh cannot start twice. Refresh also checks
            // busy itself.
            builder.AddAttribute(527, "disabled", busy || Store.WorkspaceReadOnly);
            builder.AddAttribute(528, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            AddIcon(builder, 529, "download");
            builder.AddContent(531, UiText.T("Mapliste aktualisieren"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(533, "p");
            builder.AddAttribute(534, "class", "support");
            builder.AddContent(535, UiText.T("Übernimmt die gelieferte Spielreihenfolge sofort. Nicht gelieferte Pick-Teams und Bans bleiben offen; widersprüchliche Listen werden nicht übernommen."));
            builder.CloseElement();
            if (busy)
            {
                builder.OpenComponent<OperationProgress>(536);
                builder.AddComponentParameter(537, "Label", UiText.T("FACEIT-Mapliste wird geladen und geprüft …"));
                // Cancel only signals the linked token. Refresh reports the cancellation and
                // reloads in its own catch and finally.
                builder.AddComponentParameter(538, "Cancel", EventCallback.Factory.Create(this, () => pending?.Cancel()));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        builder.OpenElement(539, "fieldset");
        builder.AddAttribute(540, "class", "editor-fields regie-cast-planning");
        builder.AddAttribute(541, "disabled", Store.WorkspaceReadOnly);
        builder.OpenElement(542, "div");
        builder.AddAttribute(543, "class", "editor-group");
        builder.OpenComponent<VetoEditor>(544);
        builder.AddComponentParameter(545, "Match", draft);
        builder.AddComponentParameter(546, "Maps", (IReadOnlyList<CastMap>)library.Maps);
        builder.AddComponentParameter(547, "Teams", (IReadOnlyList<CastTeam>)library.Teams);
        builder.AddComponentParameter(548, "AvailableMaps", PoolMaps);
        builder.AddComponentParameter(549, "Changed", EventCallback.Factory.Create(this, Save));
        // Keying by match id makes the veto editor rebuild instead of reusing internal state when
        // the active match changes.
        builder.AddComponentParameter(550, "Immediate", true);
        builder.SetKey(draft.Id);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(552, "section");
        builder.AddAttribute(553, "class", "map-results editor-group");
        builder.OpenElement(554, "h2");
        builder.AddContent(555, UiText.T("Mapergebnisse"));
        builder.CloseElement();
        // The conversion prompt appears only after RequestEnableResults found a non-zero series
        // score and only while writable. A 0 : 0 series switches without asking.
        if (draft.MapResults is null)
        {
            builder.OpenElement(556, "p");
            builder.AddContent(557, UiText.T("Serienstand"));
            builder.AddContent(558, " ");
            builder.AddContent(559, draft.WinsA);
            builder.AddContent(560, " : ");
            builder.AddContent(561, draft.WinsB);
            builder.AddContent(562, " ohne einzelne Mapergebnisse.");
            builder.CloseElement();
            builder.OpenElement(563, "button");
            builder.AddAttribute(564, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestEnableResults));
            AddIcon(builder, 565, "pencil");
            builder.AddContent(567, UiText.T("Mapergebnisse verwenden"));
            builder.CloseElement();
            if (resultConversion.HasValue && !Store.WorkspaceReadOnly)
            {
                builder.OpenElement(568, "div");
                builder.AddAttribute(569, "class", "inline-confirmation");
                builder.AddAttribute(570, "role", "group");
                builder.AddAttribute(571, "aria-label", UiText.T("Serienstand ersetzen bestätigen"));
                builder.OpenElement(572, "p");
                builder.AddContent(573, UiText.T("Der gespeicherte Serienstand"));
                builder.AddContent(574, " ");
                builder.OpenElement(575, "strong");
                builder.AddContent(576, draft.WinsA);
                builder.AddContent(577, " : ");
                builder.AddContent(578, draft.WinsB);
                builder.CloseElement();
                builder.AddContent(579, " ");
                builder.AddContent(580, UiText.T("wird durch einzelne Mapergebnisse ersetzt. Bis du abgeschlossene Maps erfasst, steht die Serie wieder bei 0 : 0."));
                builder.CloseElement();
                builder.OpenElement(581, "div");
                builder.AddAttribute(582, "class", "actions");
                builder.OpenElement(583, "button");
                builder.AddAttribute(584, "class", "danger");
                builder.AddAttribute(585, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmEnableResults));
                builder.AddContent(586, UiText.T("Serienstand ersetzen"));
                builder.CloseElement();
                builder.OpenElement(587, "button");
                builder.AddAttribute(588, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => resultConversion = null));
                builder.AddContent(589, UiText.T("Abbrechen"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            // One row per planned map. A map without a stored result gets a temporary pending
            // result for display only, and it is not added to the draft until an edit goes through
            // EditResult.
            foreach (var id in draft.MapIds)
            {
                var result = draft.MapResults.Find(r => r.MapId == id) ?? new CastMapResult { MapId = id };
                var mapName = library.Maps.Find(m => m.Id == id)?.Name;
                builder.OpenElement(590, "div");
                builder.AddAttribute(591, "class", "map-result-row");
                builder.AddAttribute(592, "role", "group");
                builder.AddAttribute(593, "aria-label", UiText.F("Ergebnis für {0}", mapName));
                builder.SetKey(id);
                builder.OpenElement(594, "strong");
                builder.AddContent(595, draft.MapIds.IndexOf(id) + 1);
                builder.AddContent(596, ". ");
                builder.AddContent(597, mapName);
                builder.CloseElement();
                builder.OpenElement(599, "label");
                builder.AddContent(600, "Status");
                builder.OpenElement(601, "select");
                builder.AddAttribute(602, "value", (object)result.Status);
                builder.AddAttribute(603, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetStatus(id, e)));
                builder.OpenElement(604, "option");
                builder.AddAttribute(605, "value", (object)MapResultStatus.Pending);
                // Pending is disabled once a result has scores, so clearing them has to go through
                // the reset confirmation.
                builder.AddAttribute(606, "disabled", MatchResults.HasData(result));
                builder.AddContent(607, UiText.T("Offen"));
                builder.CloseElement();
                builder.OpenElement(608, "option");
                builder.AddAttribute(609, "value", (object)MapResultStatus.Live);
                builder.AddContent(610, UiText.T("Läuft"));
                builder.CloseElement();
                builder.OpenElement(611, "option");
                builder.AddAttribute(612, "value", (object)MapResultStatus.Completed);
                // Completed needs both scores and no tie. For example, 13 : 13 or 13 : empty
                // leaves it disabled, while 16 : 14 enables it.
                builder.AddAttribute(613, "disabled", result.ScoreA is null || result.ScoreB is null || result.ScoreA == result.ScoreB);
                builder.AddContent(614, UiText.T("Abgeschlossen"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(616, "label");
                builder.AddContent(617, TeamName(draft.TeamA));
                builder.OpenElement(618, "input");
                builder.AddAttribute(619, "type", "number");
                builder.AddAttribute(620, "min", "0");
                builder.AddAttribute(621, "value", (object?)result.ScoreA);
                builder.AddAttribute(622, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetScore(id, true, e)));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(624, "label");
                builder.AddContent(625, TeamName(draft.TeamB));
                builder.OpenElement(626, "input");
                builder.AddAttribute(627, "type", "number");
                builder.AddAttribute(628, "min", "0");
                builder.AddAttribute(629, "value", (object?)result.ScoreB);
                builder.AddAttribute(630, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetScore(id, false, e)));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(632, "button");
                builder.AddAttribute(633, "class", "button-subtle");
                builder.AddAttribute(634, "disabled", !MatchResults.HasData(result));
                builder.AddAttribute(635, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RequestReset(id)));
                AddIcon(builder, 636, "arrow-back-up");
                builder.AddContent(638, UiText.T("Ergebnis zurücksetzen"));
                builder.CloseElement();
                builder.CloseElement();
                // The confirmation renders under the row whose map is being reset. Reload drops
                // the request when the active match changes, so it cannot appear for another
                // match.
                if (resetRequest?.MapId == id && !Store.WorkspaceReadOnly)
                {
                    builder.OpenElement(639, "div");
                    builder.AddAttribute(640, "class", "inline-confirmation");
                    builder.AddAttribute(641, "role", "group");
                    builder.AddAttribute(642, "aria-label", UiText.T("Ergebnis zurücksetzen bestätigen"));
                    builder.OpenElement(643, "p");
                    builder.OpenElement(644, "strong");
                    builder.AddContent(645, mapName);
                    builder.AddContent(646, ":");
                    builder.CloseElement();
                    builder.AddContent(647, " ");
                    builder.AddContent(648, UiText.T("Beide Rundenpunkte löschen und die Map wieder auf „Offen“ setzen? Ein gespeicherter Mapgewinn entfällt dadurch."));
                    builder.CloseElement();
                    builder.OpenElement(649, "div");
                    builder.AddAttribute(650, "class", "actions");
                    builder.OpenElement(651, "button");
                    builder.AddAttribute(652, "class", "danger");
                    builder.AddAttribute(653, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmReset));
                    builder.AddContent(654, UiText.T("Zurücksetzen bestätigen"));
                    builder.CloseElement();
                    builder.OpenElement(655, "button");
                    builder.AddAttribute(656, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelReset));
                    builder.AddContent(657, UiText.T("Abbrechen"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.OpenElement(658, "p");
            builder.AddAttribute(659, "class", "support");
            builder.AddContent(660, UiText.T("CS2 aktualisiert erkannte Maps automatisch. Zum Abschluss beide Punkte eintragen. Für Korrekturen bei Bedarf zuerst „Läuft“ wählen; „Ergebnis zurücksetzen“ löscht die Punkte. Fertige Ergebnisse bleiben gegen Demo-Rücksprünge geschützt."));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // Shown in addition to the map panel's content when the match has no FaceitId link.
        if (string.IsNullOrWhiteSpace(draft.FaceitId))
        {
            builder.OpenElement(661, "p");
            builder.AddAttribute(662, "class", "support match-tab-notes");
            builder.AddContent(663, UiText.T("Dieses Match besitzt keine FACEIT-Verknüpfung. Importiere es zuerst unter Match importieren."));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(665, "section");
        builder.AddAttribute(666, "id", "cast-panel-recordings");
        builder.AddAttribute(667, "role", "tabpanel");
        builder.AddAttribute(668, "tabindex", "0");
        builder.AddAttribute(669, "aria-labelledby", "cast-tab-recordings");
        builder.AddAttribute(670, "hidden", tab != "recordings");
        builder.AddAttribute(671, "aria-label", UiText.T("Matchaufzeichnungen"));
        builder.OpenComponent<MatchRecordings>(672);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Consumes sequence to sequence + 14. A logo image is used when TeamLogo returns a source, and
    /// otherwise the text mark from TeamMark.
    /// </summary>
    private void BuildTeamHeader(RenderTreeBuilder builder, int sequence, string? teamId)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "regie-cast-team");
        builder.OpenElement(sequence + 2, "span");
        builder.AddAttribute(sequence + 3, "class", "regie-cast-team-mark");
        builder.AddAttribute(sequence + 4, "aria-hidden", "true");
        // The image has an empty alt and the mark is aria-hidden, because the team name follows as
        // text in the heading.
        if (TeamLogo(teamId) is { } logo)
        {
            builder.OpenElement(sequence + 5, "img");
            builder.AddAttribute(sequence + 6, "src", logo);
            builder.AddAttribute(sequence + 7, "alt");
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(sequence + 8, TeamMark(teamId));
        }
        builder.CloseElement();
        builder.OpenElement(sequence + 9, "div");
        builder.OpenElement(sequence + 10, "h2");
        builder.AddContent(sequence + 11, TeamName(teamId));
        builder.CloseElement();
        builder.OpenElement(sequence + 12, "span");
        builder.AddAttribute(sequence + 13, "class", "support");
        builder.AddContent(sequence + 14, SideLabel(teamId));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Roving tabindex: only the selected tab is in the tab order, with tabindex 0 and the others
    /// -1. Ids and aria-controls pair each button with the panel of the same key.
    /// </summary>
    private void BuildTab(RenderTreeBuilder builder, int sequence, string value, string label, Action<ElementReference> capture)
    {
        var selected = tab == value;
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "id", "cast-tab-" + value);
        builder.AddAttribute(sequence + 2, "role", "tab");
        builder.AddAttribute(sequence + 3, "aria-controls", "cast-panel-" + value);
        builder.AddAttribute(sequence + 4, "tabindex", selected ? "0" : "-1");
        builder.AddAttribute(sequence + 5, "class", selected ? "active" : "");
        builder.AddAttribute(sequence + 6, "aria-selected", selected ? "true" : "false");
        builder.AddAttribute(sequence + 7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab(value)));
        // Stores the rendered button into the matching field so OnAfterRenderAsync can focus it
        // after a switch.
        builder.AddElementReferenceCapture(sequence + 8, capture);
        builder.AddContent(sequence + 9, label);
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the sides from resolved and the manual side controls. It is passed as a render
    /// fragment, so it reads draft and resolved at the moment Playercams renders it.
    /// </summary>
    private void BuildSides(RenderTreeBuilder builder)
    {
        builder.OpenElement(455, "section");
        builder.AddAttribute(456, "class", "active-sides editor-group");
        builder.AddAttribute(457, "aria-label", UiText.T("Teamseiten"));
        builder.OpenElement(458, "h2");
        builder.AddContent(459, UiText.T("Teamseiten"));
        builder.CloseElement();
        builder.OpenElement(461, "div");
        builder.AddAttribute(462, "class", "active-side-status");
        builder.OpenElement(463, "strong");
        builder.AddMarkupContent(464, "CT · ");
        builder.AddContent(465, TeamName(resolved?.Ct.TeamId));
        builder.CloseElement();
        builder.OpenElement(466, "strong");
        builder.AddMarkupContent(467, "T · ");
        builder.AddContent(468, TeamName(resolved?.T.TeamId));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(470, "div");
        builder.AddAttribute(471, "class", "row-actions");
        // Manual buttons appear only when neither side is recognized, inferred or otherwise set
        // automatically. With no manual choice yet, either team can be put on CT; afterwards only
        // a swap is offered.
        if (CanAssign)
        {
            if (draft!.ManualCtTeamId is null)
            {
                builder.OpenElement(472, "button");
                builder.AddAttribute(473, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetCt(draft!.TeamA)));
                AddIcon(builder, 474, "flag");
                builder.AddContent(476, UiText.F("{0} auf CT", TeamName(draft.TeamA)));
                builder.CloseElement();
                builder.OpenElement(478, "button");
                builder.AddAttribute(479, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetCt(draft!.TeamB)));
                AddIcon(builder, 480, "flag");
                builder.AddContent(482, UiText.F("{0} auf CT", TeamName(draft.TeamB)));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(483, "button");
                builder.AddAttribute(484, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Swap));
                AddIcon(builder, 485, "arrow-back-up");
                builder.AddContent(487, UiText.T("Seiten tauschen"));
                builder.CloseElement();
            }
        }
        // Clearing a stored manual choice stays possible even when automatic recognition currently
        // takes priority. SetCt accepts null without checking CanAssign.
        if (draft!.ManualCtTeamId is not null)
        {
            builder.OpenElement(488, "button");
            builder.AddAttribute(489, "class", "button-subtle");
            builder.AddAttribute(490, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetCt(null)));
            AddIcon(builder, 491, "x");
            builder.AddContent(493, UiText.T("Manuelle Zuordnung aufheben"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(495, "p");
        builder.AddAttribute(496, "class", "support");
        builder.AddContent(497, CanAssign
            ? UiText.T("Keine Kaderübereinstimmung. Manuelle Seiten gelten für dieses Match; bei Seitenwechsel selbst tauschen.")
            : UiText.T("Automatische Erkennung hat Vorrang. Gleichstände und widersprüchliche Treffer bleiben offen."));
        builder.CloseElement();
        // A manual choice kept in the match only takes effect again when recognition falls back to
        // unknown or manual on both sides.
        if (!CanAssign && draft.ManualCtTeamId is not null)
        {
            builder.OpenElement(498, "p");
            builder.AddAttribute(499, "class", "support");
            builder.AddContent(500, UiText.T("Die gespeicherte manuelle Zuordnung greift erst wieder ohne Kaderübereinstimmung."));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Counts players and coaches of each team and takes the larger count, but never less than 1.
    /// It is 0 without a draft.
    /// </summary>
    private int RosterSize => draft is null ? 0 : Math.Max(1, Math.Max(library.Players.Count(p => p.TeamId == draft.TeamA), library.Players.Count(p => p.TeamId == draft.TeamB)));
    /// <summary>
    /// Ignores any key outside the five panels. Opening the teams tab also mounts Playercams for
    /// the rest of the component's life.
    /// </summary>
    private void SelectTab(string value)
    {
        if (value is "overview" or "maps" or "teams" or "settings" or "recordings")
        {
            tab = value;
            if (value == "teams") teamsOpened = true;
            tabFocusPending = true;
        }
    }

    /// <summary>
    /// Runs the focus move once per tab switch. The skip on disposed avoids calling into the page
    /// after teardown.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!tabFocusPending || disposed) return;
        tabFocusPending = false;
        // Anything other than the four named tabs, in practice the overview, focuses the overview
        // button.
        var target = tab switch
        {
            "maps" => mapsTab,
            "teams" => teamsTab,
            "settings" => settingsTab,
            "recordings" => recordingsTab,
            _ => overviewTab,
        };
        await target.FocusAsync();
    }
    /// <summary>
    /// Setting the text always raises the revision, even when it is set to null or to the same
    /// text.
    /// </summary>
    private string? message { get => messageValue; set { messageValue = value; messageRevision++; } }
    /// <summary>
    /// A deep copy by JSON round trip, so edits to the copy never reach the library's object. Only
    /// state that survives serialization is carried over.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
    /// <summary>
    /// Maps of the library that belong to the draft's selected pool, in library order. The result
    /// is empty when no pool is selected or the id matches no pool.
    /// </summary>
    private IReadOnlyList<CastMap> PoolMaps => library.Maps.Where(m => library.MapPools.Find(p => p.Id == draft?.MapPoolId)?.MapIds.Contains(m.Id) == true).ToArray();

    /// <summary>
    /// True only when resolved exists and both sides have status Unknown or Manual, meaning no
    /// automatic recognition claims either side.
    /// </summary>
    private bool CanAssign => resolved is not null && resolved.Ct.Status is TeamRecognitionStatus.Unknown or TeamRecognitionStatus.Manual && resolved.T.Status is TeamRecognitionStatus.Unknown or TeamRecognitionStatus.Manual;
    /// <summary>
    /// Ids that are unknown or null fall back to a "not assigned" label.
    /// </summary>
    private string TeamName(string? id) => library.Teams.Find(t => t.Id == id)?.Name ?? UiText.T("Nicht zugeordnet");
    /// <summary>
    /// The logo reference is resolved through the image preview cache against the store. A null
    /// team or a null logo gives whatever images.Read returns for a null reference.
    /// </summary>
    private string? TeamLogo(string? id) => images.Read(Store, library.Teams.Find(t => t.Id == id)?.Logo);
    /// <summary>
    /// Prefers a non-blank short name. Otherwise it takes the first text element of the name, so a
    /// character made of several code units stays whole, and a dash when there is no name.
    /// </summary>
    private string TeamMark(string? id)
    {
        var team = library.Teams.Find(t => t.Id == id);
        if (!string.IsNullOrWhiteSpace(team?.ShortName)) return team.ShortName!;
        return string.IsNullOrEmpty(team?.Name)
            ? "—"
            : StringInfo.GetNextTextElement(team.Name);
    }
    /// <summary>
    /// Null when the draft has no competition or the id is unknown, and the header then leaves the
    /// competition out.
    /// </summary>
    private string? CompetitionName => library.Competitions.Find(c => c.Id == draft?.CompetitionId)?.Name;
    /// <summary>
    /// Checks the team id against resolved's Ct entry first and then its T entry, labelling the
    /// side with how it was determined. With no resolution the side is reported as still open.
    /// </summary>
    private string SideLabel(string? id)
    {
        if (resolved?.Ct.TeamId == id) return "CT · " + RecognitionLabel(resolved.Ct.Status);
        if (resolved?.T.TeamId == id) return "T · " + RecognitionLabel(resolved.T.Status);
        return UiText.T("Seite noch offen");
    }
    private static string RecognitionLabel(TeamRecognitionStatus status) => status switch
    {
        TeamRecognitionStatus.Manual => UiText.T("manuell zugeordnet"),
        TeamRecognitionStatus.Inferred => UiText.T("aus Gegner abgeleitet"),
        TeamRecognitionStatus.Recognized => UiText.T("automatisch erkannt"),
        _ => UiText.T("Zuordnung offen"),
    };
    private string SeriesStatus => draft is null ? ""
        : MatchResults.WinsA(draft) > draft.BestOf / 2 || MatchResults.WinsB(draft) > draft.BestOf / 2 ? UiText.T("")
        : draft.MapResults?.Any(r => r.Status == MapResultStatus.Live) == true ? UiText.T("Map läuft")
        : draft.MapResults?.Any(r => r.Status == MapResultStatus.Completed) == true ? UiText.T("Serie läuft")
        : UiText.T("Noch kein Ergebnis");

    /// <summary>
    /// The label of a map comes from its veto entry: a pick shows the picking team or an open team,
    /// and a map without a veto entry shows as a played map.
    /// </summary>
    private string MapDecision(string id)
    {
        var veto = draft?.Vetos.Find(v => v.MapId == id);
        return veto?.Type switch { MapDecisionKind.Pick => veto.TeamId is null ? UiText.T("Pick · Team offen") : "Pick · " + TeamName(veto.TeamId), MapDecisionKind.Ban => UiText.T(""), _ => UiText.T("Spielmap") };
    }

    /// <summary>
    /// Without per-map results every row says "not recorded". Otherwise the label follows the
    /// status, and a missing result counts as open.
    /// </summary>
    private string ResultLabel(CastMapResult? result) => draft?.MapResults is null ? UiText.T("Nicht erfasst") : result?.Status switch { MapResultStatus.Live => UiText.T("Läuft"), MapResultStatus.Completed => UiText.T("Abgeschlossen"), _ => UiText.T("Offen") };

    /// <summary>
    /// Reload runs before subscribing so the first render already has data. The Monitor task is
    /// kept so DisposeAsync can await it.
    /// </summary>
    protected override void OnInitialized()
    {
        Reload();
        Store.Changed += Changed;
        Sync.Changed += Changed;
        monitor = Monitor();
    }

    /// <summary>
    /// Only network, IO and invalid-operation failures are caught and shown as an error. Success
    /// shows no message here.
    /// </summary>
    private async Task TakeResultSource()
    {
        try { await Sync.ClaimResults(); } catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException) { hasError = true; message = e.Message; }
    }

    /// <summary>
    /// The game state that may be attributed to the active match, or null. BuildWorkspace,
    /// FeedLabel and RoundScore all read through it, so each of its checks affects every live
    /// display.
    /// </summary>
    private GameState? MatchGame
    {
        get
        {
            var game = snapshot;
            // Rejects data that is not live, has no game, arrives without draft or resolution,
            // belongs to another managed match, or is the frame recorded at the last match change.
            if (game?.Freshness != DataFreshness.Live || game.Game is not { } state || draft is null || resolved is null || (game.ManagedMatch is not null && game.ManagedMatch.Id != draft.Id) ||
                (frameBeforeMatchChange is { } capturedGame && capturedGame.SessionId == game.SessionId && capturedGame.Sequence == game.GsiSequence)) return null;
            // A named game map must appear among the resolved maps when any are known. For
            // example, a game on a map outside the series gives null.
            if (!string.IsNullOrEmpty(state.Map) && resolved.Maps.Count > 0 && !resolved.Maps.Any(m => string.Equals(m.GameName, state.Map, StringComparison.OrdinalIgnoreCase))) return null;
            // Without a map name, both sides must have been recognized automatically. Inferred or
            // manual sides are not enough to trust the data.
            if (string.IsNullOrWhiteSpace(state.Map) && (resolved.Ct.Status != TeamRecognitionStatus.Recognized || resolved.T.Status != TeamRecognitionStatus.Recognized)) return null;
            // Both resolved sides must carry a team id before the state is used.
            if (resolved.Ct.TeamId is null || resolved.T.TeamId is null) return null;
            return state;
        }
    }

    /// <summary>
    /// Live data without an accepted MatchGame is reported as an open match assignment rather than
    /// as current data.
    /// </summary>
    private string FeedLabel => snapshot?.Freshness switch { DataFreshness.Live => MatchGame is null ? UiText.T("Matchzuordnung offen") : UiText.T("Aktuelle Daten"), DataFreshness.Stale => UiText.T("Daten veraltet"), DataFreshness.Disconnected => UiText.T("Empfang unterbrochen"), _ => UiText.T("Noch keine Daten") };

    /// <summary>
    /// Returns the live round score as a (team A, team B) pair, despite the tuple's element names.
    /// </summary>
    private (int Ct, int T)? RoundScore(CastMatch match)
    {
        // Requires the live phase and a score on both sides of the game state. Otherwise there is
        // no round score.
        if (MatchGame is not { Phase: MatchPhase.Live, Ct.Score: { } ct, T.Score: { } t } || resolved is null) return null;
        // The two orientations map the game sides onto the match teams. For example, CT at 7, T at
        // 5 with team B on CT gives (5, 7), which is team A 5 and team B 7. Teams matching neither
        // orientation give null.
        if (resolved.Ct.TeamId == match.TeamA && resolved.T.TeamId == match.TeamB) return (ct, t);
        if (resolved.Ct.TeamId == match.TeamB && resolved.T.TeamId == match.TeamA) return (t, ct);
        return null;
    }

    /// <summary>
    /// Takes the runtime's current snapshot and re-runs team recognition against the loaded
    /// library. Monitor calls it every second, so side labels and the live map follow the game.
    /// </summary>
    private void Resolve()
    {
        snapshot = Runtime.Snapshot;
        resolved = TeamRecognition.Resolve(snapshot?.Game, library);
    }

    /// <summary>
    /// Replaces library, original and draft from the store and re-resolves. Because Save, Refresh
    /// and store change events all end here, the screen always reflects stored data.
    /// </summary>
    private void Reload()
    {
        try
        {
            library = Store.Load();
            original = library.Matches.Find(m => m.Id == library.ActiveMatchId);
            // The frame is captured only when an earlier load happened and the active match id
            // really changed, for example from match A to match B or to no match.
            if (loadedMatch && original?.Id != draft?.Id && Runtime.Snapshot is { } currentRuntime) frameBeforeMatchChange = (currentRuntime.SessionId, currentRuntime.GsiSequence);
            loadedMatch = true;
            // Edits go to a deep copy. Writing to original directly would change the library
            // instance before Save runs.
            draft = original is null ? null : Copy(original);
            // Pending confirmations are dropped when they belong to another match. Both are also
            // dropped when no match is active.
            if (resetRequest?.MatchId != draft?.Id) resetRequest = null;
            if (resultConversion?.MatchId != draft?.Id) resultConversion = null;
            Resolve();
        }
        catch (Exception e) when (Expected(e))
        {
            message = UiText.T("Matchdaten konnten nicht geladen werden.");
            hasError = true;
            original = draft = null;
            resolved = null;
        }
    }
    /// <summary>
    /// The failures treated as recoverable for load and save. Others propagate, and Refresh adds
    /// HttpRequestException on its own.
    /// </summary>
    private static bool Expected(Exception e) => e is InvalidDataException or IOException or UnauthorizedAccessException or JsonException;

    /// <summary>
    /// Store and sync events may arrive off the renderer's context. InvokeAsync marshals the reload
    /// and re-render, and the returned task is discarded.
    /// </summary>
    private void Changed()
    {
        if (!disposed) _ = InvokeAsync(() => { Reload(); StateHasChanged(); });
    }

    /// <summary>
    /// Ticks once per second until the lifetime token is cancelled. The resulting
    /// OperationCanceledException is swallowed so that awaiting the task in DisposeAsync completes
    /// normally.
    /// </summary>
    private async Task Monitor()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(lifetime.Token)) await InvokeAsync(() => { Resolve(); StateHasChanged(); });
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Does nothing without a loaded match. A failed save keeps the error text, and the reload in
    /// finally replaces the draft with the stored state, which is what the message tells the user.
    /// </summary>
    private void Save()
    {
        if (original is null || draft is null) return;
        try
        {
            Store.SaveActiveMatch(original, draft, library);
            hasError = false;
            messageKind = "success";
            message = "Gespeichert.";
        }
        catch (Exception e) when (Expected(e))
        {
            hasError = true;
            message = (e is InvalidDataException ? e.Message : UiText.T("Änderung konnte nicht gespeichert werden.")) + " Der gespeicherte Stand wurde wiederhergestellt.";
        }
        finally { Reload(); }
    }

    /// <summary>
    /// Re-resolves first so the CanAssign check uses current recognition rather than the last
    /// tick's. Setting a team is refused while recognition is active, but clearing with null is
    /// always saved.
    /// </summary>
    private void SetCt(string? id)
    {
        Resolve();
        if (draft is null || (id is not null && !CanAssign)) return;
        draft.ManualCtTeamId = id;
        Save();
    }

    /// <summary>
    /// Sets the other team of the pair on CT. With team A currently manual, team B becomes CT, and
    /// any other value makes team A CT.
    /// </summary>
    private void Swap()
    {
        if (draft is not null) SetCt(draft.ManualCtTeamId == draft.TeamA ? draft.TeamB : draft.TeamA);
    }

    /// <summary>
    /// An empty list switches the match to per-map results. From then on map wins come from
    /// completed results, as the confirmation text states.
    /// </summary>
    private void EnableResults()
    {
        if (draft is null) return;
        draft.MapResults = [];
        Save();
    }

    /// <summary>
    /// Switches at once when the series is 0 : 0, since nothing is lost. Any other score first
    /// records a confirmation request with the current wins.
    /// </summary>
    private void RequestEnableResults()
    {
        if (Store.WorkspaceReadOnly || draft is null || draft.MapResults is not null) return;
        if (draft.WinsA == 0 && draft.WinsB == 0) { EnableResults(); return; }
        resultConversion = (draft.Id, draft.WinsA, draft.WinsB);
    }

    /// <summary>
    /// The request is cleared before any check, so a stale confirmation cannot be applied twice.
    /// </summary>
    private void ConfirmEnableResults()
    {
        if (resultConversion is not { } request) return;
        resultConversion = null;
        if (Store.WorkspaceReadOnly || draft?.Id != request.MatchId) return;
        // Aborts with a warning when the series score or mode changed after the request, so a
        // different stored score is never replaced unseen.
        if (draft.MapResults is not null || draft.WinsA != request.WinsA || draft.WinsB != request.WinsB) { hasError = false; messageKind = "warning"; message = UiText.T("Der Serienstand wurde inzwischen geändert. Prüfe ihn, bevor du ihn ersetzt."); return; }
        EnableResults();
    }

    /// <summary>
    /// Edits only maps that are planned for the match while per-map results are enabled. A missing
    /// result entry is created on the first edit, and every edit is saved immediately.
    /// </summary>
    private void EditResult(string id, Action<CastMapResult> edit)
    {
        if (draft?.MapResults is null || !draft.MapIds.Contains(id)) return;
        var result = draft.MapResults.Find(r => r.MapId == id);
        if (result is null) draft.MapResults.Add(result = new() { MapId = id });
        edit(result);
        Save();
    }

    /// <summary>
    /// The select posts the enum name, which TryParse turns back into a status. Unparsable values
    /// are ignored.
    /// </summary>
    private void SetStatus(string id, ChangeEventArgs e)
    {
        if (!Enum.TryParse<MapResultStatus>(e.Value?.ToString(), out var status)) return;
        // Choosing open on a result that has scores starts the reset confirmation instead of
        // clearing the scores directly.
        if (status == MapResultStatus.Pending && draft?.MapResults?.Find(r => r.MapId == id) is { } existing && MatchResults.HasData(existing))
        {
            RequestReset(id);
            return;
        }
        EditResult(id, r => { r.Status = status; if (status == MapResultStatus.Pending) { r.ScoreA = r.ScoreB = null; } });
    }
    /// <summary>
    /// An empty or blank input clears that team's score. A number at or above zero is stored, and
    /// the text decides which score field changes.
    /// </summary>
    private void SetScore(string id, bool a, ChangeEventArgs e)
    {
        int? score = null;
        var text = e.Value?.ToString();
        // Non-numeric or negative text, for example "-3" or "x", shows an error and reloads so the
        // input shows the stored value again.
        if (!string.IsNullOrWhiteSpace(text) && (!int.TryParse(text, out var value) || value < 0))
        {
            hasError = true;
            message = UiText.T("Eine nichtnegative Punktzahl eingeben. Der gespeicherte Stand wurde wiederhergestellt.");
            Reload();
            return;
        }
        if (!string.IsNullOrWhiteSpace(text)) score = int.Parse(text);
        // Entering a score on an open map moves it to live. For example, typing 5 for team A on an
        // open map stores live with 5 : empty.
        EditResult(id, r => { if (r.Status == MapResultStatus.Pending) r.Status = MapResultStatus.Live; if (a) r.ScoreA = score; else r.ScoreB = score; });
    }
    /// <summary>
    /// Clears both scores and sets the map back to open. It is reached from ConfirmReset and only
    /// after the current result was checked against the request.
    /// </summary>
    private void ResetResult(string id) => EditResult(id, r => { r.Status = MapResultStatus.Pending; r.ScoreA = r.ScoreB = null; });
    /// <summary>
    /// Only results that have data can be reset, and only while writable. The request keeps a copy
    /// of the result as it is now.
    /// </summary>
    private void RequestReset(string id)
    {
        if (Store.WorkspaceReadOnly || draft is null || draft.MapResults?.Find(r => r.MapId == id) is not { } existing || !MatchResults.HasData(existing)) return;
        resetRequest = (draft.Id, id, Copy(existing));
    }
    private void CancelReset() => resetRequest = null;
    /// <summary>
    /// Clears the request first, then resets only if the same match is active and status and both
    /// scores equal the copy taken at request time. Otherwise it shows a warning.
    /// </summary>
    private void ConfirmReset()
    {
        if (resetRequest is not { } request) return;
        resetRequest = null;
        if (Store.WorkspaceReadOnly || draft?.Id != request.MatchId) return;
        var current = draft.MapResults?.Find(r => r.MapId == request.MapId);
        if (current is null || current.Status != request.Result.Status || current.ScoreA != request.Result.ScoreA || current.ScoreB != request.Result.ScoreB) { hasError = false; messageKind = "warning"; message = UiText.T("Das Ergebnis wurde inzwischen geändert. Prüfe den neuen Stand, bevor du es zurücksetzt."); return; }
        ResetResult(request.MapId);
    }

    /// <summary>
    /// Imports the linked match's map list and applies it to a copy of the stored match taken
    /// before the await, so edits made meanwhile do not leak into the import target.
    /// </summary>
    private async Task Refresh()
    {
        if (busy || original is null) return;
        var target = Copy(original);
        // The data directory is recorded so that a workspace switch during the fetch can be
        // detected.
        var workspace = Store.DataDirectory;
        busy = true;
        message = null;
        hasError = false;
        messageKind = "success";
        // Linked to the lifetime token, so disposing the component also cancels the fetch. pending
        // exposes it to the Cancel button.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        pending = cancel;
        try
        {
            var imported = await Imports.FetchAsync(new("faceit", target.FaceitId ?? "", false), cancel.Token);
            cancel.Token.ThrowIfCancellationRequested();
            // A component disposed or a workspace switched during the fetch is treated like a
            // cancellation, and the result is not written.
            if (disposed || !string.Equals(workspace, Store.DataDirectory, StringComparison.OrdinalIgnoreCase)) throw new OperationCanceledException();
            Store.RefreshActiveMatch(target, imported);
            message = UiText.T("FACEIT-Spielreihenfolge gespeichert.");
        }
        catch (OperationCanceledException)
        {
            messageKind = "info";
            message = UiText.T("FACEIT-Aktualisierung abgebrochen. Keine Änderungen übernommen.");
        }
        catch (Exception e) when (Expected(e) || e is HttpRequestException)
        {
            hasError = true;
            message = e is InvalidDataException ? e.Message : UiText.T("FACEIT-Aktualisierung fehlgeschlagen. Keine Änderungen übernommen.");
        }
        finally { pending = null; busy = false; Reload(); }
    }

    /// <summary>
    /// Marks disposed first so event handlers and focus work stop, then unsubscribes and cancels.
    /// It awaits the Monitor loop before disposing the token source that loop is waiting on.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        disposed = true;
        Store.Changed -= Changed;
        Sync.Changed -= Changed;
        lifetime.Cancel();
        pending?.Cancel();
        if (monitor is not null) await monitor;
        lifetime.Dispose();
    }
}
