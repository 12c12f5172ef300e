/*
 * Blazor component that walks the user through importing the live CS2 players, and optionally a
 * match, into the local cast library. It builds its render tree by hand. Load reloads the library,
 * takes a fresh snapshot from the local runtime, preselects team mappings and creates a match
 * draft. Preview asks the store for an import plan inside the captured workspace without saving
 * anything, and Commit persists that plan. The fields snapshot and plan decide which steps are
 * rendered. Any edit to the inputs, and any store change event, discards the plan, so the order
 * Load, then Preview, then Commit must be repeated after each change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using System.Collections.Immutable;

namespace DORVIDEX.Maui.Components;

/// <summary>Steps for importing the current CS2 matchup and/or roster.</summary>
public class LiveRosterImport : DORVIDEX.Localization.LocalizedComponent, IDisposable
{
    /// <summary>Source selector provided by the parent application page.</summary>
    [Parameter] public RenderFragment? SourceSelector { get; set; }
    /// <summary>
    /// Source of the live snapshot; Current only reads it while the local service reports Running.
    /// </summary>
    [Inject] private LocalRuntime Runtime { get; set; } = default!;
    /// <summary>
    /// Store used to load the library, prepare and commit the import, and report workspace and
    /// read-only state; its Changed event is subscribed for the component's lifetime.
    /// </summary>
    [Inject] private CastLibraryStore Store { get; set; } = default!;
    /// <summary>
    /// Starts empty and is replaced by Store.Load on each Load call. Until then the team, match and
    /// map pool lists are empty.
    /// </summary>
    private CastLibrary library = new();
    /// <summary>
    /// Snapshot accepted by Load; null means step 1 is current and the configuration section is
    /// hidden.
    /// </summary>
    private LiveSnapshot? snapshot;
    /// <summary>
    /// Plan built by Preview; non-null means step 3 is shown and Commit has something to save.
    /// </summary>
    private LiveRosterImportPlan? plan;
    /// <summary>
    /// Import mode held by the select: "new" creates a match and roster, "match:" followed by an id
    /// extends an existing match, and "roster" imports only the roster.
    /// </summary>
    private string importTarget = "new";
    /// <summary>
    /// Last automatically generated match name, kept so TeamsChanged can tell whether the user has
    /// edited the draft name since.
    /// </summary>
    private string suggestedMatchName = "";
    /// <summary>
    /// BestOf 0 selects the "Format auswählen" placeholder option until ResetMatchDraft sets a
    /// value.
    /// </summary>
    private CastMatch matchDraft = new() { BestOf = 0 };
    private bool includeCurrentMap;
    /// <summary>
    /// Data directory captured at initialisation; Load, Changed and Preview compare against it or
    /// run inside it so data from another workspace is never mixed in.
    /// </summary>
    private string workspace = "";
    /// <summary>
    /// A team choice is GameTeamChoice (use the CS2 name), empty (create a new team named by ctName
    /// or tName) or a TeamChoice value for an existing team.
    /// </summary>
    private string ctTeam = "", tTeam = "", ctName = "", tName = "";
    private bool overwriteNames, error, disposed;
    private string message = "";
    /// <summary>
    /// Incremented by every Report call, so the toast receives a changed Revision even when the
    /// same text is reported twice.
    /// </summary>
    private long revision;
    /// <summary>
    /// Select value meaning "take the team as named by CS2"; it cannot collide with TeamChoice
    /// values because those always start with "team:".
    /// </summary>
    private const string GameTeamChoice = "@gsi";

    /// <summary>Renders the three import steps: load, configure and review.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Step indicator: step 1 is current until a snapshot exists, step 2 while a snapshot
        // exists without a plan, and step 3 once a plan exists.
        builder.OpenElement(0, "ol");
        builder.AddAttribute(1, "class", "import-steps");
        builder.AddAttribute(2, "aria-label", Localization.UiText.T(""));
        builder.OpenElement(3, "li");
        builder.AddAttribute(4, "class", snapshot is null ? "current" : "complete");
        builder.AddAttribute(5, "aria-current", snapshot is null ? "step" : null);
        builder.AddContent(6, Localization.UiText.T("1 · Match laden"));
        builder.CloseElement();
        builder.OpenElement(7, "li");
        // Step 2 is complete once a plan exists and blank before any snapshot is loaded.
        builder.AddAttribute(8, "class", snapshot is not null && plan is null ? "current" : plan is not null ? "complete" : "");
        builder.AddAttribute(9, "aria-current", snapshot is not null && plan is null ? "step" : null);
        builder.AddContent(10, Localization.UiText.T("2 · Übernahme festlegen"));
        builder.CloseElement();
        builder.OpenElement(11, "li");
        builder.AddAttribute(12, "class", plan is not null ? "current" : "");
        builder.AddAttribute(13, "aria-current", plan is not null ? "step" : null);
        builder.AddContent(14, Localization.UiText.T("3 · Prüfen und importieren"));
        builder.CloseElement();
        builder.CloseElement();

        // Message and kind come from the last Report call.
        builder.OpenComponent<ToastMessage>(16);
        builder.AddComponentParameter(17, "Text", message);
        builder.AddComponentParameter(18, "Kind", error ? "error" : "info");
        builder.AddComponentParameter(19, "Revision", revision);
        builder.CloseComponent();

        // In a read-only workspace the user can still load and preview; only the commit button is
        // disabled and Commit returns early.
        if (Store.WorkspaceReadOnly)
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "support");
            builder.AddContent(22, Localization.UiText.T("Du hast Leserechte in diesem Workspace. Du kannst einen Import prüfen; zum Übernehmen werden Bearbeitungsrechte benötigt."));
            builder.CloseElement();
        }

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "import-workspace");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "import-source-column");
        builder.OpenElement(27, "fieldset");
        builder.AddAttribute(28, "class", "form-section import-source");
        builder.OpenElement(29, "legend");
        builder.AddContent(30, Localization.UiText.T("1 · Match laden"));
        builder.CloseElement();
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "import-fields");
        builder.AddContent(34, SourceSelector);
        builder.CloseElement();
        builder.OpenElement(36, "p");
        builder.AddAttribute(37, "class", "support");
        builder.AddContent(38, Localization.UiText.T("Als Zuschauer verbinden, aktuelle Spieler laden und CT/T den gewünschten Teams zuordnen. Es werden nur die empfangenen Spieler übernommen; weitere Kaderspieler werden nicht entfernt."));
        builder.CloseElement();
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "actions");
        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "class", snapshot is null ? "primary" : "");
        // Load resets both snapshot and plan before trying again, so pressing this also discards
        // an existing preview.
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        builder.OpenComponent<DorvidexIcon>(45);
        builder.AddComponentParameter(46, "Name", "download");
        builder.CloseComponent();
        builder.AddContent(47, Localization.UiText.T("Aktuelles CS2-Match laden"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The configuration step appears only after Load has accepted a snapshot, which also
        // guarantees that snapshot.Game is non-null for the null-forgiving accesses below.
        if (snapshot is not null)
        {
            builder.OpenElement(48, "section");
            builder.AddAttribute(49, "class", "form-section import-step import-options");
            builder.OpenElement(50, "h2");
            builder.AddContent(51, Localization.UiText.T("2 · Übernahme festlegen"));
            builder.CloseElement();
            builder.OpenElement(53, "p");
            builder.AddContent(54, snapshot.Game?.Map);
            builder.AddMarkupContent(55, " · ");
            // Shows the time the snapshot was received, converted to local time.
            builder.AddContent(56, snapshot.ReceivedAt?.ToLocalTime().ToString("HH:mm:ss"));
            builder.CloseElement();

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "import-fields");
            builder.OpenElement(60, "label");
            builder.AddContent(61, Localization.UiText.T("Übernahme"));
            builder.OpenElement(62, "select");
            builder.AddAttribute(63, "value", BindConverter.FormatValue(importTarget));
            // Changing the import mode drops the current plan, because the plan was prepared for a
            // specific target.
            builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { importTarget = value; Invalidate(); }, importTarget));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(65, "option");
            builder.AddAttribute(66, "value", "new");
            builder.AddContent(67, Localization.UiText.T("Neues Match und Kader"));
            builder.CloseElement();
            // One option per existing match from the library loaded in Load, with the value
            // "match:" followed by its id; Preview strips that prefix again.
            foreach (var match in library.Matches)
            {
                builder.OpenElement(68, "option");
                builder.AddAttribute(69, "value", "match:" + match.Id);
                builder.AddContent(70, Localization.UiText.F("{0} (vorhandenes Match)", match.Name));
                builder.CloseElement();
            }
            builder.OpenElement(71, "option");
            builder.AddAttribute(72, "value", "roster");
            builder.AddContent(73, Localization.UiText.T("Nur Kader"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "import-fields live-roster-assignments");

            builder.OpenElement(77, "section");
            builder.AddAttribute(78, "class", "live-roster-side");
            builder.AddAttribute(79, "aria-label", "CT");
            builder.AddMarkupContent(80, "<h3>CT</h3>");
            builder.OpenElement(81, "p");
            builder.AddAttribute(82, "class", "support");
            // Lists the CT players from the snapshot, using the SteamId when a player has no name.
            builder.AddContent(83, string.Join(", ", snapshot.Game!.Players.Where(p => p.Side == TeamSide.CounterTerrorists).Select(p => p.Name ?? p.SteamId)));
            builder.CloseElement();
            builder.OpenElement(85, "label");
            builder.AddContent(86, Localization.UiText.T("CT-Seite übernehmen in"));
            builder.OpenElement(87, "select");
            builder.AddAttribute(88, "value", BindConverter.FormatValue(ctTeam));
            // Changing the CT mapping also refreshes the suggested match name through
            // TeamsChanged.
            builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { ctTeam = value; TeamsChanged(); }, ctTeam));
            builder.SetUpdatesAttributeName("value");
            // The "from CS2" option is offered only when a CS2 team name was reported and accepted
            // by LiveRosterTeamName.
            if (CtGameName is { } ctGameName)
            {
                builder.OpenElement(90, "option");
                builder.AddAttribute(91, "value", GameTeamChoice);
                builder.AddContent(92, Localization.UiText.F("{0} (aus CS2)", ctGameName));
                builder.CloseElement();
            }
            builder.OpenElement(93, "option");
            // This option carries an empty value, which selects create mode; TeamId returns null
            // for it and the name input below appears.
            builder.AddAttribute(94, "value");
            builder.AddContent(95, Localization.UiText.T("Neues Team erstellen"));
            builder.CloseElement();
            foreach (var team in library.Teams)
            {
                builder.OpenElement(96, "option");
                // TeamChoice prefixes the id with "team:" so TeamId can tell existing teams from
                // the other choices.
                builder.AddAttribute(97, "value", TeamChoice(team.Id));
                builder.AddContent(98, team.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            // The name input is shown only in create mode, where ctName supplies the new team's
            // name.
            if (ctTeam == "")
            {
                builder.OpenElement(99, "label");
                builder.AddContent(100, Localization.UiText.T("Name des neuen CT-Teams"));
                builder.OpenElement(101, "input");
                builder.AddAttribute(102, "maxlength", "100");
                builder.AddAttribute(103, "value", BindConverter.FormatValue(ctName));
                // Bound on input rather than change, so the suggested match name follows every
                // keystroke.
                builder.AddAttribute(104, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => { ctName = value; TeamsChanged(); }, ctName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(106, "section");
            builder.AddAttribute(107, "class", "live-roster-side");
            builder.AddAttribute(108, "aria-label", "T");
            builder.AddMarkupContent(109, "<h3>T</h3>");
            builder.OpenElement(110, "p");
            builder.AddAttribute(111, "class", "support");
            // Lists the T players from the snapshot, using the SteamId when a player has no name.
            builder.AddContent(112, string.Join(", ", snapshot.Game!.Players.Where(p => p.Side == TeamSide.Terrorists).Select(p => p.Name ?? p.SteamId)));
            builder.CloseElement();
            builder.OpenElement(114, "label");
            builder.AddContent(115, Localization.UiText.T("T-Seite übernehmen in"));
            builder.OpenElement(116, "select");
            builder.AddAttribute(117, "value", BindConverter.FormatValue(tTeam));
            // Same mapping rules as the CT side, stored in tTeam and tName.
            builder.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { tTeam = value; TeamsChanged(); }, tTeam));
            builder.SetUpdatesAttributeName("value");
            if (TGameName is { } tGameName)
            {
                builder.OpenElement(119, "option");
                builder.AddAttribute(120, "value", GameTeamChoice);
                builder.AddContent(121, Localization.UiText.F("{0} (aus CS2)", tGameName));
                builder.CloseElement();
            }
            builder.OpenElement(122, "option");
            builder.AddAttribute(123, "value");
            builder.AddContent(124, Localization.UiText.T("Neues Team erstellen"));
            builder.CloseElement();
            foreach (var team in library.Teams)
            {
                builder.OpenElement(125, "option");
                builder.AddAttribute(126, "value", TeamChoice(team.Id));
                builder.AddContent(127, team.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            // The name input is shown only when the T side is in create mode.
            if (tTeam == "")
            {
                builder.OpenElement(128, "label");
                builder.AddContent(129, Localization.UiText.T("Name des neuen T-Teams"));
                builder.OpenElement(130, "input");
                builder.AddAttribute(131, "maxlength", "100");
                builder.AddAttribute(132, "value", BindConverter.FormatValue(tName));
                builder.AddAttribute(133, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => { tName = value; TeamsChanged(); }, tName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(135, "label");
            builder.AddAttribute(136, "class", "import-check");
            builder.OpenElement(137, "input");
            builder.AddAttribute(138, "type", "checkbox");
            builder.AddAttribute(139, "checked", BindConverter.FormatValue(overwriteNames));
            // Toggling the rename option invalidates the plan because it changes which player
            // names the import would write.
            builder.AddAttribute(140, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { overwriteNames = value; Invalidate(); }, overwriteNames));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(141, Localization.UiText.T("Vorhandene Spielernamen durch die CS2-Namen ersetzen"));
            builder.CloseElement();
            builder.OpenElement(143, "p");
            builder.AddAttribute(144, "class", "support");
            builder.AddContent(145, Localization.UiText.T("Vorhandene Bilder und Coach-Markierungen bleiben erhalten."));
            builder.CloseElement();

            // Match data can be edited only when a new match is to be created; for an existing
            // match or a roster-only import the draft is not passed to the store.
            if (importTarget == "new")
            {
                builder.OpenElement(146, "h3");
                builder.AddContent(147, Localization.UiText.T("Matchdaten"));
                builder.CloseElement();
                builder.OpenElement(149, "div");
                builder.AddAttribute(150, "class", "import-fields");
                builder.OpenElement(151, "label");
                builder.AddContent(152, Localization.UiText.T("Bezeichnung"));
                builder.OpenElement(153, "input");
                builder.AddAttribute(154, "maxlength", "200");
                // The 200-character limit matches the truncation in SuggestedMatchName.
                builder.AddAttribute(155, "value", BindConverter.FormatValue(matchDraft.Name));
                builder.AddAttribute(156, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => { matchDraft.Name = value; Invalidate(); }, matchDraft.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(158, "label");
                builder.AddContent(159, Localization.UiText.T("Mappool"));
                builder.OpenElement(160, "select");
                // An empty option value stands for no pool selected; ResetMatchDraft preselects
                // the pool only when the library holds exactly one.
                builder.AddAttribute(161, "value", BindConverter.FormatValue(matchDraft.MapPoolId));
                builder.AddAttribute(162, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { matchDraft.MapPoolId = value; Invalidate(); }, matchDraft.MapPoolId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(163, "option");
                builder.AddAttribute(164, "value");
                builder.AddContent(165, Localization.UiText.T("Mappool auswählen"));
                builder.CloseElement();
                foreach (var pool in library.MapPools)
                {
                    builder.OpenElement(166, "option");
                    builder.AddAttribute(167, "value", pool.Id);
                    builder.AddContent(168, pool.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(170, "label");
                builder.AddContent(171, Localization.UiText.T("Matchformat"));
                builder.OpenElement(172, "select");
                // Values 1, 3, 5 and 7 are series lengths, and 0 is the unselected placeholder.
                builder.AddAttribute(173, "value", BindConverter.FormatValue(matchDraft.BestOf));
                builder.AddAttribute(174, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => { matchDraft.BestOf = value; Invalidate(); }, matchDraft.BestOf));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(175, "option");
                builder.AddAttribute(176, "value", "0");
                builder.AddContent(177, Localization.UiText.T("Format auswählen"));
                builder.CloseElement();
                builder.OpenElement(178, "option");
                builder.AddAttribute(179, "value", "1");
                builder.AddContent(180, "BO1");
                builder.CloseElement();
                builder.OpenElement(181, "option");
                builder.AddAttribute(182, "value", "3");
                builder.AddContent(183, "BO3");
                builder.CloseElement();
                builder.OpenElement(184, "option");
                builder.AddAttribute(185, "value", "5");
                builder.AddContent(186, "BO5");
                builder.CloseElement();
                builder.OpenElement(187, "option");
                builder.AddAttribute(188, "value", "7");
                builder.AddContent(189, "BO7");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(191, "label");
                builder.AddAttribute(192, "class", "import-check");
                builder.OpenElement(193, "input");
                builder.AddAttribute(194, "type", "checkbox");
                builder.AddAttribute(195, "checked", BindConverter.FormatValue(includeCurrentMap));
                builder.AddAttribute(196, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { includeCurrentMap = value; Invalidate(); }, includeCurrentMap));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                // The checkbox is only sent to the store when the import mode is "new", as the
                // Preview call shows.
                builder.AddContent(197, Localization.UiText.F("Aktuelle Map als erste Map übernehmen: {0}", snapshot.Game?.Map));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(199, "p");
                builder.AddAttribute(200, "class", "support");
                builder.AddContent(201, Localization.UiText.T("CS2 liefert die aktuelle Map und gegebenenfalls das Serienformat. Die vollständige Spielreihenfolge, Veto, Ergebnisse und Startzeit werden nicht übernommen."));
                builder.CloseElement();
                // The picker edits matchDraft directly and reports changes through Invalidate, so
                // a competition change also discards the plan.
                builder.OpenComponent<MatchCompetitionPicker>(203);
                builder.AddComponentParameter(204, "Library", library);
                builder.AddComponentParameter(205, "Match", matchDraft);
                builder.AddComponentParameter(206, "Changed", EventCallback.Factory.Create(this, Invalidate));
                builder.CloseComponent();
            }
            else if (importTarget.StartsWith("match:", StringComparison.Ordinal))
            {
                builder.OpenElement(207, "p");
                builder.AddAttribute(208, "class", "support");
                builder.AddContent(209, Localization.UiText.T("Wähle die beiden Teams des vorhandenen Matches. Der Import ergänzt die Kader; Match-Einstellungen, Maps, Veto und Ergebnisse bleiben erhalten."));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(210, "p");
                builder.AddAttribute(211, "class", "support");
                builder.AddContent(212, Localization.UiText.T("Nur die Kader werden übernommen. Matches und Ergebnisse bleiben unverändert."));
                builder.CloseElement();
            }

            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "actions");
            builder.OpenElement(215, "button");
            builder.AddAttribute(216, "class", plan is null ? "primary" : "");
            // Preview always rebuilds the plan from the current inputs; the label only reflects
            // whether one already exists.
            builder.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Preview));
            builder.OpenComponent<DorvidexIcon>(218);
            builder.AddComponentParameter(219, "Name", "check");
            builder.CloseComponent();
            builder.AddContent(220, plan is null ? Localization.UiText.T("Weiter zur Importvorschau") : Localization.UiText.T("Vorschau aktualisieren"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Review step rendered from the prepared plan; nothing shown here has been saved yet.
        if (plan is not null)
        {
            builder.OpenElement(221, "section");
            builder.AddAttribute(222, "class", "form-section import-step import-review");
            builder.OpenElement(223, "h2");
            builder.AddContent(224, Localization.UiText.T("3 · Prüfen und importieren"));
            builder.CloseElement();
            // Match details appear only when the plan carries a match; in roster-only plans this
            // block is skipped.
            if (plan.Match is { } match)
            {
                builder.OpenElement(225, "p");
                builder.OpenElement(226, "strong");
                builder.AddContent(227, match.Name);
                builder.CloseElement();
                builder.AddMarkupContent(228, " · ");
                builder.AddContent(229, "BO" + match.BestOf.ToString());
                builder.AddMarkupContent(230, " · ");
                builder.AddContent(231, plan.ExistingMatch ? Localization.UiText.T("Vorhandenes Match") : Localization.UiText.T("Neues Match"));
                builder.CloseElement();
                builder.OpenElement(233, "p");
                builder.AddContent(234, Localization.UiText.T("Maps:"));
                builder.AddContent(235, " ");
                // Map ids are resolved against the loaded library. An unknown id is shown as the
                // raw id, and an empty list shows "Noch keine".
                builder.AddContent(236, match.MapIds.Count == 0
                    ? Localization.UiText.T("Noch keine")
                    : string.Join(" → ", match.MapIds.Select(id => library.Maps.Find(m => m.Id == id)?.Name ?? id)));
                builder.CloseElement();
                builder.OpenElement(238, "p");
                builder.AddContent(239, Localization.UiText.T(""));
                builder.AddContent(240, " ");
                // A missing start time falls back to "Nicht festgelegt"; the date format string
                // itself goes through localisation.
                builder.AddContent(241, match.StartsAt?.ToLocalTime().ToString(Localization.UiText.T("dd.MM.yyyy HH:mm zzz")) ?? Localization.UiText.T("Nicht festgelegt"));
                builder.CloseElement();
                builder.OpenElement(243, "p");
                builder.AddContent(244, Localization.UiText.T("Wettbewerb:"));
                builder.AddContent(245, " ");
                // A match without a competition id shows "Ohne Zuordnung" instead of asking the
                // catalog for a summary.
                builder.AddContent(246, match.CompetitionId is null ? Localization.UiText.T("Ohne Zuordnung") : CompetitionCatalog.Summary(library, match));
                builder.CloseElement();
            }

            builder.OpenElement(247, "div");
            builder.AddAttribute(248, "class", "import-fields");
            // Each plan team gets its own list filtered by TeamId. The first plan team is labelled
            // CT and every other team T.
            foreach (var team in plan.Teams)
            {
                builder.OpenElement(249, "section");
                builder.OpenElement(250, "h3");
                builder.AddContent(251, team.Name);
                builder.AddMarkupContent(252, " · ");
                builder.AddContent(253, team.Id == plan.Teams[0].Id ? "CT" : "T");
                builder.CloseElement();
                builder.OpenComponent<DataList<CastPlayer>>(255);
                builder.AddComponentParameter(256, "Items", plan.Players.Where(p => p.TeamId == team.Id));
                builder.AddComponentParameter(257, "Label", team.Name);
                // Search text concatenates name and SteamId, so a query can match either.
                builder.AddComponentParameter(258, "SearchText", new Func<CastPlayer, string>(p => p.Name + p.SteamId));
                builder.AddComponentParameter(259, "AlwaysShowSearch", true);
                // Row template for the data list; it uses its own builder, so its sequence numbers
                // are independent of the outer tree.
                builder.AddAttribute(260, "ChildContent", (RenderFragment<CastPlayer>)(player => child =>
                {
                    child.OpenElement(261, "div");
                    child.AddAttribute(262, "class", "player-summary");
                    child.OpenElement(263, "span");
                    child.AddContent(264, player.Name);
                    if (player.IsCoach)
                        child.AddMarkupContent(265, "<small>Coach</small>");
                    child.CloseElement();
                    child.OpenElement(266, "small");
                    child.AddContent(267, player.SteamId);
                    child.CloseElement();
                    child.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Notes from the plan are listed only when there are any.
            if (plan.Notes.Count > 0)
            {
                builder.OpenElement(268, "ul");
                foreach (var note in plan.Notes)
                {
                    builder.OpenElement(269, "li");
                    builder.AddContent(270, note);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(271, "div");
            builder.AddAttribute(272, "class", "actions");
            builder.OpenElement(273, "button");
            builder.AddAttribute(274, "class", "primary");
            // Disabled in read-only workspaces; Commit also checks this, so a click that gets
            // through still saves nothing.
            builder.AddAttribute(275, "disabled", Store.WorkspaceReadOnly);
            builder.AddAttribute(276, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Commit));
            builder.OpenComponent<DorvidexIcon>(277);
            builder.AddComponentParameter(278, "Name", "download");
            builder.CloseComponent();
            // Button text reflects whether the plan would also save a match.
            builder.AddContent(279, plan.Match is null ? Localization.UiText.T("Kader importieren") : Localization.UiText.T("Match und Kader importieren"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>Generates a stable internal select value for an existing team.</summary>
    private static string TeamChoice(string id) => "team:" + id;
    /// <summary>Extracts a team id from an internal select value, or null for create mode.</summary>
    private static string? TeamId(string choice) => choice.StartsWith("team:", StringComparison.Ordinal) ? choice[5..] : null;
    /// <summary>
    /// Recomputed from the snapshot on every read; null when there is no snapshot, no CT team name,
    /// or LiveRosterTeamName yields null.
    /// </summary>
    private string? CtGameName => CastLibraryStore.LiveRosterTeamName(snapshot?.Game?.Ct?.Name);
    private string? TGameName => CastLibraryStore.LiveRosterTeamName(snapshot?.Game?.T?.Name);

    /// <summary>Subscribes to library changes for the lifetime of the import workflow.</summary>
    protected override void OnInitialized()
    {
        // The directory is captured once; later workspace switches are detected by comparing
        // against this value.
        workspace = Store.DataDirectory;
        // Unsubscribed in Dispose.
        Store.Changed += Changed;
    }
    /// <summary>
    /// Store change handler. The work is queued through InvokeAsync so the state changes and
    /// re-render run on the component's dispatcher whatever thread raised the event.
    /// </summary>
    private void Changed()
    {
        if (!disposed) _ = InvokeAsync(() =>
        {
            // Any library change drops the plan, since it was prepared against earlier library
            // contents.
            plan = null;
            if (workspace != Store.DataDirectory)
                snapshot = null; // A workspace switch invalidates the loaded match.
            StateHasChanged();
        });
    }
    /// <summary>Discards a prepared import when matchup input changes.</summary>
    private void Invalidate() => plan = null;
    /// <summary>Derives the next suggested match name from the selected CT and T teams.</summary>
    private string SuggestedMatchName()
    {
        // Example: CT mapped to GameTeamChoice with CS2 name "Alpha" and T in create mode with an
        // empty name gives "Alpha – T".
        var value = Team(ctTeam, ctName, CtGameName, "CT") + " – " + Team(tTeam, tName, TGameName, "T");
        // Cut to at most 200 characters, the same limit as the match name input.
        return value[..Math.Min(200, value.Length)];
    }
    /// <summary>Resolves the display name of a team selection, falling back to the side label.</summary>
    private string Team(string choice, string? manual, string? game, string fallback)
    {
        // Picks the name source from the choice: the CS2 name for GameTeamChoice, the library
        // team's name for a "team:" choice (null if that id is no longer in the library), and the
        // typed name otherwise.
        var name = choice == GameTeamChoice ? game
            : TeamId(choice) is { } id ? library.Teams.Find(t => t.Id == id)?.Name
            : manual;
        // Whitespace-only names collapse to empty and therefore fall back to the side label.
        name = name?.Trim();
        return string.IsNullOrEmpty(name) ? fallback : name;
    }
    /// <summary>Updates the suggested match name and preserves a manual entry until it matches the old suggestion.</summary>
    private void TeamsChanged()
    {
        var suggestion = SuggestedMatchName();
        // The draft name is replaced only while it still equals the previous suggestion. Example:
        // the draft reads "Alpha – T", and choosing "Beta" for T changes it to "Alpha – Beta"; had
        // the user typed "Final", it would stay.
        if (matchDraft.Name == suggestedMatchName) matchDraft.Name = suggestion;
        suggestedMatchName = suggestion;
        Invalidate();
    }
    /// <summary>Creates a new match draft, taking the series format from CS2 when it is known.</summary>
    private void ResetMatchDraft()
    {
        // Must run after the team choices and names are set, because the suggestion is built from
        // them.
        suggestedMatchName = SuggestedMatchName();
        matchDraft = new()
        {
            Name = suggestedMatchName,
            BestOf = snapshot?.Game?.MatchesToWinSeries is >= 1 and <= 4 ? snapshot.Game.MatchesToWinSeries.Value * 2 - 1 : 0,
            MapPoolId = library.MapPools.Count == 1 ? library.MapPools[0].Id : null,
        };
        // Never take the current map by default; the user has to tick the checkbox.
        includeCurrentMap = false;
    }
    /// <summary>Preselects a team whose saved name matches the team name reported by CS2, ignoring case, else the recognised fallback team, else the CS2 name.</summary>
    private string InitialTeamChoice(string? gameName, string fallback)
    {
        // Without a CS2 name the choice from team recognition (or create mode) is kept.
        if (gameName == null) return fallback;
        // Saved names are trimmed and compared ignoring case. At most two hits are taken, which is
        // enough to tell a unique match from an ambiguous one.
        var matches = library.Teams.Where(t => t.Name.Trim().Equals(gameName, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        // A unique name match wins. Otherwise the fallback is kept, unless it is create mode, in
        // which case the CS2 name is used, since one is known here.
        return matches.Length == 1 ? TeamChoice(matches[0].Id) : fallback == "" ? GameTeamChoice : fallback;
    }
    private void SelectInitialTeams(GameState? game)
    {
        // Both sides start in create mode, so a side without a recognised team and without a CS2
        // name stays there.
        ctTeam = tTeam = "";
        var matched = TeamRecognition.Resolve(game, library);
        // Relational pattern on the enum: statuses ordered from Recognized through Manual count as
        // a usable recognition, and only then is the recognised team id used.
        if (matched?.Ct?.Status is >= TeamRecognitionStatus.Recognized and <= TeamRecognitionStatus.Manual)
            ctTeam = matched.Ct.TeamId is { } id ? TeamChoice(id) : "";
        if (matched?.T?.Status is >= TeamRecognitionStatus.Recognized and <= TeamRecognitionStatus.Manual)
            tTeam = matched.T.TeamId is { } id ? TeamChoice(id) : "";
        // Runs after recognition, so a unique saved-name match for the CS2 team name overrides the
        // recognised team.
        ctTeam = InitialTeamChoice(CtGameName, ctTeam);
        tTeam = InitialTeamChoice(TGameName, tTeam);
    }
    /// <summary>Returns the current snapshot while the local service is running, otherwise null.</summary>
    private LiveSnapshot? Current() => Runtime.ServiceStatus.State == LocalServiceState.Running
        ? Runtime.Snapshot : null;
    /// <summary>
    /// Every message bumps revision, including repeats of the same text.
    /// </summary>
    private void Report(string text, bool failed) { message = text; error = failed; revision++; }
    /// <summary>Loads a current CS2 snapshot and prepares initial team selections.</summary>
    private void Load()
    {
        // State is cleared first, so a failed load leaves the workflow at step 1 with no stale
        // snapshot or plan.
        plan = null;
        snapshot = null;
        try
        {
            // Never carry live data from another workspace.
            if (workspace != Store.DataDirectory)
                throw new InvalidDataException(Localization.UiText.T("Der Workspace wurde gewechselt. Import erneut öffnen."));
            // The library is reloaded before the snapshot is checked, so the team and match
            // options reflect current store contents.
            library = Store.Load();
            var current = Current();
            var game = current?.Game;
            // The snapshot is accepted only when all of these hold: the game is present, freshness
            // is Live, the player list is non-empty, and it was received at most 15 seconds ago. A
            // snapshot received 20 seconds earlier is rejected.
            if (game is null || current?.Freshness != DataFreshness.Live || game.Players.IsDefaultOrEmpty || current.ReceivedAt is not { } received || DateTimeOffset.UtcNow - received > TimeSpan.FromSeconds(15))
                throw new InvalidDataException(Localization.UiText.T("Keine aktuellen CS2-Kaderdaten vorhanden. Als Zuschauer verbinden und erneut laden."));
            snapshot = current;
            // Team selection reads the new snapshot through CtGameName and TGameName, so snapshot
            // must be assigned first.
            SelectInitialTeams(game);
            // The create-mode name inputs start with the CS2 names, so switching a side to create
            // mode proposes the reported name.
            ctName = CtGameName ?? "";
            tName = TGameName ?? "";
            // Called last because the suggested match name depends on the team choices and names
            // set above.
            ResetMatchDraft();
            Report(Localization.UiText.T("CS2-Match geladen. Teams und Matchdaten prüfen und Importvorschau erstellen."), false);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { Report(ex.Message, true); }
    }
    /// <summary>Prepares a review draft without persisting immediately.</summary>
    private void Preview()
    {
        // The old plan is dropped before preparing, so a failed preview leaves no plan to commit.
        plan = null;
        try
        {
            // Prepare against the exact root and snapshot loaded for this user action.
            Store.InWorkspace(workspace, () =>
            {
                // Passes both the runtime's current snapshot and the one loaded in Load. The
                // null-forgiving snapshot relies on the Preview button being rendered only after a
                // successful load.
                plan = Store.PrepareLiveRosterImport(Current(), TeamId(ctTeam), ctName, TeamId(tTeam), tName, overwriteNames, snapshot!,
                    ctTeam == GameTeamChoice, tTeam == GameTeamChoice, importTarget == "new" ? matchDraft : null, importTarget.StartsWith("match:", StringComparison.Ordinal) ? importTarget[6..] : null, importTarget == "new" && includeCurrentMap);
                // The callback's result is not used; the plan is captured through the closure.
                return true;
            });
            Report(Localization.UiText.T("Vorschau erstellt. Es wurden noch keine Daten gespeichert."), false);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { Report(ex.Message, true); }
    }
    /// <summary>Saves the prepared roster import and discards the loaded snapshot afterwards.</summary>
    private void Commit()
    {
        // Without a plan, or in a read-only workspace, nothing is saved.
        if (plan is null || Store.WorkspaceReadOnly) return;
        try
        {
            // Captured before the commit because the plan is cleared afterwards and the success
            // message depends on it.
            var createdMatch = plan.Match is not null;
            Store.CommitLiveRosterImport(plan, Current());
            // After a successful save both plan and snapshot are cleared, returning the workflow
            // to step 1, so the same snapshot cannot be imported twice.
            plan = null;
            snapshot = null;
            Report(createdMatch
                ? Localization.UiText.T("Match und Kader importiert. Das Match kann jetzt in der Matchliste aktiviert oder bearbeitet werden.")
                : Localization.UiText.T("Kader importiert. Vorhandene weitere Spieler bleiben erhalten."), false);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // On failure only the plan is dropped; the snapshot stays, so the user can preview
            // again without reloading.
            plan = null;
            Report(ex.Message, true);
        }
    }
    /// <summary>
    /// The flag stops Changed from queueing further renders, and unsubscribing removes the store's
    /// reference to this component.
    /// </summary>
    public void Dispose() { disposed = true; Store.Changed -= Changed; }
}
