/*
 * Renders a drill-down browser for competitions, their seasons and nested sections, with a tab for
 * the matches assigned at the current level. Three nullable ids (competition, season, section)
 * hold the current path. Navigation methods change them and request focus on the heading, and the
 * render tree reads every view from an in-memory library snapshot. The snapshot comes from the
 * store in Reload, which runs at start-up, after each successful change made through Act, and
 * whenever the store raises Changed. Reload also drops any part of the path that no longer exists.
 * Deletes take two steps: a captured action first, then a confirmation.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using System.Text.Json;
using System.Linq;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Subscribes to the store's Changed event in OnInitialized and unsubscribes in Dispose, so the
/// component must be disposed to stop receiving reloads.
/// </summary>
public class CompetitionManagement : LocalizedComponent, IDisposable
{
    [Inject] private DORVIDEX.Local.CastLibraryStore Store { get; set; } = null!;
    [Inject] private CastEditorWindows Editors { get; set; } = null!;
    /// <summary>
    /// A single preview helper is kept for the component's lifetime and turns a logo value into an
    /// image source for both the header and the competition list; a null result means no img
    /// element is rendered.
    /// </summary>
    private readonly CastImagePreview images = new();
    /// <summary>
    /// Starts as an empty library so lookups work before the first Reload. It is replaced as a
    /// whole on every successful load, and every Selected* and list property reads from it.
    /// </summary>
    private CastLibrary library = new();
    /// <summary>
    /// Together the three ids form the current path: all null is the overview, and competition
    /// alone is a competition root. Reload keeps each level consistent with the one above it.
    /// pendingName is the title captured when a delete is first requested.
    /// </summary>
    private string? competitionId, seasonId, sectionId, pendingName;
    private long messageRevision;
    private string? messageValue;
    /// <summary>
    /// Every assignment bumps the revision, even with unchanged text, so the toast sees a new
    /// Revision value. For example, two saves failing with the same text produce revisions n+1 and
    /// n+2, and the toast can show the message again.
    /// </summary>
    private string? message { get => messageValue; set { messageValue = value; messageRevision++; } }
    /// <summary>
    /// Chooses between the structure tab (false) and the matches tab (true). Navigate resets it to
    /// false on every move.
    /// </summary>
    private bool showMatches;
    /// <summary>
    /// Set by Navigate and consumed once in OnAfterRenderAsync, so focus moves to the heading only
    /// after a render that follows navigation.
    /// </summary>
    private bool focusPending;
    /// <summary>
    /// Set in Dispose so a late render callback does not try to focus an element of a torn-down
    /// component.
    /// </summary>
    private bool disposed;
    private ElementReference viewHeading;
    /// <summary>
    /// The delete that is waiting for confirmation. While it is non-null the inline confirmation is
    /// rendered, and Delete takes and clears it before running it.
    /// </summary>
    private Action? pendingDelete;
    /// <summary>
    /// Each Selected* property performs a fresh linear search of the current snapshot and returns
    /// null when its id is null or no longer present.
    /// </summary>
    private CastCompetition? SelectedCompetition => library.Competitions.Find(c => c.Id == competitionId);
    private CastSeason? SelectedSeason => library.Seasons.Find(s => s.Id == seasonId);
    private CastCompetitionSection? SelectedSection => library.CompetitionSections.Find(s => s.Id == sectionId);
    private IReadOnlyList<CastCompetitionSection> SectionPath => CompetitionCatalog.Path(library, sectionId);
    /// <summary>
    /// Produces keys such as "structure:c1:s1:", where null ids interpolate as empty text. Keying
    /// the structure list and the actions menu with it makes the renderer rebuild them on
    /// navigation, which discards search text, filters and the open state of the menu.
    /// </summary>
    private string ScopeKey => $"structure:{competitionId}:{seasonId}:{sectionId}";
    private string MatchScopeKey => $"matches:{competitionId}:{seasonId}:{sectionId}";

    /// <summary>
    /// Takes the deepest selected level's name: a section wins over a season, a season over a
    /// competition, and the generic label is used when nothing is selected.
    /// </summary>
    private string Title => SelectedSection?.Name ?? SelectedSeason?.Name ?? SelectedCompetition?.Name ?? UiText.T("Wettbewerbe");
    /// <summary>
    /// Names the kind of the current level, and it is also used in the delete button label. A
    /// selected section wins even if a season is also selected.
    /// </summary>
    private string CurrentKind => SelectedSection == null ? (SelectedSeason == null ? UiText.T("Wettbewerb") : "Season") : UiText.T("Bereich");
    /// <summary>
    /// Counts matches through Matches, so at a section level the figure includes matches of every
    /// nested section.
    /// </summary>
    private string Subtitle => SelectedCompetition != null ? $"{(SelectedSection != null ? CompetitionCatalog.Label(SelectedSection.Kind) : CurrentKind)} · {Matches.Count()} Matches" : UiText.T("Ligen, Turnierreihen und Cups");
    /// <summary>
    /// Either id being set means the view is below the competition root, where only sub-sections
    /// are listed. At the root, seasons and sections are listed together.
    /// </summary>
    private string StructureTitle => seasonId != null || sectionId != null ? UiText.T("Unterbereiche") : UiText.T("Seasons und Bereiche");
    private string StructureHint => seasonId != null || sectionId != null ? UiText.T("Öffne einen Bereich, um seine Unterteilungen und Matches zu sehen.") : UiText.T("Für einmalige Turniere kannst du Bereiche direkt anlegen.");

    /// <summary>
    /// Builds the whole view in order: breadcrumb, heading with actions, read-only note, error
    /// toast, optional delete confirmation, and then either the competition list or the tabbed
    /// detail view. Sequence numbers are fixed per call site and must stay unique and increasing so
    /// the renderer can diff correctly.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "competition-management library-workspace");
        // Stored in a local so the breadcrumb lambda captures this competition's id, not a lookup
        // run again when it is clicked.
        var competition = SelectedCompetition;
        if (competition != null)
        {
            builder.OpenElement(2, "nav");
            builder.AddAttribute(3, "class", "competition-breadcrumb");
            builder.AddAttribute(4, "aria-label", UiText.T(""));
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToOverview));
            builder.AddContent(7, UiText.T("Wettbewerbe"));
            builder.CloseElement();
            builder.AddMarkupContent(8, "<span aria-hidden=\"true\">/</span>\r\n        ");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCompetition(competition.Id)));
            // A null attribute value omits the attribute, so only the deepest crumb on the path is
            // marked as the current page.
            builder.AddAttribute(11, "aria-current", seasonId == null && sectionId == null ? "page" : null);
            builder.AddContent(12, competition.Name);
            builder.CloseElement();
            var season = SelectedSeason;
            if (season != null)
            {
                builder.AddMarkupContent(13, "<span aria-hidden=\"true\">/</span>");
                builder.OpenElement(14, "button");
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSeason(season.Id)));
                builder.AddAttribute(16, "aria-current", sectionId == null ? "page" : null);
                builder.AddContent(17, season.Name);
                builder.CloseElement();
            }
            // SectionPath yields the chain of sections down to the selected one. Each crumb's
            // lambda captures its own part, so clicking a middle crumb moves the selection up to
            // that section.
            foreach (var part in SectionPath)
            {
                builder.AddMarkupContent(18, "<span aria-hidden=\"true\">/</span>");
                builder.OpenElement(19, "button");
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSection(part.Id)));
                builder.AddAttribute(21, "aria-current", part.Id == sectionId ? "page" : null);
                builder.AddContent(22, part.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "library-view-heading");
        builder.AddAttribute(25, "tabindex", "-1");
        // The captured reference is the target of the focus call after navigation, and tabindex -1
        // lets the heading receive focus without entering the tab order.
        builder.AddElementReferenceCapture(26, value => viewHeading = value);
        builder.OpenComponent<PageHeader>(27);
        builder.AddComponentParameter(28, "Title", Title);
        builder.AddComponentParameter(29, "Description", Subtitle);
        builder.AddAttribute(30, "Leading", (RenderFragment)(inner =>
        {
            // Runs inside the fragment, so the logo is resolved when PageHeader renders the slot,
            // using whatever competition is selected at that moment.
            var logo = images.Read(Store, SelectedCompetition?.Logo);
            if (logo != null)
            {
                inner.OpenElement(31, "img");
                inner.AddAttribute(32, "class", "competition-logo");
                inner.AddAttribute(33, "src", logo);
                inner.AddAttribute(34, "alt");
                inner.CloseElement();
            }
        }));
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(inner =>
        {
            // In the overview only the add button is shown, and the return skips the edit button
            // and the more-actions menu, which both need a current level.
            if (SelectedCompetition == null)
            {
                inner.OpenElement(36, "button");
                inner.AddAttribute(37, "disabled", Store.WorkspaceReadOnly);
                inner.AddAttribute(38, "class", "primary");
                inner.AddAttribute(39, "data-desktop-new");
                inner.AddAttribute(40, "aria-keyshortcuts", "Control+N Meta+N");
                inner.AddAttribute(41, "title", UiText.T("Wettbewerb hinzufügen · Strg+N"));
                // A null id together with no parent ids opens the editor for a new, top-level
                // competition.
                inner.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editors.Open("competition", null, null, null, null, null, null)));
                inner.OpenComponent<DorvidexIcon>(43);
                inner.AddComponentParameter(44, "Name", "plus");
                inner.CloseComponent();
                inner.AddContent(45, UiText.T("Wettbewerb hinzufügen"));
                inner.CloseElement();
                return;
            }
            inner.OpenElement(46, "button");
            // EditCurrent opens the deepest selected level. In a read-only workspace the same
            // button is labelled for viewing and is not disabled.
            inner.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditCurrent));
            inner.OpenComponent<DorvidexIcon>(48);
            inner.AddComponentParameter(49, "Name", Store.WorkspaceReadOnly ? "eye" : "pencil");
            inner.CloseComponent();
            inner.AddContent(50, Store.WorkspaceReadOnly ? UiText.T("Ansehen") : UiText.T("Bearbeiten"));
            inner.CloseElement();
            inner.AddMarkupContent(51, "\r\n        ");
            inner.OpenElement(52, "details");
            inner.AddAttribute(53, "class", "competition-more");
            // Keying the details element by scope makes a fresh element on each navigation, so a
            // menu left open does not stay open at the next level.
            inner.SetKey(ScopeKey);
            inner.OpenElement(54, "summary");
            inner.AddContent(55, UiText.T("Weitere Aktionen"));
            inner.CloseElement();
            inner.OpenElement(56, "button");
            inner.AddAttribute(57, "disabled", Store.WorkspaceReadOnly);
            inner.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskDeleteCurrent));
            inner.OpenComponent<DorvidexIcon>(59);
            inner.AddComponentParameter(60, "Name", "trash");
            inner.CloseComponent();
            // The label joins the kind and the fixed text, for example a season shows "Season
            // entfernen".
            inner.AddContent(61, CurrentKind);
            inner.AddContent(62, " entfernen");
            inner.CloseElement();
            inner.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        if (Store.WorkspaceReadOnly)
        {
            builder.OpenElement(63, "p");
            builder.AddAttribute(64, "class", "support");
            builder.AddContent(65, UiText.T("Du hast Leserechte in diesem Workspace. Daten ansehen und vorhandene Matches für den eigenen Cast verwenden ist weiterhin möglich."));
            builder.CloseElement();
        }

        builder.OpenComponent<ToastMessage>(66);
        // Passes the revision along with the text so the same error raised twice still counts as a
        // new message.
        builder.AddComponentParameter(67, "Text", message);
        builder.AddComponentParameter(68, "Revision", messageRevision);
        builder.AddComponentParameter(69, "Kind", "error");
        builder.CloseComponent();

        // Shown while a delete action is pending. The text warns that assigned matches and
        // sub-sections have to be removed first, and a failure from the store reaches the toast
        // through Act.
        if (pendingDelete != null)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "inline-confirmation");
            builder.AddAttribute(72, "role", "alert");
            builder.OpenElement(73, "p");
            builder.AddMarkupContent(74, "„");
            builder.AddContent(75, pendingName);
            builder.AddMarkupContent(76, "“ entfernen? Zugeordnete Matches und Unterbereiche müssen vorher entfernt oder umgeordnet werden.");
            builder.CloseElement();
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "competition-actions");
            builder.OpenElement(79, "button");
            // Cancelling only drops the captured action, while pendingName stays as it is and is
            // overwritten on the next request.
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pendingDelete = null; }));
            builder.OpenComponent<DorvidexIcon>(81);
            builder.AddComponentParameter(82, "Name", "x");
            builder.CloseComponent();
            builder.AddContent(83, UiText.T("Abbrechen"));
            builder.CloseElement();
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "class", "button-danger");
            // The confirm button is disabled when read-only, and Delete checks the flag again
            // before it runs the action.
            builder.AddAttribute(86, "disabled", Store.WorkspaceReadOnly);
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Delete));
            builder.OpenComponent<DorvidexIcon>(88);
            builder.AddComponentParameter(89, "Name", "trash");
            builder.CloseComponent();
            builder.AddContent(90, UiText.T("Entfernen bestätigen"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "library-surface library-competition-collection");
        // No selected competition means the overview list; otherwise the tabbed detail view for
        // the current level is rendered.
        if (SelectedCompetition == null)
        {
            builder.OpenComponent<DataList<CompetitionEntry>>(93);
            builder.AddComponentParameter(94, "Items", CompetitionEntries);
            // Competition ids serve as stable row keys so rows keep their identity across reloads.
            builder.AddComponentParameter(95, "ItemKey", (Func<CompetitionEntry, object>)(e => e.Id));
            builder.AddComponentParameter(96, "Label", UiText.T("Wettbewerbe"));
            builder.AddComponentParameter(97, "SearchText", (Func<CompetitionEntry, string>)(e => e.Name));
            builder.AddComponentParameter(98, "Filters", CompetitionFilters);
            builder.AddComponentParameter(99, "AlwaysShowSearch", true);
            builder.AddComponentParameter(100, "SearchPlaceholder", UiText.T("Wettbewerb suchen"));
            builder.AddComponentParameter(101, "EmptyText", UiText.T("Noch keine Wettbewerbe. Lege eine Liga, Turnierreihe oder einen einzelnen Cup an."));
            builder.AddAttribute(102, "ChildContent", (RenderFragment<CompetitionEntry>)(entry => inner =>
            {
                inner.OpenElement(103, "button");
                inner.AddAttribute(104, "class", "competition-entry");
                inner.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCompetition(entry.Id)));
                // Looks the competition up again by id because the entry record carries no logo.
                var logo = images.Read(Store, library.Competitions.Find(c => c.Id == entry.Id)?.Logo);
                if (logo != null)
                {
                    inner.OpenElement(106, "img");
                    inner.AddAttribute(107, "class", "competition-logo");
                    inner.AddAttribute(108, "src", logo);
                    inner.AddAttribute(109, "alt");
                    inner.CloseElement();
                }
                inner.OpenElement(110, "span");
                inner.AddAttribute(111, "class", "competition-entry-name");
                inner.OpenElement(112, "strong");
                inner.AddContent(113, entry.Name);
                inner.CloseElement();
                inner.OpenElement(114, "small");
                inner.AddContent(115, entry.Detail);
                inner.CloseElement();
                inner.CloseElement();
                inner.OpenElement(116, "span");
                inner.AddAttribute(117, "class", "competition-entry-count");
                inner.AddContent(118, entry.MatchCount);
                inner.AddContent(119, " Matches");
                inner.CloseElement();
                inner.OpenComponent<DorvidexIcon>(120);
                inner.AddComponentParameter(121, "Name", "chevron-right");
                inner.CloseComponent();
                inner.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "view-tabs");
            builder.AddAttribute(124, "role", "tablist");
            builder.AddAttribute(125, "aria-label", UiText.T("Wettbewerbsansicht"));
            builder.OpenElement(126, "button");
            builder.AddAttribute(127, "id", "competition-structure-tab");
            builder.AddAttribute(128, "role", "tab");
            builder.AddAttribute(129, "aria-controls", "competition-structure-panel");
            // Only the selected tab is in the tab order (0) and the other gets -1, the usual
            // pattern for a tab list.
            builder.AddAttribute(130, "tabindex", !showMatches ? 0 : -1);
            builder.AddAttribute(131, "class", !showMatches ? "selected" : "");
            builder.AddAttribute(132, "aria-selected", !showMatches ? "true" : "false");
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showMatches = false; }));
            builder.AddContent(134, UiText.T("Struktur"));
            builder.AddContent(135, " ");
            builder.OpenElement(136, "span");
            // The tab badges count Entries and Matches on every render, whichever tab is visible.
            builder.AddContent(137, Entries.Count());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(138, "\r\n        ");
            builder.OpenElement(139, "button");
            builder.AddAttribute(140, "id", "competition-matches-tab");
            builder.AddAttribute(141, "role", "tab");
            builder.AddAttribute(142, "aria-controls", "competition-matches-panel");
            builder.AddAttribute(143, "tabindex", showMatches ? 0 : -1);
            builder.AddAttribute(144, "class", showMatches ? "selected" : "");
            builder.AddAttribute(145, "aria-selected", showMatches ? "true" : "false");
            builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showMatches = true; }));
            builder.AddContent(147, "Matches ");
            builder.OpenElement(148, "span");
            builder.AddContent(149, Matches.Count());
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(150, "\r\n    ");

            // Both panels are always emitted so the aria-controls targets exist, but only the
            // visible panel builds its content and the hidden one stays empty.
            builder.OpenElement(151, "section");
            builder.AddAttribute(152, "id", "competition-structure-panel");
            builder.AddAttribute(153, "role", "tabpanel");
            builder.AddAttribute(154, "aria-labelledby", "competition-structure-tab");
            builder.AddAttribute(155, "tabindex", "0");
            builder.AddAttribute(156, "hidden", showMatches);
            if (!showMatches)
            {
                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "class", "competition-content-heading");
                builder.OpenElement(159, "div");
                builder.OpenElement(160, "h2");
                builder.AddContent(161, StructureTitle);
                builder.CloseElement();
                builder.OpenElement(162, "p");
                builder.AddContent(163, StructureHint);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(164, "div");
                builder.AddAttribute(165, "class", "competition-actions");
                // Seasons are added only at the competition root. Deeper levels can add only
                // sub-sections.
                if (seasonId == null && sectionId == null)
                {
                    builder.OpenElement(166, "button");
                    builder.AddAttribute(167, "disabled", Store.WorkspaceReadOnly);
                    builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editors.Open("season", null, competitionId, null, null, null, null)));
                    builder.OpenComponent<DorvidexIcon>(169);
                    builder.AddComponentParameter(170, "Name", "plus");
                    builder.CloseComponent();
                    builder.AddContent(171, UiText.T("Season hinzufügen"));
                    builder.CloseElement();
                }
                builder.OpenElement(172, "button");
                builder.AddAttribute(173, "disabled", Store.WorkspaceReadOnly);
                builder.AddAttribute(174, "class", "primary");
                // Passes the current path as parent context, so the new section is created under
                // the selected season and section. At the root both are null, which gives a
                // section directly under the competition.
                builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editors.Open("competition-section", null, competitionId, seasonId, sectionId, null, null)));
                builder.OpenComponent<DorvidexIcon>(176);
                builder.AddComponentParameter(177, "Name", "plus");
                builder.CloseComponent();
                builder.AddContent(178, sectionId == null ? UiText.T("Bereich hinzufügen") : UiText.T("Unterbereich hinzufügen"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(179, "\r\n        ");
                builder.OpenComponent<DataList<CompetitionEntry>>(180);
                builder.AddComponentParameter(181, "Items", Entries);
                // Seasons and sections share one list, so the kind is prefixed to the id to keep
                // keys distinct if a season and a section ever have the same id, for example
                // "season7" and "section7".
                builder.AddComponentParameter(182, "ItemKey", (Func<CompetitionEntry, object>)(e => e.Kind + e.Id));
                builder.AddComponentParameter(183, "Label", UiText.T("Struktur"));
                builder.AddComponentParameter(184, "SearchText", (Func<CompetitionEntry, string>)EntrySearch);
                builder.AddComponentParameter(185, "SortText", (Func<CompetitionEntry, string>)(e => e.Name));
                builder.AddComponentParameter(186, "Filters", StructureFilters);
                builder.AddComponentParameter(187, "AlwaysShowSearch", true);
                builder.AddComponentParameter(188, "SearchPlaceholder", UiText.T("Season, Bereich oder Art"));
                builder.AddComponentParameter(189, "EmptyText", UiText.T("Hier sind noch keine Unterteilungen angelegt. Matches lassen sich auch direkt zuordnen."));
                builder.AddAttribute(190, "ChildContent", (RenderFragment<CompetitionEntry>)(entry => inner =>
                {
                    inner.OpenElement(191, "button");
                    inner.AddAttribute(192, "class", "competition-entry");
                    inner.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEntry(entry)));
                    inner.OpenElement(194, "span");
                    inner.AddAttribute(195, "class", "competition-entry-name");
                    inner.OpenElement(196, "strong");
                    inner.AddContent(197, entry.Name);
                    inner.CloseElement();
                    inner.OpenElement(198, "small");
                    inner.AddContent(199, entry.Detail);
                    inner.CloseElement();
                    inner.CloseElement();
                    inner.OpenElement(200, "span");
                    inner.AddAttribute(201, "class", "competition-entry-count");
                    inner.AddContent(202, entry.MatchCount);
                    inner.AddContent(203, " Matches");
                    inner.CloseElement();
                    inner.OpenComponent<DorvidexIcon>(204);
                    inner.AddComponentParameter(205, "Name", "chevron-right");
                    inner.CloseComponent();
                    inner.CloseElement();
                }));
                // SetKey applies to the DataList just opened, so each scope gets its own list
                // instance and its own search and filter state.
                builder.SetKey(ScopeKey);
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.AddMarkupContent(206, "\r\n    ");

            builder.OpenElement(207, "section");
            builder.AddAttribute(208, "id", "competition-matches-panel");
            builder.AddAttribute(209, "role", "tabpanel");
            builder.AddAttribute(210, "aria-labelledby", "competition-matches-tab");
            builder.AddAttribute(211, "tabindex", "0");
            builder.AddAttribute(212, "hidden", !showMatches);
            if (showMatches)
            {
                builder.OpenElement(213, "div");
                builder.AddAttribute(214, "class", "competition-content-heading");
                builder.OpenElement(215, "div");
                builder.OpenElement(216, "h2");
                builder.AddContent(217, UiText.T("Zugeordnete Matches"));
                builder.CloseElement();
                builder.OpenElement(218, "p");
                builder.AddContent(219, UiText.T("Enthält auch Matches aus den Unterbereichen."));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(220, "button");
                builder.AddAttribute(221, "disabled", Store.WorkspaceReadOnly);
                builder.AddAttribute(222, "class", "primary");
                // Like the section editor, a new match is opened with the current competition,
                // season and section as its assignment.
                builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editors.Open("match", null, competitionId, seasonId, sectionId, null, null)));
                builder.OpenComponent<DorvidexIcon>(224);
                builder.AddComponentParameter(225, "Name", "plus");
                builder.CloseComponent();
                builder.AddContent(226, UiText.T("Match hinzufügen"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(227, "\r\n        ");
                builder.OpenComponent<DataList<CastMatch>>(228);
                builder.AddComponentParameter(229, "Items", Matches);
                builder.AddComponentParameter(230, "ItemKey", (Func<CastMatch, object>)(m => m.Id));
                builder.AddComponentParameter(231, "Label", UiText.T("Wettbewerbsmatches"));
                builder.AddComponentParameter(232, "SearchText", (Func<CastMatch, string>)MatchSearch);
                builder.AddComponentParameter(233, "SortText", (Func<CastMatch, string>)(m => m.Name));
                builder.AddComponentParameter(234, "Filters", MatchFilters);
                builder.AddComponentParameter(235, "FilterLabel", (Func<string, string>)CompetitionCatalog.FilterLabel);
                builder.AddComponentParameter(236, "AlwaysShowSearch", true);
                builder.AddComponentParameter(237, "SearchPlaceholder", UiText.T("Match, Team oder Zuordnung"));
                builder.AddComponentParameter(238, "EmptyText", UiText.T("Noch keine Matches zugeordnet. Bestehende Matches über die Matchverwaltung bearbeiten und diesem Bereich zuordnen."));
                builder.AddAttribute(239, "ChildContent", (RenderFragment<CastMatch>)(match => inner =>
                {
                    inner.OpenElement(240, "div");
                    inner.AddAttribute(241, "class", "competition-match library-record");
                    inner.OpenElement(242, "div");
                    inner.AddAttribute(243, "class", "competition-entry-name");
                    inner.OpenElement(244, "strong");
                    inner.AddContent(245, match.Name);
                    // Only the library's single active match id gets this badge, so at most one
                    // match shows it.
                    if (library.ActiveMatchId == match.Id)
                    {
                        inner.OpenElement(246, "small");
                        inner.AddAttribute(247, "class", "competition-active");
                        inner.AddContent(248, UiText.T("Aktiv im HUD"));
                        inner.CloseElement();
                    }
                    inner.CloseElement();
                    inner.OpenElement(249, "small");
                    inner.AddContent(250, TeamName(match.TeamA));
                    inner.AddMarkupContent(251, " – ");
                    inner.AddContent(252, TeamName(match.TeamB));
                    inner.AddMarkupContent(253, " · ");
                    inner.AddContent(254, "BO" + match.BestOf.ToString());
                    inner.AddMarkupContent(255, " · ");
                    // The score comes from MatchResults for each side, shown as wins A:wins B next
                    // to the best-of value, for example "BO3 · 2:1".
                    inner.AddContent(256, MatchResults.WinsA(match));
                    inner.AddContent(257, ":");
                    inner.AddContent(258, MatchResults.WinsB(match));
                    inner.CloseElement();
                    inner.OpenElement(259, "small");
                    inner.AddContent(260, CompetitionCatalog.Summary(library, match));
                    inner.CloseElement();
                    inner.CloseElement();
                    inner.OpenElement(261, "div");
                    inner.AddAttribute(262, "class", "competition-actions");
                    inner.OpenElement(263, "button");
                    // Editing an existing match passes only its id, so the editor works from the
                    // stored match and not from the current path.
                    inner.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editors.Open("match", match.Id, null, null, null, null, null)));
                    inner.OpenComponent<DorvidexIcon>(265);
                    inner.AddComponentParameter(266, "Name", Store.WorkspaceReadOnly ? "eye" : "pencil");
                    inner.CloseComponent();
                    inner.AddContent(267, Store.WorkspaceReadOnly ? UiText.T("Ansehen") : UiText.T("Bearbeiten"));
                    inner.CloseElement();
                    inner.OpenElement(268, "button");
                    // The same button turns the match on and off: Activate clears the active id
                    // when it already matches, and otherwise sets it.
                    inner.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Activate(match.Id)));
                    inner.OpenComponent<DorvidexIcon>(270);
                    inner.AddComponentParameter(271, "Name", library.ActiveMatchId == match.Id ? "player-stop" : "player-play");
                    inner.CloseComponent();
                    inner.AddContent(272, library.ActiveMatchId == match.Id ? UiText.T("Deaktivieren") : UiText.T("Im HUD verwenden"));
                    inner.CloseElement();
                    inner.CloseElement();
                    inner.CloseElement();
                }));
                // Keyed by the match scope so that the search and filters of the match list reset
                // when navigation changes the level.
                builder.SetKey(MatchScopeKey);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs after every render but acts only when navigation has set focusPending. The flag is
    /// cleared before the await so a render that overlaps does not focus twice.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!focusPending || disposed) return;
        focusPending = false;
        // A lost JS connection, a cancelled call or disposal during the call are all ignored,
        // because focus is only a convenience. ObjectDisposedException is swallowed only once
        // disposed has been set.
        try { await viewHeading.FocusAsync(); } catch (Microsoft.JSInterop.JSDisconnectedException) { } catch (OperationCanceledException) { } catch (ObjectDisposedException) when (disposed) { }
    }

    /// <summary>
    /// Builds one entry per competition with counts taken straight from the snapshot. Each entry
    /// scans seasons and matches in full, so the work grows with the number of competitions times
    /// the number of matches.
    /// </summary>
    private IEnumerable<CompetitionEntry> CompetitionEntries => library.Competitions.Select(c => new CompetitionEntry(c.Id, c.Name, "competition", $"{library.Seasons.Count(s => s.CompetitionId == c.Id)} Seasons", library.Matches.Count(m => m.CompetitionId == c.Id)));
    private IEnumerable<CompetitionEntry> Entries
    {
        // Seasons come first and sections second, and the list's SortText then orders the result
        // by name.
        get
        {
            // Seasons are listed only at the competition root, with their matches counted by
            // direct season id only.
            if (seasonId == null && sectionId == null)
                foreach (var season in library.Seasons.Where(s => s.CompetitionId == competitionId))
                    yield return new CompetitionEntry(season.Id, season.Name, "season", UiText.T("Season / Ausgabe"), library.Matches.Count(m => m.SeasonId == season.Id));

            // Only sections whose season and parent both equal the current ones are listed. At the
            // root (season and section null) that means the competition's top-level sections that
            // have no season, and inside a season the top-level sections of that season.
            foreach (var section in library.CompetitionSections.Where(s => s.CompetitionId == competitionId && s.SeasonId == seasonId && s.ParentId == sectionId))
                yield return new CompetitionEntry(section.Id, section.Name, "section", CompetitionCatalog.Label(section.Kind), library.Matches.Count(m => CompetitionCatalog.InSection(library, m, section.Id)));
        }
    }
    /// <summary>
    /// A null season or section id places no limit at that level, so at the competition root every
    /// match of the competition is included. At a section, matches of nested sections are included
    /// through InSection.
    /// </summary>
    private IEnumerable<CastMatch> Matches => library.Matches.Where(m => m.CompetitionId == competitionId && (seasonId == null || m.SeasonId == seasonId) && (sectionId == null || CompetitionCatalog.InSection(library, m, sectionId)));

    private static string EntrySearch(CompetitionEntry e) => e.Name + " " + e.Detail;
    private string TeamName(string? id) => library.Teams.Find(t => t.Id == id)?.Name ?? "";
    /// <summary>
    /// Search covers the match name, both team names, the assignment summary and the best-of text,
    /// so typing "BO5" finds best-of-five matches.
    /// </summary>
    private string MatchSearch(CastMatch m) => $"{m.Name} {TeamName(m.TeamA)} {TeamName(m.TeamB)} {CompetitionCatalog.Summary(library, m)} BO{m.BestOf}";
    /// <summary>
    /// The filter dictionaries are rebuilt on every render, and the lambdas read the current state
    /// when they run.
    /// </summary>
    private IReadOnlyDictionary<string, Func<CompetitionEntry, bool>> CompetitionFilters => new Dictionary<string, Func<CompetitionEntry, bool>> { ["Mit Matches"] = e => e.MatchCount > 0, ["Ohne Matches"] = e => e.MatchCount == 0 };
    private IReadOnlyDictionary<string, Func<CompetitionEntry, bool>> StructureFilters => new Dictionary<string, Func<CompetitionEntry, bool>> { ["Seasons"] = e => e.Kind == "season", ["Bereiche"] = e => e.Kind == "section", ["Mit Matches"] = e => e.MatchCount > 0 };
    /// <summary>
    /// "Direkt zugeordnet" requires exact equality with the current season and section, so at the
    /// competition root it keeps only matches with neither a season nor a section.
    /// </summary>
    private IReadOnlyDictionary<string, Func<CastMatch, bool>> MatchFilters => new Dictionary<string, Func<CastMatch, bool>> { ["Aktiv im HUD"] = m => library.ActiveMatchId == m.Id, ["Direkt zugeordnet"] = m => m.SeasonId == seasonId && m.CompetitionSectionId == sectionId };
    /// <summary>
    /// Every move returns to the structure tab, drops a pending delete and the error, and asks for
    /// focus after the next render.
    /// </summary>
    private void Navigate() { showMatches = false; pendingDelete = null; message = null; focusPending = true; }
    private void BackToOverview() { competitionId = seasonId = sectionId = null; Navigate(); }
    /// <summary>
    /// Choosing a competition clears both deeper ids because they belonged to the previous path.
    /// </summary>
    private void SelectCompetition(string id) { competitionId = id; seasonId = sectionId = null; Navigate(); }
    private void SelectSeason(string id) { seasonId = id; sectionId = null; Navigate(); }
    /// <summary>
    /// Only the section changes and the season is kept, because sections under a season are reached
    /// from that season's view.
    /// </summary>
    private void SelectSection(string id) { sectionId = id; Navigate(); }
    private void OpenEntry(CompetitionEntry entry) { if (entry.Kind == "season") SelectSeason(entry.Id); else SelectSection(entry.Id); }
    /// <summary>
    /// The editor kind is chosen from the Selected* objects and the id from the deepest non-null
    /// id. Reload keeps ids pointing at existing items, so the two choices refer to the same level.
    /// </summary>
    private void EditCurrent() => Editors.Open(SelectedSection != null ? "competition-section" : SelectedSeason != null ? "season" : "competition", sectionId ?? seasonId ?? competitionId);
    /// <summary>
    /// Captures the title and the matching store call now, so confirming later deletes this item
    /// even if the view changes meanwhile. With nothing selected pendingDelete keeps its earlier
    /// value.
    /// </summary>
    private void AskDeleteCurrent()
    {
        pendingName = Title; message = null;
        if (SelectedSection is { } section) pendingDelete = () => Store.DeleteCompetitionSection(section);
        else if (SelectedSeason is { } season) pendingDelete = () => Store.DeleteSeason(season);
        else if (SelectedCompetition is { } competition) pendingDelete = () => Store.DeleteCompetition(competition);
    }
    /// <summary>
    /// The action is taken and cleared before it runs, so a second click cannot run it twice, and
    /// the read-only check is repeated here.
    /// </summary>
    private void Delete() { var action = pendingDelete; pendingDelete = null; if (action != null && !Store.WorkspaceReadOnly) Act(action); }
    /// <summary>
    /// Passing null when the id is already active turns the match off, and any other id replaces
    /// the current active match.
    /// </summary>
    private void Activate(string id) => Act(() => Store.SetActiveMatch(library.ActiveMatchId == id ? null : id));
    /// <summary>
    /// After a successful action the library is reloaded. InvalidDataException text from the store
    /// is shown as is, and I/O or permission failures show a general save error. Any other
    /// exception is not caught here.
    /// </summary>
    private void Act(Action action) { try { action(); message = null; Reload(); } catch (InvalidDataException ex) { message = ex.Message; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { message = UiText.T("Änderung konnte nicht gespeichert werden."); } }

    /// <summary>
    /// The first load runs before subscribing, so the first render already has data.
    /// </summary>
    protected override void OnInitialized() { Reload(); Store.Changed += Changed; }
    /// <summary>
    /// The store may raise Changed off the renderer's context. InvokeAsync moves the reload and
    /// re-render onto that context, and the returned task is discarded.
    /// </summary>
    private void Changed() => _ = InvokeAsync(() => { Reload(); StateHasChanged(); });
    /// <summary>
    /// Replaces the snapshot and then checks the path from top to bottom. The checks must keep this
    /// order: a season that moved to another competition is dropped, and then any section that no
    /// longer fits the surviving competition and season is dropped as well.
    /// </summary>
    private void Reload()
    {
        try
        {
            library = Store.Load();
            // A competition that is gone resets the whole path to the overview.
            if (SelectedCompetition == null) competitionId = seasonId = sectionId = null;
            if (!library.Seasons.Any(s => s.Id == seasonId && s.CompetitionId == competitionId)) seasonId = null;
            // A section is kept only if it still belongs to the current competition and season.
            // For example, after a season is cleared, a section with that season id no longer
            // matches a null seasonId and is cleared too.
            if (!library.CompetitionSections.Any(s => s.Id == sectionId && s.CompetitionId == competitionId && s.SeasonId == seasonId)) sectionId = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { message = UiText.T("Wettbewerbe konnten nicht geladen werden."); }
    }
    /// <summary>
    /// Unsubscribing stops Changed from reaching a component that is no longer rendered.
    /// </summary>
    public void Dispose() { disposed = true; Store.Changed -= Changed; }

    /// <summary>
    /// One row of the competition or structure lists. Kind is "competition", "season" or "section"
    /// and decides what OpenEntry navigates to, and Detail is the secondary line that is also
    /// searched.
    /// </summary>
    private sealed record CompetitionEntry(string Id, string Name, string Kind, string Detail, int MatchCount);
}
