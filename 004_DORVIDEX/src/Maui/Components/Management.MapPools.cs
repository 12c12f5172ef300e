/*
 * Shows the workspace's map pools as a searchable, filterable list and lets the user open the pool
 * editor or remove a pool after an inline confirmation. The component loads a CastLibrary snapshot
 * from the injected store into data, and both the render code and the search and filter delegates
 * read from that snapshot. The store's Changed event triggers a reload and re-render, and Dispose
 * detaches that handler. A delete runs in two steps: the row's remove button stores the pool in
 * pending, and only the confirm button calls the store. Errors from loading or deleting are shown
 * through the toast.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using System.Text.Json;

namespace DORVIDEX.Maui.Components;

public class MapPoolManagement : LocalizedComponent, IDisposable
{
    [Inject] private DORVIDEX.Local.CastLibraryStore Store { get; set; } = default!;
    [Inject] private CastEditorWindows Editors { get; set; } = default!;
    /// <summary>
    /// Starts as an empty library so rendering works before the first load or after a failed one;
    /// Reload replaces the whole object rather than merging into it.
    /// </summary>
    private CastLibrary data = new();
    /// <summary>
    /// The pool whose removal awaits confirmation; null means no confirmation is open, and choosing
    /// remove on another row replaces it.
    /// </summary>
    private CastMapPool? pending;
    private long messageRevision;
    private string? messageValue;
    /// <summary>
    /// Every assignment, including null or the same text again, increments messageRevision, so the
    /// toast receives a new Revision value each time.
    /// </summary>
    private string? message
    {
        get => messageValue;
        set { messageValue = value; messageRevision++; }
    }
    /// <summary>
    /// Search text is the pool name followed by the name and game name of every library map whose
    /// Id is in the pool, so searching for a map finds the pools that contain it.
    /// </summary>
    private string Search(CastMapPool p) => p.Name + " " + string.Join(" ", data.Maps.Where(m => p.MapIds.Contains(m.Id)).Select(m => m.Name + " " + m.GameName));
    /// <summary>
    /// Rebuilt on each access, so the predicates always read the current data; the keys are the
    /// filter labels, and the two match filters are exact complements of each other.
    /// </summary>
    private IReadOnlyDictionary<string, Func<CastMapPool, bool>> Filters => new Dictionary<string, Func<CastMapPool, bool>> { ["In Matches verwendet"] = p => data.Matches.Any(m => m.MapPoolId == p.Id), ["Nicht verwendet"] = p => data.Matches.All(m => m.MapPoolId != p.Id), ["Ohne Maps"] = p => p.MapIds.Count == 0 };

    /// <summary>
    /// Sequence numbers are fixed literals shared with RenderPool, which continues at 37; changing
    /// them breaks the renderer's diffing between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cast-management library-workspace");
        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", UiText.T("Mappools"));
        builder.AddComponentParameter(4, "Description", UiText.T("Verfügbare Maps für Matches und Pick/Ban zusammenstellen."));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenElement(6, "button");
            header.AddAttribute(7, "disabled", Store.WorkspaceReadOnly);
            header.AddAttribute(8, "class", "primary");
            header.AddAttribute(9, "data-desktop-new");
            header.AddAttribute(10, "aria-keyshortcuts", "Control+N Meta+N");
            header.AddAttribute(11, "title", UiText.T("Hinzufügen · Strg+N"));
            // Opens the "pool" editor without an id; the row buttons pass the pool's Id instead.
            header.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Editors.Open("pool", null, null, null, null, null, null); }));
            header.OpenComponent<DorvidexIcon>(13);
            header.AddComponentParameter(14, "Name", "plus");
            header.CloseComponent();
            header.AddContent(15, UiText.T("Mappool hinzufügen"));
            header.CloseElement();
        }));
        builder.CloseComponent();
        // The read-only notice only informs; the add and remove buttons are disabled on their own
        // through WorkspaceReadOnly.
        if (Store.WorkspaceReadOnly)
        {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "support");
            builder.AddContent(18, UiText.T("Du hast Leserechte in diesem Workspace. Daten ansehen und vorhandene Matches für den eigenen Cast verwenden ist weiterhin möglich."));
            builder.CloseElement();
        }
        builder.OpenComponent<ToastMessage>(19);
        builder.AddComponentParameter(20, "Text", message);
        builder.AddComponentParameter(21, "Revision", messageRevision);
        builder.AddComponentParameter(22, "Kind", "error");
        builder.CloseComponent();
        builder.AddMarkupContent(23, "\r\n");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "library-surface library-pool-collection");
        builder.OpenComponent<DataList<CastMapPool>>(26);
        builder.AddComponentParameter(27, "Items", (IEnumerable<CastMapPool>)data.MapPools);
        builder.AddComponentParameter(28, "ItemKey", (Func<CastMapPool, object>)(p => p.Id));
        builder.AddComponentParameter(29, "Label", UiText.T("Mappools"));
        builder.AddComponentParameter(30, "SearchText", (Func<CastMapPool, string>)Search);
        builder.AddComponentParameter(31, "SortText", (Func<CastMapPool, string>)(p => p.Name));
        builder.AddComponentParameter(32, "Filters", Filters);
        builder.AddComponentParameter(33, "AlwaysShowSearch", true);
        builder.AddComponentParameter(34, "SearchPlaceholder", UiText.T("Mappool oder enthaltene Map"));
        builder.AddComponentParameter(35, "EmptyText", UiText.T("Noch keine Mappools vorhanden. Mit Mappool hinzufügen die Maps für deine Matches zusammenstellen."));
        // Each item is drawn by RenderPool inside the builder that DataList supplies.
        builder.AddComponentParameter(36, "ChildContent", (RenderFragment<CastMapPool>)(pool => entry => RenderPool(entry, pool)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPool(RenderTreeBuilder entry, CastMapPool pool)
    {
        entry.OpenElement(37, "section");
        entry.AddAttribute(38, "class", "cast-list-entry library-record");
        // Keying by Id keeps each row's DOM tied to its pool when filtering or sorting reorders
        // the list.
        entry.SetKey(pool.Id);
        entry.OpenElement(39, "div");
        entry.AddAttribute(40, "class", "library-record-main");
        entry.OpenElement(41, "div");
        entry.AddAttribute(42, "class", "library-record-identity");
        entry.OpenElement(43, "h2");
        entry.AddContent(44, pool.Name);
        entry.CloseElement();
        entry.CloseElement();
        entry.AddMarkupContent(45, "\r\n    ");
        entry.OpenElement(46, "div");
        entry.AddAttribute(47, "class", "library-record-meta");
        entry.OpenElement(48, "span");
        // The count comes from MapIds, while the description below lists only the ids that match a
        // map in data.Maps.
        entry.AddContent(49, pool.MapIds.Count);
        entry.AddContent(50, " Maps");
        entry.CloseElement();
        entry.OpenElement(51, "span");
        // Counts the matches that reference this pool by MapPoolId, the same test the "In Matches
        // verwendet" filter uses.
        entry.AddContent(52, data.Matches.Count(m => m.MapPoolId == pool.Id));
        entry.AddContent(53, " Matches");
        entry.CloseElement();
        entry.CloseElement();
        entry.AddMarkupContent(54, "\r\n    ");
        entry.OpenElement(55, "div");
        entry.AddAttribute(56, "class", "library-record-actions");
        entry.OpenElement(57, "button");
        entry.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Editors.Open("pool", pool.Id, null, null, null, null, null); }));
        entry.OpenComponent<DorvidexIcon>(59);
        // In a read-only workspace the same button stays active but shows the view icon and label,
        // so the editor can still be opened.
        entry.AddComponentParameter(60, "Name", Store.WorkspaceReadOnly ? "eye" : "pencil");
        entry.CloseComponent();
        entry.AddContent(61, Store.WorkspaceReadOnly ? UiText.T("Ansehen") : UiText.T("Bearbeiten"));
        entry.CloseElement();
        entry.OpenElement(62, "details");
        entry.AddAttribute(63, "class", "competition-more");
        entry.OpenElement(64, "summary");
        entry.AddContent(65, UiText.T("Weitere Aktionen"));
        entry.CloseElement();
        entry.OpenElement(66, "button");
        entry.AddAttribute(67, "class", "button-subtle");
        entry.AddAttribute(68, "disabled", Store.WorkspaceReadOnly);
        // Only marks the pool; nothing is deleted until the confirmation's confirm button is
        // clicked.
        entry.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pending = pool; }));
        entry.OpenComponent<DorvidexIcon>(70);
        entry.AddComponentParameter(71, "Name", "trash");
        entry.CloseComponent();
        entry.AddContent(72, UiText.T("Mappool entfernen"));
        entry.CloseElement();
        entry.CloseElement();
        entry.CloseElement();
        entry.CloseElement();
        entry.OpenElement(73, "p");
        entry.AddAttribute(74, "class", "support library-record-description");
        var mapNames = data.Maps.Where(m => pool.MapIds.Contains(m.Id)).OrderBy(m => m.Name).Select(m => m.Name);
        // Names are sorted alphabetically; a pool with no ids shows the placeholder text instead
        // of an empty string.
        entry.AddContent(75, pool.MapIds.Count == 0 ? UiText.T("Noch keine Maps ausgewählt.") : string.Join(", ", mapNames));
        entry.CloseElement();
        // Comparing by Id instead of by reference keeps the confirmation under the right row after
        // a reload replaces the pool objects in data.
        if (pending is not null && pending.Id == pool.Id)
        {
            entry.OpenElement(76, "div");
            entry.AddAttribute(77, "class", "inline-confirmation");
            entry.AddAttribute(78, "role", "alert");
            entry.OpenElement(79, "p");
            entry.AddMarkupContent(80, "„");
            entry.AddContent(81, pending.Name);
            entry.AddMarkupContent(82, "“ entfernen? Diese Aktion kann nicht rückgängig gemacht werden.");
            entry.CloseElement();
            entry.OpenElement(83, "div");
            entry.AddAttribute(84, "class", "actions");
            entry.OpenElement(85, "button");
            entry.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pending = null; }));
            entry.OpenComponent<DorvidexIcon>(87);
            entry.AddComponentParameter(88, "Name", "x");
            entry.CloseComponent();
            entry.AddContent(89, UiText.T("Abbrechen"));
            entry.CloseElement();
            entry.OpenElement(90, "button");
            entry.AddAttribute(91, "class", "button-danger");
            entry.AddAttribute(92, "disabled", Store.WorkspaceReadOnly);
            entry.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeletePending));
            entry.OpenComponent<DorvidexIcon>(94);
            entry.AddComponentParameter(95, "Name", "trash");
            entry.CloseComponent();
            entry.AddContent(96, UiText.T("Entfernen bestätigen"));
            entry.CloseElement();
            entry.CloseElement();
            entry.CloseElement();
        }
        entry.CloseElement();
    }

    /// <summary>
    /// The first load runs before subscribing, so later changes from the store trigger Reload.
    /// </summary>
    protected override void OnInitialized() { Reload(); Store.Changed += Changed; }
    private void Reload()
    {
        // If loading throws one of the listed exceptions, data keeps its previous value and the
        // error goes to the toast; any other exception propagates.
        try { data = Store.Load(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { message = UiText.T("Mappools konnten nicht geladen werden."); }
    }
    /// <summary>
    /// InvokeAsync runs the reload and StateHasChanged on the component's dispatcher, whatever
    /// thread raised the store event.
    /// </summary>
    private void Changed() => InvokeAsync(() => { Reload(); StateHasChanged(); });
    /// <summary>
    /// Checks read-only mode and pending again, so the delete also stops if the disabled state of
    /// the button is bypassed.
    /// </summary>
    private void DeletePending() { if (!Store.WorkspaceReadOnly && pending is not null) { Delete(pending); } }
    private void Delete(CastMapPool pool)
    {
        // pending is cleared only after a successful delete, so a failure leaves the confirmation
        // open for another try.
        try { Store.DeleteMapPool(pool); pending = null; message = null; }
        catch (InvalidDataException ex) { message = ex.Message; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { message = UiText.T("Mappool konnte nicht entfernt werden."); }
    }
    /// <summary>
    /// Unsubscribes, so the store no longer calls Changed on a disposed component.
    /// </summary>
    public void Dispose() => Store.Changed -= Changed;
}
