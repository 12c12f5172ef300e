/*
 * Renders the current workspace's maps as a searchable, filterable list, with usage counts per row
 * and a two-step delete confirmed inline. Data comes from the injected store: it is loaded on
 * initialisation and reloaded whenever the store raises Changed, and Dispose removes that
 * subscription. Creating and editing are handed to the editor windows service with the kind "map"
 * and an optional map id. Load and delete failures reach the user through an error toast. A
 * read-only workspace disables adding, deleting and confirming, and turns the edit button into a
 * view button.
 */
using DORVIDEX.Local;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DORVIDEX.Maui.Components;

public class MapManagement : DORVIDEX.Localization.LocalizedComponent, IDisposable
{
    [Inject] private CastEditorWindows Editors { get; set; } = default!;
    [Inject] private CastLibraryStore Store { get; set; } = default!;
    /// <summary>
    /// One instance serves every row's logo lookup through Preview.
    /// </summary>
    private readonly CastImagePreview images = new();
    /// <summary>
    /// Starts empty so the first render has a list to enumerate. Reload replaces it with a new
    /// object and leaves the old one in place when loading fails.
    /// </summary>
    private CastLibrary data = new();
    /// <summary>
    /// The map waiting for delete confirmation. Only one row at a time shows the confirmation,
    /// because clicking delete on another row replaces this value.
    /// </summary>
    private CastMap? pending;
    private long messageRevision;
    private string? messageValue;

    /// <summary>
    /// Every assignment bumps the revision, including null and repeated text, so ToastMessage gets
    /// a new Revision even when the text is unchanged.
    /// </summary>
    private string? message { get => messageValue; set { messageValue = value; messageRevision++; } }

