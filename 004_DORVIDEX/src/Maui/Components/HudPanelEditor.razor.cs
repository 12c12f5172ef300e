/*
 * Edits the panel settings of one HUD package version inside a cast editor session, building a
 * tabbed form by hand with RenderTreeBuilder. OnInitialized splits Session.Id into a HUD id and a
 * version, registers use of the package and calls Load, which fetches the section schema, the HUD
 * name and the saved state from the runtime. Field edits pass through Set into the in-memory draft
 * and mark the session dirty; Save stores and applies that draft, while action fields go straight
 * to connected outputs through Fire. Template and image operations read and write through
 * CastLibraryStore. A cancellation source tied to the workspace directory and to Dispose stops
 * uploads that outlive their workspace.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

public class HudPanelEditor : LocalizedComponent, IDisposable
{
    [Inject] private CastLibraryStore Library { get; set; } = default!;
    [Inject] private LocalRuntime Runtime { get; set; } = default!;
    [Parameter, EditorRequired] public CastEditorSession Session { get; set; } = default!;
    /// <summary>
    /// Sections and inputs of the panel as returned by the runtime for this id and version; it
    /// stays empty until Load succeeds, so no tabs or fields render.
    /// </summary>
    private HudPanelSection[] schema = [];
    /// <summary>
    /// Unsaved working copy of the panel values; while it is null, BuildRenderTree shows only the
    /// header and toast, so every handler that reaches it through a rendered control can rely on it
    /// being set.
    /// </summary>
    private HudPanelState? draft;
    private string id = "";
    private string version = "";
    private string title = "HUD";
    /// <summary>
    /// Name of the visible section; SelectSection accepts only names present in schema, and Load
    /// falls back to the first section when the previous name disappears.
    /// </summary>
    private string active = "";
    private string messageValue = "";
    /// <summary>
    /// Incremented on every assignment to the message property, including null or repeated text,
    /// and passed to ToastMessage next to the text.
    /// </summary>
    private long messageRevision;
    private string messageKind = "success";
    /// <summary>
    /// Handle returned by HudPackageStore.BeginUse; it is held for the component's lifetime and
    /// passed back to EndUse in Dispose.
    /// </summary>
    private Guid? packageUse;
    private HudPackageStore? packageStore;
    /// <summary>
    /// Library data directory captured at initialization; CurrentWorkspace compares against it to
    /// detect that the library has switched workspaces.
    /// </summary>
    private string workspaceDirectory = "";
    /// <summary>
    /// Cancelled either when LibraryChanged sees a different workspace or in Dispose; Upload passes
    /// its token to the file read so an import in flight stops.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly CastImagePreview images = new();
    /// <summary>
    /// Either "reload" or "template" while a discard confirmation is shown, otherwise null;
    /// ConfirmDiscard dispatches on these exact strings.
    /// </summary>
    private string? pendingDiscard;
    private bool uploading;
    private bool hasError;
    private bool disposed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The toast host and message sit outside the workspace block so an initialization or load
        // error is still visible when draft is null.
        builder.OpenComponent<ToastHost>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "cast-editor hud-panel-editor");
            content.OpenComponent<PageHeader>(4);
            content.AddComponentParameter(5, "Title", title + " · Panel");
            content.AddComponentParameter(6, "Description", version + UiText.T(" · Einstellungen gelten für alle Ausgaben dieser HUD-Version."));
            content.CloseComponent();
            content.OpenComponent<ToastMessage>(8);
            content.AddComponentParameter(9, "Text", message);
            content.AddComponentParameter(10, "Revision", messageRevision);
            content.AddComponentParameter(11, "Kind", hasError ? "error" : messageKind);
            content.CloseComponent();
            // Sequence numbers in each Build method are fixed per call site, so Blazor can diff
            // repeated renders of the loops and conditional blocks correctly.
            if (draft is not null) BuildWorkspace(content);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void BuildWorkspace(RenderTreeBuilder builder)
    {
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "hud-panel-workspace");
        builder.OpenElement(14, "nav");
        builder.AddAttribute(15, "class", "view-tabs hud-panel-navigation");
        builder.AddAttribute(16, "role", "tablist");
        builder.AddAttribute(17, "aria-orientation", "vertical");
        builder.AddAttribute(18, "aria-label", UiText.T(""));
        // Tabs use a roving tabindex: only the selected tab gets 0, the rest -1, matching the
        // aria-selected flag, and all are disabled during an upload.
        foreach (var section in schema)
        {
            var selected = active == section.Name;
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "id", "hud-panel-tab-" + section.Name);
            builder.AddAttribute(21, "role", "tab");
            builder.AddAttribute(22, "aria-controls", "hud-panel-page-" + section.Name);
            builder.AddAttribute(23, "aria-selected", selected ? "true" : "false");
            builder.AddAttribute(24, "tabindex", selected ? "0" : "-1");
            builder.AddAttribute(25, "disabled", uploading);
            builder.AddAttribute(26, "class", selected ? "selected" : "");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSection(section.Name)));
            builder.AddContent(28, section.Label);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(30, "fieldset");
        builder.AddAttribute(31, "class", "editor-fields hud-panel-content");
        builder.AddAttribute(32, "disabled", uploading);
        builder.AddAttribute(33, "aria-busy", uploading ? "true" : "false");
        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "class", "hud-panel-section-picker");
        builder.AddContent(36, UiText.T(""));
        builder.OpenElement(37, "select");
        builder.AddAttribute(38, "value", active);
        // The select picker and the tab buttons both route through SelectSection, so either
        // control can change the section and they stay in sync through the shared active field.
        builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SelectSection(e.Value?.ToString())));
        foreach (var option in schema)
        {
            builder.OpenElement(40, "option");
            builder.AddAttribute(41, "value", option.Name);
            builder.AddContent(42, option.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Every section is rendered and the inactive ones are only hidden, so switching tabs
        // changes an attribute instead of rebuilding the fields; SetKey on the name keeps each
        // section matched to its own DOM across renders.
        foreach (var section in schema)
        {
            builder.OpenElement(43, "section");
            builder.AddAttribute(44, "id", "hud-panel-page-" + section.Name);
            builder.AddAttribute(45, "role", "tabpanel");
            builder.AddAttribute(46, "aria-labelledby", "hud-panel-tab-" + section.Name);
            builder.AddAttribute(47, "tabindex", "0");
            builder.AddAttribute(48, "class", "hud-panel-fields");
            builder.AddAttribute(49, "hidden", section.Name != active);
            builder.AddAttribute(50, "aria-label", section.Label);
            builder.SetKey(section.Name);
            foreach (var field in section.Inputs) BuildField(builder, section, field);
            builder.CloseElement();
        }

        BuildTemplateSection(builder);
        builder.CloseElement();
        builder.CloseElement();

        if (uploading)
        {
            builder.OpenComponent<OperationProgress>(155);
            builder.AddComponentParameter(156, "Label", UiText.T("Bild wird eingelesen …"));
            builder.CloseComponent();
        }
        if (pendingDiscard != null) BuildDiscardConfirmation(builder);
        BuildFooter(builder);
    }

    private void BuildField(RenderTreeBuilder builder, HudPanelSection section, HudPanelInput field)
    {
        // Combining section and field names keeps input ids unique when two sections contain a
        // field of the same name, and links each label's for attribute to its input.
        var inputId = "panel-" + section.Name + "-" + field.Name;
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "hud-panel-field");
        builder.SetKey(field.Name);
        if (field.Type == HudPanelFieldType.Checkbox)
        {
            builder.OpenElement(53, "label");
            builder.AddAttribute(54, "class", "hud-panel-check");
            builder.OpenElement(55, "input");
            builder.AddAttribute(56, "type", "checkbox");
            builder.AddAttribute(57, "checked", draft!.Flag(section.Name, field.Name));
            // The checkbox change event carries a bool; any other payload is stored as false.
            builder.AddAttribute(58, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(section.Name, field.Name, e.Value is bool value && value)));
            builder.CloseElement();
            builder.AddContent(59, field.Label);
            builder.CloseElement();
        }
        else if (field.Type == HudPanelFieldType.Action)
        {
            builder.OpenElement(60, "span");
            builder.AddContent(61, field.Label);
            builder.CloseElement();
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "actions");
            if (field.Values is { Length: > 0 })
            {
                foreach (var choice in field.Values)
                {
                    builder.OpenElement(64, "button");
                    builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Fire(section.Name, field.Name, choice.Name)));
                    builder.OpenComponent<DorvidexIcon>(66);
                    builder.AddComponentParameter(67, "Name", "player-play");
                    builder.CloseComponent();
                    builder.AddContent(68, choice.Label);
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Fire(section.Name, field.Name, null)));
                builder.OpenComponent<DorvidexIcon>(71);
                builder.AddComponentParameter(72, "Name", "player-play");
                builder.CloseComponent();
                builder.AddContent(73, field.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(74, "small");
            builder.AddAttribute(75, "class", "support");
            builder.AddContent(76, UiText.T("Wird sofort ausgeführt."));
            builder.CloseElement();
        }
        else if (field.Type is HudPanelFieldType.Image or HudPanelFieldType.Images)
        {
            builder.OpenElement(77, "label");
            builder.AddAttribute(78, "for", inputId);
            builder.AddContent(79, field.Label);
            builder.CloseElement();
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "hud-panel-images");
            // Images returns a one-element array for a single-image field with a non-empty value,
            // so both image types share this preview and remove loop.
            foreach (var url in Images(section.Name, field))
            {
                builder.OpenElement(83, "div");
                builder.OpenElement(84, "img");
                builder.AddAttribute(85, "src", Preview(url));
                builder.AddAttribute(86, "alt", field.Label);
                builder.CloseElement();
                builder.OpenElement(87, "button");
                builder.AddAttribute(88, "class", "button-subtle");
                builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(section.Name, field, url)));
                builder.OpenComponent<DorvidexIcon>(90);
                builder.AddComponentParameter(91, "Name", "trash");
                builder.CloseComponent();
                builder.AddContent(92, UiText.T("Entfernen"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            // InputFile is bound to the same id as the label above; uploads are handled by Upload
            // with the section and field captured in the closure.
            builder.OpenComponent<InputFile>(94);
            builder.AddComponentParameter(95, "id", inputId);
            builder.AddComponentParameter(96, "accept", "image/png,image/jpeg");
            builder.AddComponentParameter(97, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, e => Upload(e, section.Name, field)));
            builder.AddComponentParameter(98, "disabled", uploading);
            builder.CloseComponent();
            builder.OpenElement(100, "small");
            builder.AddAttribute(101, "class", "support");
            builder.AddContent(102, UiText.T("PNG oder JPEG, maximal 4 MB."));
            builder.AddContent(103, field.Type == HudPanelFieldType.Images ? " " + UiText.T("Bis zu 16 Bilder.") : "");
            builder.CloseElement();
        }
        else if (field.Type == HudPanelFieldType.Text)
        {
            builder.OpenElement(104, "label");
            builder.AddAttribute(105, "for", inputId);
            builder.AddContent(106, field.Label);
            builder.CloseElement();
            builder.OpenElement(107, "input");
            builder.AddAttribute(108, "id", inputId);
            builder.AddAttribute(109, "maxlength", "4096");
            builder.AddAttribute(110, "value", draft!.Text(section.Name, field.Name));
            builder.AddAttribute(111, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(section.Name, field.Name, e.Value?.ToString() ?? "")));
            builder.CloseElement();
        }
        else
        {
            // Any field type not matched above is rendered as a select whose options come from
            // Choices.
            var choices = Choices(field);
            var selected = draft!.Text(section.Name, field.Name) ?? "";
            builder.OpenElement(112, "label");
            builder.AddAttribute(113, "for", inputId);
            builder.AddContent(114, field.Label);
            builder.CloseElement();
            builder.OpenElement(115, "select");
            builder.AddAttribute(116, "id", inputId);
            builder.AddAttribute(117, "value", selected);
            builder.AddAttribute(118, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(section.Name, field.Name, e.Value?.ToString() ?? "")));
            builder.OpenElement(119, "option");
            builder.AddAttribute(120, "value");
            builder.AddContent(121, UiText.T("Keine Auswahl"));
            builder.CloseElement();
            // A stored value missing from the current choices, such as a deleted team, is kept as
            // an extra option so the select still shows it instead of silently changing to no
            // selection; choosing another option replaces it.
            if (selected.Length > 0 && !choices.Any(c => c.Name == selected))
            {
                builder.OpenElement(122, "option");
                builder.AddAttribute(123, "value", selected);
                builder.AddContent(124, UiText.F("Nicht mehr verfügbar ({0})", selected));
                builder.CloseElement();
            }
            foreach (var choice in choices)
            {
                builder.OpenElement(125, "option");
                builder.AddAttribute(126, "value", choice.Name);
                builder.AddContent(127, choice.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildTemplateSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(128, "details");
        builder.AddAttribute(129, "class", "form-section");
        builder.OpenElement(130, "summary");
        builder.OpenComponent<DorvidexIcon>(131);
        builder.AddComponentParameter(132, "Name", "copy");
        builder.CloseComponent();
        builder.AddContent(133, UiText.T("Workspace-Vorlage"));
        builder.CloseElement();
        builder.OpenElement(135, "p");
        builder.AddAttribute(136, "class", "support");
        builder.AddContent(137, UiText.T("Eine gemeinsame Vorlage für dieses HUD speichern oder in deinen Entwurf übernehmen. Kompatible Werte werden bei Updates übernommen. Erst Speichern und anwenden ändert die laufende Ausgabe."));
        builder.CloseElement();
        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "actions");
        builder.OpenElement(141, "button");
        // Saving a template is blocked in a read-only workspace, while applying one stays
        // available because it only changes the local draft.
        builder.AddAttribute(142, "disabled", Library.WorkspaceReadOnly);
        builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveTemplate));
        builder.OpenComponent<DorvidexIcon>(144);
        builder.AddComponentParameter(145, "Name", "device-floppy");
        builder.CloseComponent();
        builder.AddContent(146, UiText.T("Als Vorlage speichern"));
        builder.CloseElement();
        builder.OpenElement(147, "button");
        builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestTemplate));
        builder.OpenComponent<DorvidexIcon>(149);
        builder.AddComponentParameter(150, "Name", "copy");
        builder.CloseComponent();
        builder.AddContent(151, UiText.T("Vorlage übernehmen"));
        builder.CloseElement();
        builder.CloseElement();
        if (Library.WorkspaceReadOnly)
        {
            builder.OpenElement(152, "p");
            builder.AddAttribute(153, "class", "support");
            builder.AddContent(154, UiText.T("Du darfst Vorlagen verwenden, aber nicht in diesem Workspace ändern."));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildDiscardConfirmation(RenderTreeBuilder builder)
    {
        builder.OpenElement(157, "div");
        builder.AddAttribute(158, "class", "inline-confirmation");
        builder.AddAttribute(159, "role", "alert");
        builder.OpenElement(160, "p");
        // Any pending value other than "template" shows the reload wording, which covers the
        // "reload" case.
        builder.AddContent(161, pendingDiscard == "template"
            ? UiText.T("Die Workspace-Vorlage ersetzt deine ungespeicherten Eingaben. Fortfahren?")
            : UiText.T("Ungespeicherte Änderungen verwerfen und den gespeicherten Stand laden?"));
        builder.CloseElement();
        builder.OpenElement(162, "div");
        builder.AddAttribute(163, "class", "actions");
        builder.OpenElement(164, "button");
        // Cancelling only clears pendingDiscard; the draft and the dirty flag are left as they
        // are.
        builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pendingDiscard = null; }));
        builder.OpenComponent<DorvidexIcon>(166);
        builder.AddComponentParameter(167, "Name", "x");
        builder.CloseComponent();
        builder.AddContent(168, UiText.T("Weiter bearbeiten"));
        builder.CloseElement();
        builder.OpenElement(169, "button");
        builder.AddAttribute(170, "class", "button-danger");
        builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDiscard));
        builder.OpenComponent<DorvidexIcon>(172);
        builder.AddComponentParameter(173, "Name", "arrow-back-up");
        builder.CloseComponent();
        builder.AddContent(174, UiText.T("Änderungen verwerfen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(175, "footer");
        builder.AddAttribute(176, "class", "cast-editor-actions hud-panel-footer");
        builder.OpenElement(177, "span");
        builder.AddAttribute(178, "class", "editor-save-state");
        builder.AddAttribute(179, "role", "status");
        builder.AddContent(180, Session.Dirty ? UiText.T("Ungespeicherte Änderungen") : UiText.T("Gespeicherter Stand"));
        builder.CloseElement();
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "actions");
        builder.OpenElement(184, "button");
        builder.AddAttribute(185, "disabled", uploading);
        // Closing is delegated to the session; the component does nothing with a dirty draft here.
        builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Session.Close));
        builder.OpenComponent<DorvidexIcon>(187);
        builder.AddComponentParameter(188, "Name", "x");
        builder.CloseComponent();
        builder.AddContent(189, UiText.T("Schließen"));
        builder.CloseElement();
        builder.OpenElement(190, "button");
        builder.AddAttribute(191, "class", "button-subtle");
        builder.AddAttribute(192, "disabled", uploading);
        builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestReload));
        builder.OpenComponent<DorvidexIcon>(194);
        builder.AddComponentParameter(195, "Name", "arrow-back-up");
        builder.CloseComponent();
        builder.AddContent(196, Session.Dirty ? UiText.T("Verwerfen") : UiText.T("Neu laden"));
        builder.CloseElement();
        builder.OpenElement(197, "button");
        builder.AddAttribute(198, "class", "primary");
        builder.AddAttribute(199, "data-desktop-save");
        builder.AddAttribute(200, "aria-keyshortcuts", "Control+S Meta+S");
        // Saving needs unsaved changes, and is blocked while an image import could still write
        // into the draft.
        builder.AddAttribute(201, "disabled", !Session.Dirty || uploading);
        builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.OpenComponent<DorvidexIcon>(203);
        builder.AddComponentParameter(204, "Name", "device-floppy");
        builder.CloseComponent();
        builder.AddContent(205, UiText.T("Speichern und anwenden"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Ignored while uploading, and for names not in the schema, including the null that a select
    /// event without a value yields.
    /// </summary>
    private void SelectSection(string? name)
    {
        if (!uploading && schema.Any(section => section.Name == name))
            active = name!;
    }

    /// <summary>
    /// Assigning null clears the displayed text; the null-forgiving operator only silences the
    /// nullable warning, and messageValue really holds null then.
    /// </summary>
    private string? message
    {
        get => messageValue;
        set { messageValue = value!; messageRevision++; }
    }
    /// <summary>
    /// Case-insensitive comparison treats directory paths that differ only in letter case as the
    /// same workspace; after Dispose this is always false.
    /// </summary>
    private bool CurrentWorkspace => !disposed && string.Equals(Library.DataDirectory, workspaceDirectory, StringComparison.OrdinalIgnoreCase);
    private string? Preview(string url) => images.Read(Library, url);
    /// <summary>
    /// The directory is captured and the Changed handler attached before any step that can return
    /// early, so Dispose can detach it on every path.
    /// </summary>
    protected override void OnInitialized()
    {
        workspaceDirectory = Library.DataDirectory;
        Library.Changed += LibraryChanged;
        // Session.Id must be exactly "id/version": "scoreboard/2.1.0" gives id "scoreboard" and
        // version "2.1.0", while a null id, "scoreboard" or "a/b/c" stops with an error and leaves
        // draft null.
        var parts = (Session.Id ?? "").Split('/');
        if (parts.Length != 2) { message = UiText.T("HUD-Zuordnung fehlt."); hasError = true; return; }
        (id, version) = (parts[0], parts[1]);
        // An InvalidDataException from BeginUse ends initialization with no package use recorded,
        // so Dispose has nothing to release.
        try { packageStore = Runtime.HudPackages; packageUse = packageStore.BeginUse(id, version); }
        catch (InvalidDataException error) { message = error.Message; hasError = true; return; }
        Load();
    }
    /// <summary>
    /// Reloads schema, display name and stored values, then marks the session clean; any exception,
    /// including Single finding zero or several matching known versions, becomes the error message
    /// and leaves the earlier schema and draft in place.
    /// </summary>
    private void Load()
    {
        try
        {
            schema = Runtime.HudPanels.Schema(id, version);
            title = Runtime.HudPackages.KnownVersions().Single(p => p.Manifest.Id == id && p.Manifest.Version == version).Manifest.Name;
            draft = Runtime.HudPanels.Load(id, version);
            // The current section survives a reload when it still exists; with an empty schema
            // active becomes "".
            if (!schema.Any(s => s.Name == active)) active = schema.FirstOrDefault()?.Name ?? "";
            Session.Dirty = false; message = null; hasError = false;
        }
        catch (Exception error) { message = error.Message; hasError = true; }
    }
    /// <summary>
    /// Only a dirty session needs confirmation; a clean one reloads or applies the template at
    /// once.
    /// </summary>
    private void RequestReload() { if (Session.Dirty) pendingDiscard = "reload"; else Load(); }
    private void RequestTemplate() { if (Session.Dirty) pendingDiscard = "template"; else LoadTemplate(); }
    /// <summary>
    /// pendingDiscard is cleared before the action runs, so the confirmation disappears even when
    /// Load or LoadTemplate fails and reports an error.
    /// </summary>
    private void ConfirmDiscard()
    {
        var action = pendingDiscard;
        pendingDiscard = null;
        if (action == "template") LoadTemplate();
        else if (action == "reload") Load();
    }
    /// <summary>
    /// The value is serialized to a JsonElement, so a bool, a string or a string array all fit the
    /// same nested section and field map; any edit also dismisses an open discard confirmation.
    /// </summary>
    private void Set<T>(string section, string name, T value)
    {
        draft!.Values[section][name] = JsonSerializer.SerializeToElement(value);
        Session.Dirty = true; message = null; pendingDiscard = null;
    }
    /// <summary>
    /// The draft is replaced with the state Save returns rather than kept as sent, so later edits
    /// build on what was stored.
    /// </summary>
    private void Save()
    {
        try { draft = Runtime.HudPanels.Save(id, version, draft!); Session.Dirty = false; pendingDiscard = null; hasError = false; messageKind = "success"; message = UiText.T("Gespeichert. Verbundene HUD-Ausgaben erhalten die Einstellungen sofort."); }
        catch (Exception error) { message = error.Message; hasError = true; }
    }
    /// <summary>
    /// The template id depends only on the HUD id, not the version: SHA-256 of its UTF-8 bytes as
    /// lowercase hex, always 64 characters, so each new save for this HUD reuses the same id
    /// whatever version is open.
    /// </summary>
    private string TemplateId => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
    private void SaveTemplate()
    {
        try
        {
            // The draft values are converted to a JsonObject snapshot and stored together with the
            // HUD id and the version they were made for.
            var snapshot = JsonSerializer.SerializeToNode(draft!.Values)!.AsObject();
            Library.SavePanelTemplate(new CastPanelTemplate { Id = TemplateId, HudId = id, Version = version, Values = snapshot });
            hasError = false; messageKind = "success";
            message = UiText.T("Workspace-Vorlage gespeichert. Lokale Cast-Werte bleiben separat.");
        }
        catch (Exception error) { message = error.Message; hasError = true; }
    }
    private void LoadTemplate()
    {
        try
        {
            // Preference order: the entry whose id and HUD id both match; otherwise the newest
            // template for this HUD whose version CompareVersions does not rank above the open
            // one, with ordering by the same comparer; otherwise an error. SingleOrDefault throws
            // when two entries match the first test, which ends in the catch below.
            var templates = Library.Load().PanelTemplates;
            var match = templates.SingleOrDefault(t => t.Id == TemplateId && t.HudId == id)
                        ?? templates.Where(t => t.HudId == id && HudPackageStore.CompareVersions(t.Version, version) <= 0)
                            .OrderByDescending(t => t.Version, Comparer<string>.Create(HudPackageStore.CompareVersions))
                            .FirstOrDefault()
                        ?? throw new InvalidDataException(UiText.T("Noch keine Vorlage für dieses HUD vorhanden."));
            // The stored JsonObject goes through a JSON string to reach the nested dictionary
            // shape that HudPanelState takes.
            var values = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(match.Values.ToJsonString())!;
            // Project maps values from the template's version onto the open version; the draft's
            // current Revision is kept, and nothing is stored until Save, which is why the session
            // is marked dirty.
            draft = Runtime.HudPanels.Project(id, match.Version, version, new HudPanelState(draft!.Revision, values));
            Session.Dirty = true; hasError = false; messageKind = "info";
            message = UiText.T("Vorlage im Entwurf. Mit Speichern und anwenden für diesen Cast übernehmen.");
        }
        catch (Exception error) { message = error.Message; hasError = true; }
    }
    /// <summary>
    /// Sends the action straight to the runtime; the returned delivery count picks the message, so
    /// 0 yields a warning that the action is not queued, and 3 yields "sent to 3" outputs.
    /// </summary>
    private void Fire(string section, string name, string? value)
    {
        try
        {
            var delivered = Runtime.HudPanels.Fire(id, version, section, name, value);
            hasError = false; messageKind = delivered == 0 ? "warning" : "success";
            message = delivered == 0
                ? UiText.T("Keine HUD-Ausgabe verbunden. Die Aktion wird nicht nachgeholt.")
                : UiText.F("Aktion an {0} verbundene HUD-Ausgabe(n) gesendet.", delivered);
        }
        catch (Exception error) { message = error.Message; hasError = true; }
    }
    /// <summary>
    /// Team, player and match choices are rebuilt from a fresh library load on each call, which
    /// happens on every render of such a field, and sorted by label; a player reads "Name ·
    /// SteamId" with the SteamId as value.
    /// </summary>
    private HudPanelChoice[] Choices(HudPanelInput field)
    {
        var library = Library.Load();
        return field.Type switch
        {
            HudPanelFieldType.Team => library.Teams.Select(t => new HudPanelChoice(t.Id, t.Name)).OrderBy(c => c.Label).ToArray(),
            HudPanelFieldType.Player => library.Players.Select(p => new HudPanelChoice(p.SteamId, $"{p.Name} · {p.SteamId}")).OrderBy(c => c.Label).ToArray(),
            HudPanelFieldType.Match => library.Matches.Select(m => new HudPanelChoice(m.Id, m.Name)).OrderBy(c => c.Label).ToArray(),
            _ => field.Values ?? [],
        };
    }
    /// <summary>
    /// A multi-image field stores a JSON array of URL strings, a single-image field one string,
    /// where an empty string means no image.
    /// </summary>
    private string[] Images(string section, HudPanelInput field) => field.Type == HudPanelFieldType.Images
        ? draft!.Values[section][field.Name].EnumerateArray().Select(v => v.GetString()!).ToArray()
        : draft!.Text(section, field.Name) is { Length: > 0 } value ? [value] : [];
    /// <summary>
    /// Removing filters out every entry equal to the URL in a multi-image field; a single-image
    /// field is reset to "".
    /// </summary>
    private void Remove(string section, HudPanelInput field, string url)
    {
        if (field.Type == HudPanelFieldType.Images) Set(section, field.Name, Images(section, field).Where(u => u != url).ToArray());
        else Set(section, field.Name, "");
    }
    private async Task Upload(InputFileChangeEventArgs e, string section, HudPanelInput field)
    {
        // The workspace and token are captured before the first await so that a workspace switch
        // during the read is detected and the import still targets the original directory.
        if (uploading || !CurrentWorkspace) return;
        var workspace = workspaceDirectory;
        var cancel = lifetime.Token;
        uploading = true;
        try
        {
            // The 16-image limit is checked against the stored count before reading; the
            // InvalidDataException message is shown as is by the catch below.
            if (field.Type == HudPanelFieldType.Images && Images(section, field).Length >= 16)
                throw new InvalidDataException(UiText.T("Maximal 16 Bilder."));
            // OpenReadStream rejects files over 4 * 1024 * 1024 = 4,194,304 bytes; that failure
            // falls into the generic catch and shows the PNG or JPEG size hint.
            await using var source = e.File.OpenReadStream(4 * 1024 * 1024, cancel);
            using var bytes = new MemoryStream();
            await source.CopyToAsync(bytes, cancel);
            // Both awaits and the import can overlap a workspace switch or disposal, so the check
            // repeats before touching the library and again before writing into the draft.
            if (!CurrentWorkspace || cancel.IsCancellationRequested) return;
            var url = Library.ImportImage(bytes.ToArray(), false, workspace);
            if (!CurrentWorkspace || cancel.IsCancellationRequested) return;
            // Distinct means importing an image whose URL is already listed leaves the list
            // unchanged instead of adding a duplicate.
            if (field.Type == HudPanelFieldType.Images)
                Set(section, field.Name, Images(section, field).Append(url).Distinct().ToArray());
            else Set(section, field.Name, url);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception error)
        {
            // Errors that arrive after the workspace changed or the component was disposed are
            // dropped instead of being shown against the wrong workspace.
            if (CurrentWorkspace)
            {
                message = error is InvalidDataException ? error.Message : UiText.T("Bild konnte nicht eingelesen werden. Bitte PNG oder JPEG mit höchstens 4 MB wählen.");
                hasError = true;
            }
        }
        finally { if (!disposed) uploading = false; }
    }
    /// <summary>
    /// The Changed event can fire outside the renderer's context, so InvokeAsync moves the check
    /// there before cancelling any running upload.
    /// </summary>
    void LibraryChanged() => InvokeAsync(() => { if (!CurrentWorkspace && !disposed) lifetime.Cancel(); });
    /// <summary>
    /// Repeated calls return early; the handler is detached and the token cancelled before the
    /// source is disposed, and the package use is released last.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return; disposed = true; Library.Changed -= LibraryChanged;
        lifetime.Cancel(); lifetime.Dispose(); if (packageUse is { } use) packageStore?.EndUse(use);
    }
}
