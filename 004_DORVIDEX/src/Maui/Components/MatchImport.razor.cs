/*
 * Runs a three-step match import wizard, building its markup by hand in a render tree. Step one
 * fetches a match from the online import service and downloads every team logo and player image.
 * Step two picks the map pool, format and options. Step three shows a preview plan from the store
 * and commits it to the local library. The fields `source` and `plan` decide which steps render:
 * any option change clears `plan` through `Invalidate`, and any source or input change clears both
 * through `ResetSource`. Every operation, and every `Store.Changed` event, first checks that the
 * workspace captured at start-up is still current.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DORVIDEX.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;
using UiText = DORVIDEX.Localization.UiText;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Blazor component with no Razor markup: all UI comes from `BuildRenderTree` and its region
/// helpers, and all state lives in the private fields below.
/// </summary>
public class MatchImport : LocalizedComponent, IDisposable
{
    /// <summary>
    /// Redirects are not followed and the client has no timeout of its own, so image downloads end
    /// only through the cancellation tokens built in `Fetch`. The component owns this client:
    /// `Dispose` releases it.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Token source of the fetch in progress. The cancel button is offered only while this is set,
    /// and `Fetch` clears it only if it still holds that fetch's own instance.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// True while `Fetch` runs. It disables the source fieldset, hides options and review, and
    /// makes `Preview`, `Commit` and a second `Fetch` return early.
    /// </summary>
    private bool busy;
    private bool disposed;
    private bool includeMaps;
    private bool overwritePlayers;
    /// <summary>
    /// When set, the toast shows "error" whatever `messageKind` holds. Only a successful `Preview`
    /// or `Commit` clears it again.
    /// </summary>
    private bool hasError;
    private string provider = "faceit";
    private string input = "";
    private string poolId = "";
    /// <summary>
    /// 0 matches the "choose format" option and means no format was picked. The value goes
    /// unchanged to `PrepareImport`.
    /// </summary>
    private int bestOf;
    /// <summary>
    /// Bumped on every assignment to `message` and passed to the toast as `Revision`, so assigning
    /// the same text twice still changes a parameter.
    /// </summary>
    private long messageRevision;
    private string? messageValue;
    /// <summary>
    /// Starts as "info". In the code shown, only a successful `Commit` changes it, setting it to
    /// "success".
    /// </summary>
    private string messageKind = "info";
    private string progress = "";
    private ImportedMatch? source;
    private MatchImportPlan? plan;
    private List<CastMapPool> pools = [];
    /// <summary>
    /// Library from the latest `ReloadPools`, handed to the competition picker as context.
    /// </summary>
    private CastLibrary competitionLibrary = new();
    /// <summary>
    /// Scratch match that the competition picker edits. `Preview` passes it to `PrepareImport`, and
    /// the picker's `Changed` callback invalidates the plan.
    /// </summary>
    private CastMatch competitionDraft = new();
    /// <summary>
    /// Notes from one fetch, filled by image failures and the match-state check. `ResetSource` and
    /// each new `Fetch` empty it.
    /// </summary>
    private readonly List<string> warnings = [];
    /// <summary>
    /// Data directory at initialisation. `CurrentWorkspace` compares it with the store's current
    /// directory to notice a workspace switch.
    /// </summary>
    private string workspaceDirectory = "";
    private ElementReference optionsHeading;
    private ElementReference reviewHeading;
    /// <summary>
    /// One-shot request to move focus after the next render. `Preview` sets "review" and
    /// `OnAfterRenderAsync` consumes it.
    /// </summary>
    private string? focusStep;

    [Inject] private CloudMatchImportService Imports { get; set; } = default!;
    [Inject] private CastLibraryStore Store { get; set; } = default!;

    /// <summary>
    /// Reloads the library on every read. A match counts as present when its FACEIT id matches
    /// ignoring case, or when both DACHCS ids are equal and the source's id is not null. Example:
    /// source id "ABC" matches a stored "abc".
    /// </summary>
    private bool ExistingMatch => source != null && Store.Load().Matches.Any(m =>
        string.Equals(m.FaceitId, source.FaceitId, StringComparison.OrdinalIgnoreCase) ||
        (source.DachcsId != null && m.DachcsId == source.DachcsId));

    /// <summary>
    /// Wraps `messageValue` so that every assignment, including clearing it to null, also raises
    /// the revision passed to the toast.
    /// </summary>
    private string message
    {
        get => messageValue!;
        set
        {
            messageValue = value;
            messageRevision++;
        }
    }

    /// <summary>
    /// Top-level layout. Sequence numbers here are fixed literals, and each helper opens its own
    /// region, so the helpers number their content from 0 without clashing with this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "match-import");
        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", UiText.T("Match importieren"));
        builder.AddComponentParameter(4, "Description", UiText.T("Match laden, Übernahme prüfen und anschließend im aktuellen Workspace speichern."));
        builder.CloseComponent();
        // The live provider replaces the whole wizard. The toast, the read-only note and the
        // import workspace are then not rendered at all.
        if (provider == "live")
        {
            builder.OpenComponent<LiveRosterImport>(5);
            // Passes the source dropdown in as a fragment, so the user can switch away from the
            // live view. Choosing another provider there also runs `ResetSource`.
            builder.AddComponentParameter(6, "SourceSelector", (RenderFragment)(selector => SourceField(selector, 7)));
            builder.CloseComponent();
        }
        else
        {
            Steps(builder, 8);
            builder.OpenComponent<ToastMessage>(9);
            builder.AddComponentParameter(10, "Text", message);
            builder.AddComponentParameter(11, "Revision", messageRevision);
            builder.AddComponentParameter(12, "Kind", hasError ? "error" : messageKind);
            builder.CloseComponent();
            // A read-only workspace still allows fetching and previewing. `Commit` stays disabled
            // and also checks the flag itself.
            if (Store.WorkspaceReadOnly)
                Support(builder, 13, UiText.T("Du hast Leserechte in diesem Workspace. Du kannst einen Import prüfen; zum Übernehmen werden Bearbeitungsrechte benötigt."));
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "import-workspace");
            SourceColumn(builder, 16);
            // While busy, the options and review sections are hidden. The cancel action appears
            // only while a token source is pending.
            if (busy)
            {
                builder.OpenComponent<OperationProgress>(17);
                builder.AddComponentParameter(18, "Label", progress);
                if (pending != null)
                    builder.AddComponentParameter(19, "Cancel", EventCallback.Factory.Create(this, Cancel));
                builder.CloseComponent();
            }
            // Options appear only after a fetch succeeded. The review appears once a preview plan
            // exists.
            if (source != null && !busy)
            {
                Options(builder, 20);
                if (plan != null) Review(builder, 21);
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void Steps(RenderTreeBuilder builder, int sequence)
    {
        // Derives each step's state from `source` and `plan`. Example: with a source fetched and
        // no plan, step 1 is "complete", step 2 is "current" and step 3 has no class.
        var loading = source is null;
        var choosing = source is not null && plan is null;
        var reviewing = plan is not null;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "ol");
        builder.AddAttribute(1, "class", "import-steps");
        builder.AddAttribute(2, "aria-label", UiText.T(""));
        Step(builder, 3, loading ? "current" : "complete", loading, UiText.T("1 · Match laden"));
        Step(builder, 4, choosing ? "current" : reviewing ? "complete" : "", choosing, UiText.T("2 · Übernahme festlegen"));
        Step(builder, 5, reviewing ? "current" : "", reviewing, UiText.T("3 · Prüfen und importieren"));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A null `aria-current` value makes Blazor leave the attribute out, so only the current step
    /// is marked.
    /// </summary>
    private static void Step(RenderTreeBuilder builder, int sequence, string state, bool current, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", state);
        builder.AddAttribute(2, "aria-current", current ? "step" : null);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Provider dropdown, shared by the source column and the live roster view. A different
    /// provider makes the fetched data meaningless, so the change clears it.
    /// </summary>
    private void SourceField(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, UiText.T("Quelle"));
        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "disabled", busy);
        builder.AddAttribute(4, "value", provider);
        builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder<string>(this, value =>
        {
            provider = value;
            ResetSource();
        }, provider));
        // Tells the binder that this handler updates `value`, so Blazor keeps the rendered
        // attribute in step with the field.
        builder.SetUpdatesAttributeName("value");
        Option(builder, 6, "dachcs", "DACHCS");
        Option(builder, 7, "faceit", "FACEIT");
        Option(builder, 8, "live", UiText.T("Laufendes CS2-Match"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Source step: provider, match id input, the fetch button and hints. The fieldset and
    /// everything in it is disabled while a fetch runs.
    /// </summary>
    private void SourceColumn(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "import-source-column");
        builder.OpenElement(2, "fieldset");
        builder.AddAttribute(3, "class", "form-section import-source");
        builder.AddAttribute(4, "disabled", busy);
        builder.AddAttribute(5, "aria-busy", busy);
        builder.OpenElement(6, "legend");
        builder.AddContent(7, UiText.T("1 · Match laden"));
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "import-fields");
        SourceField(builder, 10);
        builder.OpenElement(11, "label");
        // The id label follows the provider. The live provider never reaches this code because the
        // whole wizard is skipped.
        builder.AddContent(12, provider == "dachcs" ? "DACHCS-Match-ID" : UiText.T("FACEIT-Match-ID oder Room-URL"));
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "value", input);
        builder.AddAttribute(15, "oninput", EventCallback.Factory.CreateBinder<string>(this, value =>
        {
            input = value;
            // Fires on every keystroke, so any edit to the id throws away the fetched match and
            // any plan.
            ResetSource();
        }, input));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        Support(builder, 16, UiText.T("Matchdaten werden über den dorviDex-Onlinedienst geladen. Dafür ist eine Internetverbindung erforderlich; bereits importierte Matches bleiben offline verfügbar."));
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "actions");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", source == null ? "primary" : "");
        // Blank input disables the button, and `Fetch` checks the same condition again before
        // doing anything.
        builder.AddAttribute(21, "disabled", string.IsNullOrWhiteSpace(input));
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Fetch));
        Icon(builder, 23, "download");
        builder.AddContent(24, UiText.T("Match laden"));
        builder.CloseElement();
        builder.CloseElement();
        if (string.IsNullOrWhiteSpace(input))
            Support(builder, 25, UiText.T("Gib die Match-ID oder die passende Match-URL ein."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Step 2. For a match already in the library, the pool, format, map order and competition
    /// controls are hidden, and only the player-overwrite option stays.
    /// </summary>
    private void Options(RenderTreeBuilder builder, int sequence)
    {
        var current = source!;
        var existing = ExistingMatch;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "form-section import-step import-options");
        builder.OpenElement(2, "h2");
        builder.AddAttribute(3, "tabindex", "-1");
        builder.AddElementReferenceCapture(4, value => optionsHeading = value);
        builder.AddContent(5, UiText.T("2 · Übernahme festlegen"));
        builder.CloseElement();
        builder.OpenElement(6, "h2");
        // Expects the fetched match to carry at least two teams. `Teams[0]` and `Teams[1]` throw
        // otherwise.
        builder.AddContent(7, current.Teams[0].Name);
        builder.AddContent(8, " – ");
        builder.AddContent(9, current.Teams[1].Name);
        builder.CloseElement();
        builder.OpenElement(10, "p");
        builder.AddContent(11, current.Competition);
        builder.CloseElement();
        builder.OpenElement(12, "p");
        builder.AddContent(13, UiText.T("Gelieferte Maps:"));
        builder.AddContent(14, " ");
        // Maps are joined in delivered order. Example: ["Mirage","Nuke"] shows as "Mirage → Nuke".
        builder.AddContent(15, current.Maps.Length == 0 ? UiText.T("Noch keine") : string.Join(" → ", current.Maps));
        builder.CloseElement();
        Support(builder, 16, UiText.T("Nur ausdrücklich gelieferte Map-Picks werden angeboten. Bei fehlender Mapliste die Maps lokal verwalten. Pick-Teams, Bans und Ergebnisse werden nicht geraten."));
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "import-fields");
        if (!existing)
        {
            builder.OpenElement(19, "label");
            builder.AddContent(20, UiText.T("Mappool"));
            builder.OpenElement(21, "select");
            builder.AddAttribute(22, "value", poolId);
            // Changing the pool discards the existing plan, so the preview must be built again.
            builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder<string>(this, value =>
            {
                poolId = value;
                Invalidate();
            }, poolId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(24, "option");
            builder.AddAttribute(25, "value");
            builder.AddContent(26, UiText.T("Mappool auswählen"));
            builder.CloseElement();
            foreach (var pool in pools)
                Option(builder, 27, pool.Id, pool.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(28, "label");
            builder.AddContent(29, UiText.T("Matchformat"));
            builder.OpenElement(30, "select");
            // The select holds strings, so the int is formatted for display and parsed back by the
            // `int` binder.
            builder.AddAttribute(31, "value", BindConverter.FormatValue(bestOf));
            builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder<int>(this, value =>
            {
                bestOf = value;
                Invalidate();
            }, bestOf));
            builder.SetUpdatesAttributeName("value");
            Option(builder, 33, "0", UiText.T("Format auswählen"));
            Option(builder, 34, "1", "BO1");
            Option(builder, 35, "3", "BO3");
            Option(builder, 36, "5", "BO5");
            Option(builder, 37, "7", "BO7");
            builder.CloseElement();
            builder.CloseElement();
            Check(builder, 38, includeMaps, value => includeMaps = value, UiText.T("Gelieferte Maps als Spielreihenfolge übernehmen"));
        }
        // Shown for both new and existing matches, because a re-import still updates rosters.
        Check(builder, 39, overwritePlayers, value => overwritePlayers = value, UiText.T("Vorhandene Spielernamen und Spielerbilder überschreiben"));
        builder.CloseElement();
        Support(builder, 40, UiText.T("Überschreiben verwendet die gelieferten Namen und erfolgreich geladenen Bilder. Ohne neues Bild bleibt das vorhandene erhalten. Coach-Markierungen bleiben bestehen und können in der Vorschau geändert werden."));
        if (!existing)
        {
            builder.OpenComponent<MatchCompetitionPicker>(41);
            builder.AddComponentParameter(42, "Library", competitionLibrary);
            builder.AddComponentParameter(43, "Match", competitionDraft);
            builder.AddComponentParameter(44, "Changed", EventCallback.Factory.Create(this, Invalidate));
            builder.CloseComponent();
        }
        else
        {
            Paragraph(builder, 45, UiText.T("Dieses Match ist bereits vorhanden. Der erneute Import ergänzt die Kader. Match-Einstellungen, Maps, Veto und Ergebnisse bleiben erhalten. Maps bei Bedarf über die Match-Aktualisierung übernehmen."));
        }
        // Notice for a source format outside 1, 3, 5 and 7 (for example BO2): the user must pick a
        // format, and the source's value is not mapped to another one.
        if (!existing && current.BestOf is not (1 or 3 or 5 or 7))
            Paragraph(builder, 46, UiText.T("Die Quelle liefert kein von dorviDex unterstütztes Format. Format ausdrücklich auswählen; BO2 wird nicht automatisch in BO3 umgewandelt."));
        foreach (var warning in warnings)
            Support(builder, 47, warning);
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "actions");
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "class", plan == null ? "primary" : "");
        // The label switches to "update preview" once a plan exists, and `Preview` rebuilds it.
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Preview));
        Icon(builder, 53, "check");
        builder.AddContent(54, plan == null ? UiText.T("Weiter zur Importvorschau") : UiText.T("Vorschau aktualisieren"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Step 3: summary, notes and a searchable roster. The coach checkbox writes straight into the
    /// `CastPlayer` objects of the current plan without invalidating it, so those choices stay in
    /// the same plan instance that `Commit` receives.
    /// </summary>
    private void Review(RenderTreeBuilder builder, int sequence)
    {
        var review = plan!;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "form-section import-step import-review");
        builder.OpenElement(2, "h2");
        builder.AddAttribute(3, "tabindex", "-1");
        builder.AddElementReferenceCapture(4, value => reviewHeading = value);
        builder.AddContent(5, UiText.T("3 · Prüfen und importieren"));
        builder.CloseElement();
        builder.OpenElement(6, "p");
        builder.OpenElement(7, "strong");
        builder.AddContent(8, review.Match.Name);
        builder.CloseElement();
        builder.AddContent(9, " · ");
        builder.AddContent(10, "BO" + review.Match.BestOf);
        builder.AddContent(11, " · ");
        // Counts every player in the plan, coaches included, as the label that follows says.
        builder.AddContent(12, review.Players.Count());
        builder.AddContent(13, " ");
        builder.AddContent(14, UiText.T("Spieler und Coaches"));
        builder.CloseElement();
        builder.OpenElement(15, "p");
        builder.AddContent(16, UiText.T(""));
        builder.AddContent(17, " ");
        // Shows the start time in local time using a localized pattern. A null start shows "not
        // set".
        builder.AddContent(18, review.Match.StartsAt?.ToLocalTime().ToString(UiText.T("dd.MM.yyyy HH:mm zzz")) ?? UiText.T("Nicht festgelegt"));
        builder.CloseElement();
        builder.OpenElement(19, "p");
        builder.AddContent(20, UiText.T("Wettbewerb:"));
        builder.AddContent(21, " ");
        // A summary is asked for only when the plan assigns a competition, and it is built against
        // the plan's `After` library.
        builder.AddContent(22, review.Match.CompetitionId == null ? UiText.T("Ohne Zuordnung") : CompetitionCatalog.Summary(review.After, review.Match));
        builder.CloseElement();
        Support(builder, 23, UiText.T("Enthält auch zusätzliche Mitglieder der FACEIT-Teams, die nicht am Match teilnehmen müssen. Coaches hier markieren; vorhandene Coach-Markierungen bleiben erhalten. Coaches werden gespeichert, aber vom HUD ausgeschlossen."));
        foreach (var note in review.Notes)
            Paragraph(builder, 24, note);
        builder.OpenComponent<DataList<CastPlayer>>(25);
        builder.AddComponentParameter(26, "Items", review.Players);
        builder.AddComponentParameter(27, "Label", UiText.T("Kader nach dem Import"));
        builder.AddComponentParameter(28, "SearchText", new Func<CastPlayer, string>(p => p.Name + p.SteamId));
        builder.AddComponentParameter(29, "SortText", new Func<CastPlayer, string>(p => p.Name));
        builder.AddComponentParameter(30, "AlwaysShowSearch", true);
        builder.AddComponentParameter(31, "ChildContent", (RenderFragment<CastPlayer>)(player => row =>
        {
            row.OpenElement(0, "div");
            row.AddAttribute(1, "class", "player-summary");
            row.OpenElement(2, "span");
            row.AddContent(3, player.Name);
            row.AddContent(4, " · ");
            // Looks up the player's team in the plan. `First` throws if a player's `TeamId`
            // matches no team in `review.Teams`.
            row.AddContent(5, review.Teams.First(t => t.Id == player.TeamId).Name);
            row.CloseElement();
            row.OpenElement(6, "small");
            row.AddContent(7, player.SteamId);
            row.CloseElement();
            row.OpenElement(8, "label");
            row.OpenElement(9, "input");
            row.AddAttribute(10, "type", "checkbox");
            row.AddAttribute(11, "aria-label", UiText.F("{0} als Coach markieren", player.Name));
            row.AddAttribute(12, "checked", BindConverter.FormatValue(player.IsCoach));
            row.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder<bool>(this, value => player.IsCoach = value, player.IsCoach));
            row.SetUpdatesAttributeName("checked");
            row.CloseElement();
            row.AddContent(14, "Coach");
            row.CloseElement();
            row.CloseElement();
        }));
        builder.CloseComponent();
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "actions");
        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "class", "primary");
        // Disabled in read-only workspaces. `Commit` also returns early there.
        builder.AddAttribute(36, "disabled", Store.WorkspaceReadOnly);
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Commit));
        Icon(builder, 38, "download");
        builder.AddContent(39, UiText.T("Match und Kader importieren"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared checkbox helper. After the setter runs, the plan is always invalidated, so no option
    /// can change without a new preview.
    /// </summary>
    private void Check(RenderTreeBuilder builder, int sequence, bool value, Action<bool> set, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "import-check");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder<bool>(this, changed =>
        {
            set(changed);
            Invalidate();
        }, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(6, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one `&lt;option&gt;` inside its own region, so repeated calls in a loop reuse the
    /// same sequence number.
    /// </summary>
    private static void Option(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", value);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Hint paragraph with the "support" class. Used for notes, warnings and the read-only notice.
    /// </summary>
    private static void Support(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "support");
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void Paragraph(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddContent(1, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps the icon component in a region, so each caller needs only one sequence number.
    /// </summary>
    private static void Icon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DorvidexIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Reads and clears `focusStep` first, so focus moves at most once for each request. If
    /// `focusStep` holds anything other than "review", the options heading is focused.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var step = focusStep;
        focusStep = null;
        if (step is null || disposed) return;
        // A lost JS connection during focus is ignored, because focus only helps the user and
        // there is nothing left to render into.
        try { await (step == "review" ? reviewHeading : optionsHeading).FocusAsync(); }
        catch (JSDisconnectedException) { }
    }

    /// <summary>
    /// False after disposal or once the store points at another data directory. Compared ignoring
    /// case.
    /// </summary>
    private bool CurrentWorkspace => !disposed && string.Equals(workspaceDirectory, Store.DataDirectory, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fixes the workspace first, then loads pools, then subscribes to store changes.
    /// </summary>
    protected override void OnInitialized()
    {
        workspaceDirectory = Store.DataDirectory;
        ReloadPools();
        Store.Changed += Changed;
    }

    /// <summary>
    /// Store events may arrive off the renderer's context, so the work is moved there with
    /// `InvokeAsync`. After a workspace switch the fetch is cancelled and fetched data is dropped.
    /// Otherwise pools are reloaded and the view redrawn.
    /// </summary>
    private void Changed()
    {
        if (disposed) return;
        _ = InvokeAsync(() =>
        {
            if (!CurrentWorkspace)
            {
                pending?.Cancel();
                source = null;
                plan = null;
                return;
            }
            ReloadPools();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Sets `competitionLibrary` and `pools` from a single load, so both come from the same
    /// snapshot. On a listed failure both keep their previous values and an error toast is shown.
    /// </summary>
    private void ReloadPools()
    {
        try { pools = (competitionLibrary = Store.Load()).MapPools; }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
        {
            hasError = true;
            message = UiText.T("Mappools und Wettbewerbe konnten nicht geladen werden.");
        }
    }

    /// <summary>
    /// Drops only the preview and keeps the fetched source.
    /// </summary>
    private void Invalidate() => plan = null;
    /// <summary>
    /// Clears everything derived from provider and input, including warnings and the toast text.
    /// </summary>
    private void ResetSource()
    {
        source = null;
        plan = null;
        warnings.Clear();
        message = null!;
    }
    /// <summary>
    /// Only signals the token. `Fetch` notices the cancellation and clears `busy` in its `finally`
    /// block.
    /// </summary>
    private void Cancel() => pending?.Cancel();

    /// <summary>
    /// Fetches the match, then downloads images one after another: for each team the logo first,
    /// then each player. Only after everything finishes, and only if the fetch was not cancelled
    /// and the workspace did not change, is `source` replaced.
    /// </summary>
    private async Task Fetch()
    {
        if (!CurrentWorkspace || string.IsNullOrWhiteSpace(input) || busy) return;
        // A new token source for each fetch. `pending` points at it so the cancel button and a
        // workspace switch can stop this fetch.
        var cancel = new CancellationTokenSource();
        pending = cancel;
        busy = true;
        progress = UiText.T("Lade Match- und Teamdaten …");
        plan = null;
        message = null!;
        warnings.Clear();

        // Called before each image. It turns a user cancel or a workspace switch into
        // `OperationCanceledException`, which ends the whole fetch.
        void EnsureCurrent()
        {
            cancel.Token.ThrowIfCancellationRequested();
            if (!CurrentWorkspace) throw new OperationCanceledException();
        }

        try
        {
            // One two-minute budget, linked to the user's token, covers all images together. Once
            // it expires, remaining images are skipped and come back null.
            var images = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
            images.CancelAfter(TimeSpan.FromMinutes(2));
            var client = new MatchImportClient(http);
            // Returns null when the image budget has run out. A cancellation caused by the budget
            // rather than the user also yields null without a warning, so the match still imports
            // without that image.
            async Task<string?> LoadImage(string? url, string name)
            {
                EnsureCurrent();
                if (images.IsCancellationRequested) return null;
                try { return await Image(client, url, name, images.Token); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                {
                    return null;
                }
            }
            // The match request itself uses only the user's token, not the image budget.
            var imported = await Imports.FetchAsync(new FetchMatchImportRequest(provider, input), cancel.Token);
            var teams = new List<ImportTeam>();
            foreach (var team in imported.Teams)
            {
                var logo = await LoadImage(team.Image, team.Name);
                var players = new List<ImportPlayer>();
                foreach (var player in team.Players)
                    players.Add(player with { Image = await LoadImage(player.Image, player.Name) });
                teams.Add(team with { Image = logo, Players = players.ToArray() });
            }
            // After a cancel or workspace switch the downloaded data is thrown away, and nothing
            // is stored in `source`.
            if (cancel.IsCancellationRequested || !CurrentWorkspace) return;
            source = imported with { Teams = teams.ToArray() };
            // States are upper-cased before comparing. Example: "ongoing" gets the warning,
            // "finished" does not. Inserting at index 0 puts this warning ahead of any image
            // warnings.
            var state = source.State.ToUpperInvariant();
            if (state is not ("COMPLETE" or "FINISHED" or "CONCLUDED" or "CLOSED" or "CANCELLED" or "PAUSED"))
                warnings.Insert(0, UiText.T("Holt das Match auf FACEIT ab. Starte den dorviDex-Import, sobald der Lobby-Countdown die finale Map sichtbar macht, damit kein Zufallsveto gesichert wird."));
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested || !CurrentWorkspace)
        {
            // Reached only through a user cancel or a workspace switch. It shows an info-kind
            // notice, not an error.
            message = UiText.T("Match- und Teamdaten konnten nicht vollständig geladen werden.");
        }
        catch (Exception ex) when (ex is InvalidDataException or TimeoutException or InvalidOperationException or HttpRequestException or ArgumentException or IOException or UnauthorizedAccessException or JsonException)
        {
            hasError = true;
            // For these four exception types the exception's own message is shown. Network, I/O
            // and JSON failures get a generic text.
            message = ex is InvalidDataException or TimeoutException or InvalidOperationException or ArgumentException
                ? ex.Message
                : UiText.T("Match- und Teamdaten konnten nicht vollständig geladen werden.");
        }
        finally
        {
            // Clears `pending` only if no newer fetch replaced it. `busy` is left alone once the
            // component is disposed.
            if (ReferenceEquals(pending, cancel)) pending = null;
            if (!disposed) busy = false;
        }
    }

    /// <summary>
    /// Downloads one image through the client, which also gets the store. A cancellation while the
    /// token is still live counts as a timeout, gets a warning and returns null. A cancellation
    /// through the token itself propagates to `LoadImage`.
    /// </summary>
    private async Task<string?> Image(MatchImportClient client, string? url, string name, CancellationToken cancel)
    {
        try { return await client.ImageAsync(url, Store, cancel); }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            warnings.Add(UiText.F("{0}: Bilddownload hat das Zeitlimit überschritten.", name));
            return null;
        }
        catch (Exception ex) when (ex is InvalidDataException or HttpRequestException or IOException or UnauthorizedAccessException)
        {
            // Unreachable or unsupported images become a warning naming the team or player. The
            // import continues without the image.
            warnings.Add(UiText.F("{0}: Bild nicht übernommen (nicht erreichbar oder kein unterstütztes PNG/JPEG bis 4 MB).", name));
            return null;
        }
    }

    /// <summary>
    /// Clears the plan before building it, so a failed preview leaves no stale plan on screen.
    /// </summary>
    private void Preview()
    {
        if (!CurrentWorkspace || source is null || busy) return;
        plan = null;
        try
        {
            plan = Store.PrepareImport(source, poolId, bestOf, includeMaps, overwritePlayers, competitionDraft);
            message = null!;
            hasError = false;
            // Asks `OnAfterRenderAsync` to focus the review heading after the next render.
            focusStep = "review";
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
        {
            hasError = true;
            // A validation message from `InvalidDataException` is shown as is. Other listed
            // failures get a generic text.
            message = ex is InvalidDataException ? ex.Message : UiText.T("Vorschau konnte nicht erstellt werden.");
        }
    }

    /// <summary>
    /// Saves the current plan. On success it returns to step 1 with the input kept. On failure it
    /// drops the plan, so the user must preview again before retrying.
    /// </summary>
    private void Commit()
    {
        if (plan is null || !CurrentWorkspace || Store.WorkspaceReadOnly || busy) return;
        try
        {
            Store.CommitImport(plan);
            hasError = false;
            messageKind = "success";
            message = UiText.T("Match und Kader importiert. Das Match kann jetzt in der Matchliste aktiviert oder bearbeitet werden.");
            source = null;
            plan = null;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
        {
            hasError = true;
            message = ex is InvalidDataException ? ex.Message : UiText.T("Import konnte nicht gespeichert werden.");
            plan = null;
        }
    }

    /// <summary>
    /// Sets `disposed` first so that late store events and pending renders return early. It then
    /// unsubscribes, cancels a running fetch and disposes the owned HTTP client.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        Store.Changed -= Changed;
        pending?.Cancel();
        http.Dispose();
    }
}