    /// <summary>
    /// Sequence numbers are fixed literals. Each conditional block (read-only note, logo,
    /// confirmation) keeps its own numbers, so the diff can match elements across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cast-management library-workspace");
        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Maps");
        builder.AddComponentParameter(4, "Description", DORVIDEX.Localization.UiText.T("Maps, Logos und Hintergründe im aktuellen Workspace verwalten."));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenElement(6, "button");
            header.AddAttribute(7, "disabled", Store.WorkspaceReadOnly);
            header.AddAttribute(8, "class", "primary");
            header.AddAttribute(9, "data-desktop-new");
            header.AddAttribute(10, "aria-keyshortcuts", "Control+N Meta+N");
            header.AddAttribute(11, "title", DORVIDEX.Localization.UiText.T("Hinzufügen · Strg+N"));
            // Every argument after the kind is null, which opens the editor for a new map rather
            // than an existing one.
            header.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editors.Open("map", null, null, null, null, null, null)));
            header.OpenComponent<DorvidexIcon>(13);
            header.AddComponentParameter(14, "Name", "plus");
            header.CloseComponent();
            header.AddContent(15, DORVIDEX.Localization.UiText.T("Map hinzufügen"));
            header.CloseElement();
        }));
        builder.CloseComponent();
        // Viewing and reusing stay possible here; only the controls that change data are disabled.
        if (Store.WorkspaceReadOnly)
        {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "support");
            builder.AddContent(18, DORVIDEX.Localization.UiText.T("Du hast Leserechte in diesem Workspace. Daten ansehen und vorhandene Matches für den eigenen Cast verwenden ist weiterhin möglich."));
            builder.CloseElement();
        }
        builder.OpenComponent<ToastMessage>(19);
        builder.AddComponentParameter(20, "Text", message);
        builder.AddComponentParameter(21, "Revision", messageRevision);
        builder.AddComponentParameter(22, "Kind", "error");
        builder.CloseComponent();
        builder.AddMarkupContent(23, "\r\n");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "library-surface library-map-collection");
        builder.OpenComponent<DataList<CastMap>>(26);
        builder.AddComponentParameter(27, "Items", (IEnumerable<CastMap>)data.Maps);
        // Rows are keyed by Id, so the list can track entries across reloads that return new
        // CastMap objects.
        builder.AddComponentParameter(28, "ItemKey", new Func<CastMap, object>(m => m.Id));
        builder.AddComponentParameter(29, "Label", "Maps");
        builder.AddComponentParameter(30, "SearchText", new Func<CastMap, string>(Search));
        builder.AddComponentParameter(31, "SortText", new Func<CastMap, string>(m => m.Name));
        builder.AddComponentParameter(32, "Filters", Filters);
        builder.AddComponentParameter(33, "AlwaysShowSearch", true);
        builder.AddComponentParameter(34, "SearchPlaceholder", DORVIDEX.Localization.UiText.T("Map oder CS2-Kennung"));
        builder.AddComponentParameter(35, "EmptyText", DORVIDEX.Localization.UiText.T("Noch keine Maps vorhanden. Mit Map hinzufügen eine Map mit CS2-Kennung anlegen."));
        builder.AddAttribute(36, "ChildContent", (RenderFragment<CastMap>)(map => entry =>
        {
            entry.OpenElement(37, "section");
            entry.AddAttribute(38, "class", "cast-list-entry library-record");
            // Keying the row by Id keeps the confirmation and the open details element with the
            // right map when filtering or sorting reorders rows.
            entry.SetKey(map.Id);
            entry.OpenElement(39, "div");
            entry.AddAttribute(40, "class", "library-record-main");
            entry.OpenElement(41, "div");
            entry.AddAttribute(42, "class", "library-record-identity map-identity");
            // A null result means no logo is available, and the img element is skipped entirely.
            var logo = MapArtwork.Source(map, false, Preview);
            if (logo is not null)
            {
                entry.OpenElement(43, "img");
                entry.AddAttribute(44, "class", "map-logo");
                entry.AddAttribute(45, "src", logo);
                entry.AddAttribute(46, "alt");
                entry.AddAttribute(47, "width", "56");
                entry.AddAttribute(48, "height", "56");
                entry.CloseElement();
            }
            entry.OpenElement(49, "div");
            entry.OpenElement(50, "h2");
            entry.AddContent(51, map.Name);
            entry.CloseElement();
            entry.OpenElement(52, "span");
            entry.AddContent(53, map.GameName);
            entry.CloseElement();
            entry.CloseElement();
            entry.CloseElement();
            entry.AddMarkupContent(54, "\r\n    ");
            entry.OpenElement(55, "div");
            entry.AddAttribute(56, "class", "library-record-meta");
            entry.OpenElement(57, "span");
            // Counts mappools, not matches. A pool counts once if its MapIds contain this map,
            // however many times it appears.
            entry.AddContent(58, DORVIDEX.Localization.UiText.F("{0} Mappools", data.MapPools.Count(p => p.MapIds.Contains(map.Id))));
            entry.CloseElement();
            entry.OpenElement(59, "span");
            // Uses the same predicate as Filters. A match counts once if the map is played or only
            // vetoed. For example, a match with MapIds [a] and a veto on b adds one to both a and
            // b.
            entry.AddContent(60, data.Matches.Count(m => m.MapIds.Contains(map.Id) || m.Vetos.Any(v => v.MapId == map.Id)));
            entry.AddContent(61, " Matches");
            entry.CloseElement();
            entry.CloseElement();
            entry.AddMarkupContent(62, "\r\n    ");
            entry.OpenElement(63, "div");
            entry.AddAttribute(64, "class", "library-record-actions");
            entry.OpenElement(65, "button");
            entry.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editors.Open("map", map.Id, null, null, null, null, null)));
            entry.OpenComponent<DorvidexIcon>(67);
            // The button stays enabled in read-only mode and opens the same editor with the map's
            // id; only the icon and label change.
            entry.AddComponentParameter(68, "Name", Store.WorkspaceReadOnly ? "eye" : "pencil");
            entry.CloseComponent();
            entry.AddContent(69, Store.WorkspaceReadOnly ? DORVIDEX.Localization.UiText.T("Ansehen") : DORVIDEX.Localization.UiText.T("Bearbeiten"));
            entry.CloseElement();
            entry.OpenElement(70, "details");
            entry.AddAttribute(71, "class", "competition-more");
            entry.OpenElement(72, "summary");
            entry.AddContent(73, DORVIDEX.Localization.UiText.T("Weitere Aktionen"));
            entry.CloseElement();
            entry.OpenElement(74, "button");
            entry.AddAttribute(75, "class", "button-subtle");
            entry.AddAttribute(76, "disabled", Store.WorkspaceReadOnly);
            // Only marks the map. Nothing is removed until the confirmation's second button calls
            // DeletePending.
            entry.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => pending = map));
            entry.OpenComponent<DorvidexIcon>(78);
            entry.AddComponentParameter(79, "Name", "trash");
            entry.CloseComponent();
            entry.AddContent(80, DORVIDEX.Localization.UiText.T("Map entfernen"));
            entry.CloseElement();
            entry.CloseElement();
            entry.CloseElement();
            entry.CloseElement();
            // Compares by Id rather than by reference, so the confirmation survives a Reload that
            // swaps in fresh CastMap objects.
            if (pending?.Id == map.Id)
            {
                entry.OpenElement(81, "div");
                entry.AddAttribute(82, "class", "inline-confirmation");
                entry.AddAttribute(83, "role", "alert");
                entry.OpenElement(84, "p");
                entry.AddMarkupContent(85, "„");
                // Shows the name captured when delete was clicked, which may differ from a newer
                // name loaded since.
                entry.AddContent(86, pending.Name);
                entry.AddMarkupContent(87, "“ entfernen? Diese Aktion kann nicht rückgängig gemacht werden.");
                entry.CloseElement();
                entry.OpenElement(88, "div");
                entry.AddAttribute(89, "class", "actions");
                entry.OpenElement(90, "button");
                entry.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => pending = null));
                entry.OpenComponent<DorvidexIcon>(92);
                entry.AddComponentParameter(93, "Name", "x");
                entry.CloseComponent();
                entry.AddContent(94, DORVIDEX.Localization.UiText.T("Abbrechen"));
                entry.CloseElement();
                entry.OpenElement(95, "button");
                entry.AddAttribute(96, "class", "button-danger");
                entry.AddAttribute(97, "disabled", Store.WorkspaceReadOnly);
                entry.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeletePending));
                entry.OpenComponent<DorvidexIcon>(99);
                entry.AddComponentParameter(100, "Name", "trash");
                entry.CloseComponent();
                entry.AddContent(101, DORVIDEX.Localization.UiText.T("Entfernen bestätigen"));
                entry.CloseElement();
                entry.CloseElement();
                entry.CloseElement();
            }
            entry.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Passes the store along with the url so the preview helper can resolve the image within the
    /// current workspace.
    /// </summary>
    private string? Preview(string url) => images.Read(Store, url);

    /// <summary>
    /// Name and game name are joined with a space, so a search matches either one, as the
    /// placeholder suggests.
    /// </summary>
    private static string Search(CastMap map) => map.Name + " " + map.GameName;
    /// <summary>
    /// A new dictionary is built on each read, and its lambdas read the data field when they run,
    /// so filtering always uses the latest load. The two entries are exact complements, so each map
    /// passes exactly one.
    /// </summary>
    private IReadOnlyDictionary<string, Func<CastMap, bool>> Filters => new Dictionary<string, Func<CastMap, bool>>
    {
        ["In Matches verwendet"] = map => data.Matches.Any(m => m.MapIds.Contains(map.Id) || m.Vetos.Any(v => v.MapId == map.Id)),
        ["Nicht zugeordnet"] = map => !data.Matches.Any(m => m.MapIds.Contains(map.Id) || m.Vetos.Any(v => v.MapId == map.Id))
    };

    /// <summary>
    /// Loads first and subscribes afterwards, so the first render already has data.
    /// </summary>
    protected override void OnInitialized() { Reload(); Store.Changed += Changed; }
    private void Reload()
    {
        // Only file, JSON and permission errors are caught. In that case data keeps its previous
        // content and the error toast is shown. Any other exception propagates.
        try { data = Store.Load(); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { message = DORVIDEX.Localization.UiText.T("Maps konnten nicht geladen werden."); }
    }
    /// <summary>
    /// The store may raise Changed from another thread. InvokeAsync moves the reload and the
    /// re-render onto the renderer's context. The returned task is not awaited.
    /// </summary>
    private void Changed() => InvokeAsync(() => { Reload(); StateHasChanged(); });
    /// <summary>
    /// Read-only state is checked again at click time, because the disabled attribute reflects only
    /// the last render.
    /// </summary>
    private void DeletePending() { if (!Store.WorkspaceReadOnly && pending is not null) Delete(pending); }
    private void Delete(CastMap map)
    {
        // The confirmation and the toast are cleared only after a successful delete. On failure
        // pending stays set, so the confirmation remains visible. An InvalidDataException shows
        // its own message; file and permission errors show a generic one.
        try { Store.DeleteMap(map); pending = null; message = null; }
        catch (InvalidDataException ex) { message = ex.Message; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { message = DORVIDEX.Localization.UiText.T("Map konnte nicht entfernt werden."); }
    }
    /// <summary>
    /// Unsubscribing stops the store from calling into a component that is gone, and lets the
    /// component be collected.
    /// </summary>
    public void Dispose() => Store.Changed -= Changed;
}
