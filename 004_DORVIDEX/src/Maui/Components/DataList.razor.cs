/*
 * Renders a searchable, filterable, sortable and paged list of items by building the Blazor render
 * tree by hand. Each render copies Items once, passes the copy through SelectItems for search
 * terms, the chosen filter and the sort direction, clamps the current page, and then emits
 * toolbar, summary, item rows and pagination according to how many items exist and whether any
 * refinement is active. The query, filter and sort change through Search, Filter, Sort and the
 * public Reset, and each of these sends the list back to page 1. Focusing the search box is
 * deferred: a flag set by ExpandTools or FocusSearchAsync is consumed in OnAfterRenderAsync, once
 * the input element exists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Items is enumerated more than once per render cycle (ToList while rendering, Any in
/// OnAfterRenderAsync), so a lazily computed sequence is evaluated each time.
/// </summary>
public class DataList<TItem> : LocalizedComponent
{
    [Parameter][EditorRequired] public IEnumerable<TItem> Items { get; set; } = [];
    [Parameter][EditorRequired] public RenderFragment<TItem> ChildContent { get; set; } = null!;
    /// <summary>
    /// Supplies the text each search term is matched against, and also serves as the sort key
    /// whenever SortText is null.
    /// </summary>
    [Parameter][EditorRequired] public Func<TItem, string> SearchText { get; set; } = null!;
    [Parameter] public Func<TItem, string>? SortText { get; set; }
    /// <summary>
    /// When null, each item itself becomes the row key, so items then need usable equality and must
    /// be distinct within a page.
    /// </summary>
    [Parameter] public Func<TItem, object>? ItemKey { get; set; }
    /// <summary>
    /// A key serves both as the option value and as the input for its label; a selected key not
    /// found here is treated as no filter.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<string, Func<TItem, bool>> Filters { get; set; } = new Dictionary<string, Func<TItem, bool>>();
    [Parameter] public Func<string, string>? FilterLabel { get; set; }
    /// <summary>
    /// These three defaults are passed through UiText.T when rendered.
    /// </summary>
    [Parameter] public string Label { get; set; } = "Einträge";
    [Parameter] public string SearchPlaceholder { get; set; } = "Suchen …";
    [Parameter] public string EmptyText { get; set; } = "Noch keine Einträge vorhanden.";
    [Parameter] public string? SearchKeyShortcuts { get; set; }
    /// <summary>
    /// Shows the full toolbar whenever at least one item exists, and lets a single item still
    /// receive search focus.
    /// </summary>
    [Parameter] public bool AlwaysShowSearch { get; set; }
    /// <summary>
    /// Chooses between an always-visible options row and a collapsible details element.
    /// </summary>
    [Parameter] public bool InlineOptions { get; set; }
    [Parameter] public bool HudListing { get; set; }
    /// <summary>
    /// An empty query means no search; an empty filter is the "Alle" option, meaning no filter.
    /// </summary>
    private string query = "", filter = "";
    /// <summary>
    /// toolsExpanded is only ever set to true, so Reset leaves the toolbar open; focusSearch is a
    /// one-shot request.
    /// </summary>
    private bool descending, toolsExpanded, focusSearch;
    /// <summary>
    /// page is 1-based and is clamped on every render; pageSize is changed through the select with
    /// options 5, 10, 25 and 50.
    /// </summary>
    private int page = 1, pageSize = 10;
    /// <summary>
    /// Only filled while the toolbar is rendered, because the capture lives on the search input.
    /// </summary>
    private ElementReference searchInput;
    /// <summary>
    /// Runs as the compact toggle's click handler, so the component re-renders with the toolbar and
    /// the focus request is then served after that render.
    /// </summary>
    private void ExpandTools()
    {
        toolsExpanded = true;
        focusSearch = true;
    }
    /// <summary>
    /// Public entry point; InvokeAsync runs the state change on the renderer's context, and
    /// StateHasChanged is needed because no UI event triggers a render here.
    /// </summary>
    public Task FocusSearchAsync() => InvokeAsync(() =>
    {
        toolsExpanded = true;
        focusSearch = true;
        StateHasChanged();
    });
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is cleared before the checks, so one request focuses at most once even if it is
        // skipped.
        if (!focusSearch) return;
        focusSearch = false;
        // No focus when Items is empty, or when there is at most one item, AlwaysShowSearch is off
        // and nothing is refined; Skip(1).Any() checks for a second item without counting the
        // whole sequence.
        if (!Items.Any() || (!AlwaysShowSearch && !Items.Skip(1).Any() && !Refined)) return;
        // Focusing is best effort: a disconnected JS runtime is ignored instead of failing the
        // render cycle.
        try { await searchInput.FocusAsync(); } catch (JSDisconnectedException) { }
    }
    /// <summary>
    /// True when search, filter or descending sort deviates from the defaults; page and page size
    /// do not count.
    /// </summary>
    private bool Refined => query.Length > 0 || filter.Length > 0 || descending;
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Materialised once, so counts and the selection in this render all see the same snapshot.
        var source = Items.ToList();
        var selected = SelectItems(source);
        // Ceiling division with at least one page: 23 matches at size 10 gives (23 + 9) / 10 = 3,
        // and 0 matches gives 0, raised to 1.
        var pages = Math.Max(1, (selected.Count + pageSize - 1) / pageSize);
        // Keeps page valid when the result shrinks, e.g. page 3 stays out of range once a filter
        // leaves 4 matches, so it becomes page 1.
        page = Math.Clamp(page, 1, pages);
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", HudListing ? "data-list data-list-hud" : "data-list");
        __builder.AddAttribute(2, "aria-label", UiText.T(Label));
        // Controls appear only with more than one item, with an active refinement, or with
        // AlwaysShowSearch and at least one item.
        if (source.Count > 1 || Refined || (AlwaysShowSearch && source.Count > 0))
        {
            // Otherwise a short list (2 to 5 items, unrefined) gets only a toggle button that
            // opens the toolbar.
            if (AlwaysShowSearch || source.Count > 5 || Refined || toolsExpanded)
            {
                BuildToolbar(__builder, 3);
            }
            else
            {
                __builder.OpenElement(4, "button");
                __builder.AddAttribute(5, "class", "button-subtle list-tools-toggle");
                __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExpandTools));
                AddIcon(__builder, 7, "search");
                __builder.AddContent(8, UiText.T("Liste durchsuchen"));
                __builder.CloseElement();
            }
            // The count line and page shortcuts appear for lists above five items or while
            // refined.
            if (source.Count > 5 || Refined)
            {
                BuildSummary(__builder, 9, source.Count, selected.Count, pages);
            }
        }
        // Separates a truly empty source from a refinement that matches nothing, so each gets its
        // own message.
        if (source.Count == 0)
        {
            __builder.OpenElement(10, "p");
            __builder.AddAttribute(11, "class", "empty-state");
            __builder.AddContent(12, UiText.T(EmptyText));
            __builder.CloseElement();
        }
        else if (selected.Count == 0)
        {
            __builder.OpenElement(13, "p");
            __builder.AddAttribute(14, "class", "empty-state");
            __builder.AddContent(15, UiText.T("Keine Treffer. Suche oder Filter ändern."));
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "list-items");
            // Page slice: page 2 at size 10 skips 10 and takes items 11 to 20 of the selection.
            foreach (var item in selected.Skip((page - 1) * pageSize).Take(pageSize))
            {
                __builder.OpenElement(18, "div");
                __builder.AddAttribute(19, "class", "list-item");
                // Keys let the diff keep each row's rendered child state attached to its item when
                // sorting or filtering reorders rows.
                __builder.SetKey(ItemKey is null ? (object)item! : ItemKey(item));
                __builder.AddContent(20, ChildContent(item));
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // The footer also stays when page size differs from 10, so after choosing 25 with 12
        // matches (one page) the size picker is still reachable.
        if (selected.Count > 0 && (pages > 1 || selected.Count > 10 || pageSize != 10))
        {
            BuildPagination(__builder, 21, pages);
        }
        __builder.CloseElement();
    }
    /// <summary>
    /// Wrapping in a region gives the inner sequence numbers their own scope, so callers may pass
    /// any sequence.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DorvidexIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.CloseComponent();
        builder.CloseRegion();
    }
    private void BuildToolbar(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "list-toolbar");
        // Input and change events from the toolbar are not propagated to enclosing elements.
        builder.AddEventStopPropagationAttribute(2, "oninput", true);
        builder.AddEventStopPropagationAttribute(3, "onchange", true);
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "list-search");
        AddIcon(builder, 6, "search");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "search");
        builder.AddAttribute(9, "placeholder", UiText.T(SearchPlaceholder));
        builder.AddAttribute(10, "aria-label", UiText.F("{0} durchsuchen", UiText.T(Label)));
        builder.AddAttribute(11, "aria-keyshortcuts", SearchKeyShortcuts);
        builder.AddAttribute(12, "value", query);
        // Each keystroke updates the query and returns to page 1.
        builder.AddAttribute(13, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Search));
        builder.AddElementReferenceCapture(14, value => searchInput = value);
        builder.CloseElement();
        builder.CloseElement();
        if (InlineOptions)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "list-options-inline");
            BuildOptionFields(builder, 17);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(18, "details");
            builder.AddAttribute(19, "class", "list-options");
            builder.OpenElement(20, "summary");
            AddIcon(builder, 21, "filter");
            builder.AddContent(22, Filters.Count > 0 ? UiText.T("Filter & Sortierung") : UiText.T("Sortierung"));
            // The "aktiv" marker reflects only filter and sort, the options hidden inside the
            // collapsed details.
            if (filter.Length > 0 || descending)
            {
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "list-options-active");
                builder.AddContent(25, UiText.T("· aktiv"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "list-options-fields");
            BuildOptionFields(builder, 28);
            builder.CloseElement();
            builder.CloseElement();
        }
        // The reset button is offered only while some refinement is active.
        if (Refined)
        {
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "button-subtle");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            AddIcon(builder, 32, "x");
            builder.AddContent(33, UiText.T("Zurücksetzen"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }
    /// <summary>
    /// Shared by the inline and the collapsible layout; the region keeps its sequence numbers
    /// independent of where it is placed.
    /// </summary>
    private void BuildOptionFields(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        if (Filters.Count > 0)
        {
            builder.OpenElement(0, "label");
            builder.AddContent(1, "Filter");
            builder.OpenElement(2, "select");
            builder.AddAttribute(3, "value", filter);
            builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Filter));
            builder.OpenElement(5, "option");
            // The empty value maps back to filter "" in Filter, i.e. all items.
            builder.AddAttribute(6, "value");
            builder.AddContent(7, UiText.T("Alle"));
            builder.CloseElement();
            // Options follow the dictionary's enumeration order.
            foreach (var (key, _) in Filters)
            {
                builder.OpenElement(8, "option");
                builder.AddAttribute(9, "value", key);
                // FilterLabel, when given, replaces the localised key as the visible label.
                builder.AddContent(10, FilterLabel?.Invoke(key) ?? UiText.T(key));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(11, "label");
        builder.AddContent(12, UiText.T("Sortierung"));
        builder.OpenElement(13, "select");
        builder.AddAttribute(14, "aria-label", UiText.T("Sortierung"));
        // These values match the comparison in Sort, where only "desc" selects descending order.
        builder.AddAttribute(15, "value", descending ? "desc" : "asc");
        builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Sort));
        builder.OpenElement(17, "option");
        builder.AddAttribute(18, "value", "asc");
        builder.AddMarkupContent(19, "A–Z");
        builder.CloseElement();
        builder.OpenElement(20, "option");
        builder.AddAttribute(21, "value", "desc");
        builder.AddMarkupContent(22, "Z–A");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
    /// <summary>
    /// Count text: page 2 of 23 matches at size 10 reads "11–20 von 23 Einträgen", and page 3 gives
    /// 21–23 through Math.Min; when refined the unfiltered total is appended.
    /// </summary>
    private void BuildSummary(RenderTreeBuilder builder, int sequence, int total, int count, int pages)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "list-summary");
        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "list-count");
        builder.AddAttribute(4, "role", "status");
        builder.AddContent(5, pages > 1 ? UiText.F("{0}–{1} von {2} Einträgen", (page - 1) * pageSize + 1, Math.Min(page * pageSize, count), count) + (Refined ? UiText.F(" · {0} insgesamt", total) : "") : Refined ? UiText.F("{0} von {1} Einträgen", count, total) : UiText.F("{0} Einträge", total));
        builder.CloseElement();
        if (pages > 1)
        {
            builder.OpenElement(6, "nav");
            builder.AddAttribute(7, "class", "list-page-shortcuts");
            builder.AddAttribute(8, "aria-label", UiText.F("{0}: Seite wechseln", UiText.T(Label)));
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "icon-only");
            builder.AddAttribute(11, "title", UiText.T("Vorherige Seite"));
            builder.AddAttribute(12, "aria-label", UiText.T("Vorherige Seite"));
            builder.AddAttribute(13, "disabled", page == 1);
            // The buttons are disabled at the bounds, and the clamp in the next render also keeps
            // page within range.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => page--));
            AddIcon(builder, 15, "chevron-left");
            builder.CloseElement();
            builder.OpenElement(16, "span");
            builder.AddContent(17, page);
            builder.AddContent(18, " / ");
            builder.AddContent(19, pages);
            builder.CloseElement();
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "icon-only");
            builder.AddAttribute(22, "title", UiText.T("Nächste Seite"));
            builder.AddAttribute(23, "aria-label", UiText.T("Nächste Seite"));
            builder.AddAttribute(24, "disabled", page == pages);
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => page++));
            AddIcon(builder, 26, "chevron-right");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }
    /// <summary>
    /// Page-size picker plus full navigation; shown under the conditions checked in
    /// BuildRenderTree.
    /// </summary>
    private void BuildPagination(RenderTreeBuilder builder, int sequence, int pages)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "footer");
        builder.AddAttribute(1, "class", "list-pagination");
        builder.AddEventStopPropagationAttribute(2, "onchange", true);
        builder.OpenElement(3, "label");
        builder.AddContent(4, UiText.T("Pro Seite"));
        builder.OpenElement(5, "select");
        builder.AddAttribute(6, "value", BindConverter.FormatValue(pageSize));
        // The binder parses the selected string to an int before assigning it, and the page resets
        // so the new size starts from the top.
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder<int>(this, value => { pageSize = value; ResetPage(); }, pageSize));
        // Marks value as the attribute this handler updates, so the renderer treats the select as
        // bound to pageSize.
        builder.SetUpdatesAttributeName("value");
        foreach (var size in new[] { "5", "10", "25", "50" })
        {
            builder.OpenElement(8, "option");
            builder.AddAttribute(9, "value", size);
            builder.AddContent(10, size);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        if (pages > 1)
        {
            builder.OpenElement(11, "nav");
            builder.AddAttribute(12, "aria-label", UiText.F("{0}: Seiten", UiText.T(Label)));
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "icon-only");
            builder.AddAttribute(15, "aria-label", UiText.T("Erste Seite"));
            builder.AddAttribute(16, "disabled", page == 1);
            // Jumps straight to the first page; the last-page button uses the page count captured
            // in this render.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => page = 1));
            AddIcon(builder, 18, "chevrons-left");
            builder.CloseElement();
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "disabled", page == 1);
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => page--));
            AddIcon(builder, 22, "chevron-left");
            builder.AddContent(23, UiText.T("Zurück"));
            builder.CloseElement();
            builder.OpenElement(24, "span");
            builder.AddContent(25, UiText.F("Seite {0} von {1}", page, pages));
            builder.CloseElement();
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "disabled", page == pages);
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => page++));
            AddIcon(builder, 29, "chevron-right");
            builder.AddContent(30, UiText.T("Weiter"));
            builder.CloseElement();
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "icon-only");
            builder.AddAttribute(33, "aria-label", UiText.T("Letzte Seite"));
            builder.AddAttribute(34, "disabled", page == pages);
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => page = pages));
            AddIcon(builder, 36, "chevrons-right");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }
    /// <summary>
    /// A match needs every whitespace-separated term found case-insensitively in SearchText, e.g.
    /// "red  car" yields terms "red" and "car", both required, plus the selected filter predicate
    /// when its key exists. The result is then sorted by SortText or SearchText under the current
    /// culture, ignoring case.
    /// </summary>
    private List<TItem> SelectItems(List<TItem> source)
    {
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var result = source.Where(item => terms.All(term => SearchText(item).Contains(term, StringComparison.OrdinalIgnoreCase)) && (filter.Length == 0 || !Filters.TryGetValue(filter, out var predicate) || predicate(item)));
        return (descending ? result.OrderByDescending(SortText ?? SearchText, StringComparer.CurrentCultureIgnoreCase) : result.OrderBy(SortText ?? SearchText, StringComparer.CurrentCultureIgnoreCase)).ToList();
    }
    private void ResetPage() => page = 1;
    /// <summary>
    /// A null value becomes an empty query, i.e. no search.
    /// </summary>
    private void Search(ChangeEventArgs e) { query = e.Value?.ToString() ?? ""; ResetPage(); }
    private void Filter(ChangeEventArgs e) { filter = e.Value?.ToString() ?? ""; ResetPage(); }
    private void Sort(ChangeEventArgs e) { descending = e.Value?.ToString() == "desc"; ResetPage(); }
    /// <summary>
    /// Clears search, filter and sort direction, but keeps the chosen page size and leaves the
    /// toolbar expanded.
    /// </summary>
    public void Reset() { query = filter = ""; descending = false; ResetPage(); }
}
