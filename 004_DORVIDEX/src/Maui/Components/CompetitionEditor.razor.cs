/*
 * Edits one competition, season or competition section in the workspace library, chosen by
 * Session.Kind, by working on a JSON deep copy of the stored record and writing it back only when
 * the user saves. OnInitialized loads the library, looks up the original by Session.Id, builds the
 * draft and subscribes to Store.Changed. Dispose removes that subscription and cancels the
 * lifetime token. Each mutating handler first checks busy, read-only state and whether the store
 * still points at the data directory captured at load, and MarkDirty sets Session.Dirty under the
 * same workspace conditions. Image imports read at most 4 MB, pass the bytes to the store, and
 * check the workspace and cancellation again after each step before they touch the draft.
 * BuildRenderTree writes the whole form by hand and switches its fields by kind.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using System.Text.Json;
namespace DORVIDEX.Maui.Components;
/// <summary>
/// Implements IDisposable so the Store.Changed subscription and the lifetime token are released
/// when the component is disposed.
/// </summary>
public class CompetitionEditor : LocalizedComponent, IDisposable
{
    /// <summary>
    /// Supplies Kind ("competition", "season", and any other value is treated as a section), Id
    /// (null means a new entry), parent ids used to prefill new seasons and sections, the Dirty
    /// flag and Close.
    /// </summary>
    [Parameter, EditorRequired] public CastEditorSession Session { get; set; } = null!;
    /// <summary>
    /// library is a snapshot from Store.Load that Changed replaces, while the drafts below are
    /// kept, so unsaved edits survive a reload triggered by another window.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private CastLibraryStore Store { get; set; } = null!; private CastLibrary library = new();
    /// <summary>
    /// Only the draft that matches Session.Kind is edited; the other two stay as empty defaults.
    /// </summary>
    private CastCompetition competition = new(); private CastSeason season = new(); private CastCompetitionSection section = new();
    /// <summary>
    /// The instances found in the library at load, or null for a new entry; Save passes them to the
    /// store together with the edited draft.
    /// </summary>
    private CastCompetition? originalCompetition; private CastSeason? originalSeason; private CastCompetitionSection? originalSection;
    /// <summary>
    /// Example: Id null and Kind "season" format "{0} anlegen" with "Season / Ausgabe". Because the
    /// Id test comes first, the read-only title only applies to existing entries.
    /// </summary>
    private string EditorTitle => UiText.F(Session.Id is null ? UiText.T("{0} anlegen") : Store.WorkspaceReadOnly ? UiText.T("{0} ansehen") : UiText.T("{0} bearbeiten"), Session.Kind == "competition" ? UiText.T("Wettbewerb") : Session.Kind == "season" ? UiText.T("Season / Ausgabe") : UiText.T("Bereich"));
    /// <summary>
    /// Incremented on every assignment to message, including a repeat of the same text or null, so
    /// ToastMessage receives a new Revision each time an error is set.
    /// </summary>
    private long messageRevision;
    private string? messageValue;
    private string? message
    {
        get { return messageValue; }
        set { messageValue = value; messageRevision++; }
    }
    /// <summary>
    /// loaded gates the form, so a failed load renders only the header and the error toast. busy
    /// blocks a second import or a save during an import. disposed stops late continuations from
    /// resetting state.
    /// </summary>
    private bool loaded, busy, disposed;
    /// <summary>
    /// workspaceDirectory is the store's data directory captured in OnInitialized. progress is the
    /// label shown by OperationProgress while busy.
    /// </summary>
    private string progress = ""; private string workspaceDirectory = "";
    /// <summary>
    /// Cancelled on Dispose or when Changed finds that the store moved to another workspace, which
    /// aborts pending file reads.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly CastImagePreview images = new();
    /// <summary>
    /// Case-insensitive comparison of the current and captured directories, false once disposed. If
    /// the store switches to another workspace, every edit, import and save handler turns into a
    /// no-op.
    /// </summary>
    private bool CurrentWorkspace => !disposed && string.Equals(Store.DataDirectory, workspaceDirectory, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only read by the non-competition form; a season stores its competition on the season, a
    /// section on the section.
    /// </summary>
    private string CompetitionId => Session.Kind == "season" ? season.CompetitionId : section.CompetitionId;
    /// <summary>
    /// Candidate parent sections share the draft's competition and season. A section is dropped
    /// when its CompetitionCatalog.Path contains the draft's Id, so those sections are never
    /// offered as parent. The list is sorted by the display path.
    /// </summary>
    private IEnumerable<CastCompetitionSection> Parents => library.CompetitionSections.Where(s => s.CompetitionId == section.CompetitionId && s.SeasonId == section.SeasonId && !CompetitionCatalog.Path(library, s.Id).Any(p => p.Id == section.Id)).OrderBy(s => CompetitionCatalog.SectionPath(library, s.Id));
    /// <summary>
    /// Round-trips through System.Text.Json, so the draft shares no objects with the library; edits
    /// reach the library only through Save, and only serializable members are carried over.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree, so it stays null until the sponsor
    /// list has rendered once.
    /// </summary>
    private DataList<CastCompetitionSponsor>? sponsorList;
    /// <summary>
    /// Appends a blank sponsor to the draft, calls Reset on the rendered list if there is one, and
    /// marks the draft dirty.
    /// </summary>
    private void AddSponsor()
    {
        if (Store.WorkspaceReadOnly || busy || !CurrentWorkspace) return;
        competition.Sponsors.Add(new());
        sponsorList?.Reset();
        MarkDirty();
    }
    /// <summary>
    /// Removes by reference, because the row template passes the very instance it rendered.
    /// </summary>
    private void RemoveSponsor(CastCompetitionSponsor sponsor)
    {
        if (Store.WorkspaceReadOnly || busy || !CurrentWorkspace) return;
        competition.Sponsors.Remove(sponsor);
        MarkDirty();
    }
    /// <summary>
    /// Runs when a sponsor row's file input changes. The sponsor argument is the row's own
    /// instance.
    /// </summary>
    private async Task ImportSponsorImage(CastCompetitionSponsor sponsor, InputFileChangeEventArgs e)
    {
        if (busy || Store.WorkspaceReadOnly || !CurrentWorkspace) return;
        // Workspace and token are captured before any await, so the checks after the await compare
        // against the state at the start.
        var workspace = workspaceDirectory;
        var cancel = lifetime.Token;
        busy = true; progress = UiText.T("Sponsorenbild wird eingelesen …");
        try
        {
            // The limit is 4096 * 1024 = 4,194,304 bytes. A larger file makes the stream throw
            // IOException, which the handler below turns into the size message.
            await using var source = e.File.OpenReadStream(4096 * 1024, cancel);
            using var bytes = new MemoryStream();
            await source.CopyToAsync(bytes, cancel);
            // The copy awaited, so the workspace may have switched or the row may no longer belong
            // to the draft; in either case the import is dropped.
            if (!CurrentWorkspace || cancel.IsCancellationRequested || !competition.Sponsors.Contains(sponsor)) return;
            // The bytes are written into the captured workspace, not whatever the store points at
            // now, and the returned file name is what gets stored on the sponsor.
            var fileName = Store.ImportImage(bytes.ToArray(), true, workspace);
            // Checked again so the draft never refers to a file written for a workspace that is no
            // longer current.
            if (!CurrentWorkspace || cancel.IsCancellationRequested) return;
            // A successful import also clears any earlier error toast.
            sponsor.Image = fileName; MarkDirty(); message = null;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException) { if (CurrentWorkspace) message = UiText.T("Bitte PNG, JPEG oder GIF mit höchstens 4 MB wählen. Das bisherige Sponsorenbild bleibt erhalten."); }
        finally { if (!disposed) busy = false; }
    }
    /// <summary>
    /// Returns null when there is nothing to preview, and the renderer then omits the img element.
    /// </summary>
    private string? Preview(string? url) => images.Read(Store, url);
    /// <summary>
    /// Only clears the reference on the draft; the change reaches the store on Save.
    /// </summary>
    private void RemoveLogo()
    {
        if (Store.WorkspaceReadOnly || busy || !CurrentWorkspace) return;
        competition.Logo = null; MarkDirty();
    }
    /// <summary>
    /// Same steps as ImportSponsorImage, without the row-membership check, and with the logo stored
    /// on the competition.
    /// </summary>
    private async Task ImportLogo(InputFileChangeEventArgs e)
    {
        if (busy || Store.WorkspaceReadOnly || !CurrentWorkspace) return;
        var workspace = workspaceDirectory;
        var cancel = lifetime.Token;
        busy = true; progress = UiText.T("Wettbewerbslogo wird eingelesen …");
        try
        {
            await using var source = e.File.OpenReadStream(4096 * 1024, cancel);
            using var bytes = new MemoryStream();
            await source.CopyToAsync(bytes, cancel);
            // Drops the result if the workspace switched or the editor closed while the file was
            // copied.
            if (!CurrentWorkspace || cancel.IsCancellationRequested) return;
            var fileName = Store.ImportImage(bytes.ToArray(), false, workspace);
            // Checked again before assigning, so the logo reference always belongs to the current
            // workspace.
            if (!CurrentWorkspace || cancel.IsCancellationRequested) return;
            competition.Logo = fileName; MarkDirty(); message = null;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException) { if (CurrentWorkspace) message = UiText.T("Bitte PNG/JPEG mit höchstens 4 MB wählen. Das bisherige Logo bleibt erhalten."); }
        finally { if (!disposed) busy = false; }
    }
    /// <summary>
    /// Runs once before the first render. It builds the draft for Session.Kind and subscribes to
    /// store changes only when loading succeeded.
    /// </summary>
    protected override void OnInitialized()
    {
        // Captured before loading, so CurrentWorkspace is true while this method runs.
        workspaceDirectory = Store.DataDirectory;
        try
        {
            library = Store.Load();
            // A new competition starts empty. An existing one is copied, so the library's instance
            // stays unchanged until Save.
            if (Session.Kind == "competition") { originalCompetition = library.Competitions.Find(c => c.Id == Session.Id); competition = originalCompetition is null ? new() : Copy(originalCompetition); }
            else if (Session.Kind == "season") { originalSeason = library.Seasons.Find(s => s.Id == Session.Id); season = originalSeason is null ? new() { CompetitionId = Session.CompetitionId ?? "" } : Copy(originalSeason); }
            else { originalSection = library.CompetitionSections.Find(s => s.Id == Session.Id); section = originalSection is null ? new() { CompetitionId = Session.CompetitionId ?? "", SeasonId = Session.SeasonId, ParentId = Session.ParentSectionId } : Copy(originalSection); }
            // A given Id that matches no record means the entry was deleted in the meantime. The
            // thrown message is shown and loaded stays false, which hides the form.
            if (Session.Id is not null && originalCompetition is null && originalSeason is null && originalSection is null) throw new InvalidDataException(UiText.T("Dieser Eintrag existiert nicht mehr."));
            // Subscribing only after a successful load means a failed editor never reloads the
            // library.
            loaded = true; Store.Changed += Changed;
        }
        catch (InvalidDataException e) { message = e.Message; }
        catch (Exception e) when (Expected(e)) { message = UiText.T("Eintrag konnte nicht geladen werden. Fenster schließen und erneut öffnen."); }
    }
    /// <summary>
    /// The failures treated as recoverable: file access, permissions and malformed JSON.
    /// </summary>
    private static bool Expected(Exception e) => e is IOException or UnauthorizedAccessException or JsonException;
    /// <summary>
    /// Marshalled through InvokeAsync so the reload and render run on the renderer's context. A
    /// workspace switch cancels pending imports and skips the reload. Otherwise the library is
    /// reloaded so the competition, season and parent lists stay current while the draft is kept;
    /// on failure the old snapshot stays.
    /// </summary>
    private void Changed() => InvokeAsync(() => { if (!CurrentWorkspace) { if (!disposed) lifetime.Cancel(); return; } try { library = Store.Load(); } catch (Exception e) when (Expected(e)) { message = UiText.T("Wettbewerbe konnten nicht aktualisiert werden."); } StateHasChanged(); });
    /// <summary>
    /// For a section, a new competition clears SeasonId and ParentId, because both referred to the
    /// old competition. A season only changes its CompetitionId.
    /// </summary>
    private void SelectCompetition(ChangeEventArgs e) { if (Session.Kind == "season") season.CompetitionId = e.Value?.ToString() ?? ""; else { section.CompetitionId = e.Value?.ToString() ?? ""; section.SeasonId = section.ParentId = null; } MarkDirty(); }
    /// <summary>
    /// The empty "without season" option maps to null. ParentId is cleared because Parents is
    /// filtered by season.
    /// </summary>
    private void SelectSeason(ChangeEventArgs e) { section.SeasonId = string.IsNullOrEmpty(e.Value?.ToString()) ? null : e.Value!.ToString(); section.ParentId = null; MarkDirty(); }
    /// <summary>
    /// Also bound to input and change events on the root div, so any edit that bubbles up marks the
    /// draft dirty. Read-only or foreign-workspace state leaves the flag alone.
    /// </summary>
    private void MarkDirty() { if (CurrentWorkspace && !Store.WorkspaceReadOnly) Session.Dirty = true; }
    /// <summary>
    /// The "directly under" option posts an empty string, which is normalised to null before the
    /// save. A null original tells the store to create an entry. Dirty is cleared and the window
    /// closed only after the store call returns; on failure the draft and the dirty flag remain and
    /// a message is shown.
    /// </summary>
    private void Save() { if (busy || !CurrentWorkspace || Store.WorkspaceReadOnly) return; try { if (section.ParentId == "") section.ParentId = null; if (Session.Kind == "competition") Store.SaveCompetition(originalCompetition, competition); else if (Session.Kind == "season") Store.SaveSeason(originalSeason, season); else Store.SaveCompetitionSection(originalSection, section); Session.Dirty = false; Session.Close(); } catch (InvalidDataException e) { message = e.Message; } catch (Exception e) when (Expected(e)) { message = UiText.T("Speichern fehlgeschlagen. Der Entwurf bleibt erhalten."); } }
    /// <summary>
    /// Safe to call twice because of the disposed flag. The order matters: unsubscribe first, then
    /// cancel so in-flight imports stop at their next check, then dispose the token source.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return; disposed = true;
        Store.Changed -= Changed;
        lifetime.Cancel();
        lifetime.Dispose();
    }
    /// <summary>
    /// Each source position uses a fixed sequence number for the renderer's diffing. Elements
    /// emitted in loops reuse the same numbers on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ToastHost>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "cast-editor cast-management editor-workspace");
            // Both handlers only mark the draft dirty; the field binders below do the actual value
            // updates.
            content.AddAttribute(4, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, MarkDirty));
            content.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, MarkDirty));
            content.OpenComponent<PageHeader>(6);
            content.AddComponentParameter(7, "Title", EditorTitle);
            content.AddComponentParameter(8, "Description", Store.WorkspaceReadOnly ? UiText.T("Daten dieses Workspaces ansehen.") : UiText.T("Pflichtfelder sind mit * gekennzeichnet. Änderungen bleiben bis zum Speichern in diesem Fenster."));
            content.CloseComponent();
            content.AddMarkupContent(9, "\r\n");
            content.OpenComponent<ToastMessage>(10);
            // Revision changes with every assignment to message, so the same error text set twice
            // is still passed as a new parameter set.
            content.AddComponentParameter(11, "Text", message);
            content.AddComponentParameter(12, "Revision", messageRevision);
            content.AddComponentParameter(13, "Kind", "error");
            content.CloseComponent();
            // When loading failed, nothing but the header and the toast is rendered.
            if (loaded)
            {
                if (Store.WorkspaceReadOnly)
                {
                    content.OpenElement(14, "p");
                    content.AddAttribute(15, "class", "support");
                    content.AddContent(16, UiText.T("Dieser Workspace ist schreibgeschützt. Du kannst die Daten ansehen, aber nicht ändern."));
                    content.CloseElement();
                }
                content.OpenElement(17, "fieldset");
                content.AddAttribute(18, "class", "editor-fields editor-workspace-fields");
                // Busy disables every field. In read-only mode a season or section disables the
                // whole fieldset, while the competition form disables its inputs one by one.
                content.AddAttribute(19, "disabled", busy || (Store.WorkspaceReadOnly && Session.Kind != "competition"));
                content.AddAttribute(20, "aria-busy", busy ? "true" : "false");
                content.OpenElement(21, "div");
                content.AddAttribute(22, "class", "editor-layout " + (Session.Kind == "competition" ? "editor-competition-layout" : "editor-classification-layout"));
                content.OpenElement(23, "section");
                content.AddAttribute(24, "class", "form-section editor-group editor-primary");
                content.OpenElement(25, "h2");
                content.AddContent(26, Session.Kind == "competition" ? UiText.T("Wettbewerbsdaten") : UiText.T("Name und Einordnung"));
                content.CloseElement();
                content.AddMarkupContent(27, "\r\n");
                content.OpenElement(28, "p");
                content.AddAttribute(29, "class", "support");
                content.AddContent(30, Session.Kind == "competition" ? UiText.T("Gemeinsamer Name einer Liga, Turnierreihe oder eines einzelnen Cups. Seasons sind optional.") : Session.Kind == "season" ? UiText.T("Ein konkreter Durchlauf des Wettbewerbs. Gruppen und Phasen werden anschließend als Bereiche angelegt.") : UiText.T("Region, Phase, Spielklasse und Gruppe können beliebig verschachtelt werden. Für eine neue Einteilung neue Bereiche anlegen. Verwendete Bereiche lassen sich nur noch umbenennen."));
                content.CloseElement();
                content.AddMarkupContent(31, "\r\n");
                content.OpenElement(32, "div");
                content.AddAttribute(33, "class", "cast-form-grid");
                if (Session.Kind == "competition")
                {
                    content.OpenElement(34, "label");
                    content.AddContent(35, "Name *");
                    content.OpenElement(36, "input");
                    content.AddAttribute(37, "disabled", Store.WorkspaceReadOnly);
                    content.AddAttribute(38, "maxlength", "100");
                    content.AddAttribute(39, "required");
                    // FormatValue, CreateBinder and SetUpdatesAttributeName form a two-way
                    // binding: the draft property is written on change, and the renderer knows the
                    // browser may alter value.
                    content.AddAttribute(40, "value", BindConverter.FormatValue(competition.Name));
                    content.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, value => competition.Name = value, competition.Name));
                    content.SetUpdatesAttributeName("value");
                    content.CloseElement();
                    content.CloseElement();
                }
                else
                {
                    content.OpenElement(42, "label");
                    content.AddContent(43, UiText.T("Wettbewerb *"));
                    content.OpenElement(44, "select");
                    // An empty CompetitionId selects the placeholder option whose value is empty.
                    content.AddAttribute(45, "value", CompetitionId);
                    content.AddAttribute(46, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectCompetition));
                    content.AddAttribute(47, "required");
                    content.OpenElement(48, "option");
                    content.AddAttribute(49, "value");
                    content.AddContent(50, UiText.T("Wettbewerb auswählen"));
                    content.CloseElement();
                    // Options are rebuilt from the current library snapshot on every render, so
                    // competitions added elsewhere appear after Changed fires.
                    foreach (var option in library.Competitions.OrderBy(c => c.Name))
                    {
                        content.OpenElement(51, "option");
                        content.AddAttribute(52, "value", option.Id);
                        content.AddContent(53, option.Name);
                        content.CloseElement();
                    }
                    content.CloseElement();
                    content.CloseElement();
                    if (Session.Kind == "season")
                    {
                        content.OpenElement(54, "label");
                        content.AddContent(55, UiText.T("Name der Season / Ausgabe *"));
                        content.OpenElement(56, "input");
                        content.AddAttribute(57, "maxlength", "100");
                        content.AddAttribute(58, "required");
                        content.AddAttribute(59, "value", BindConverter.FormatValue(season.Name));
                        content.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, value => season.Name = value, season.Name));
                        content.SetUpdatesAttributeName("value");
                        content.CloseElement();
                        content.CloseElement();
                    }
                    else
                    {
                        content.OpenElement(61, "label");
                        content.AddContent(62, UiText.T("Season / Ausgabe"));
                        content.OpenElement(63, "select");
                        // A null SeasonId selects the "without season" option, whose value is
                        // empty.
                        content.AddAttribute(64, "value", section.SeasonId);
                        content.AddAttribute(65, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectSeason));
                        content.OpenElement(66, "option");
                        content.AddAttribute(67, "value");
                        content.AddContent(68, UiText.T("Ohne Season (einmaliges Turnier)"));
                        content.CloseElement();
                        // Only seasons of the selected competition are listed, which is why
                        // changing the competition clears SeasonId.
                        foreach (var option in library.Seasons.Where(s => s.CompetitionId == section.CompetitionId).OrderBy(s => s.Name))
                        {
                            content.OpenElement(69, "option");
                            content.AddAttribute(70, "value", option.Id);
                            content.AddContent(71, option.Name);
                            content.CloseElement();
                        }
                        content.CloseElement();
                        content.CloseElement();
                        content.AddMarkupContent(72, "\r\n");
                        content.OpenElement(73, "label");
                        content.AddContent(74, UiText.T("Übergeordneter Bereich"));
                        content.OpenElement(75, "select");
                        // The empty option binds "" into ParentId, which Save turns into null.
                        content.AddAttribute(76, "value", BindConverter.FormatValue(section.ParentId));
                        content.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, value => section.ParentId = value, section.ParentId));
                        content.SetUpdatesAttributeName("value");
                        content.OpenElement(78, "option");
                        content.AddAttribute(79, "value");
                        content.AddContent(80, UiText.T("Direkt unter Wettbewerb / Season"));
                        content.CloseElement();
                        // Re-evaluated on each render, so it follows the current competition,
                        // season and library snapshot.
                        foreach (var parent in Parents)
                        {
                            content.OpenElement(81, "option");
                            content.AddAttribute(82, "value", parent.Id);
                            content.AddContent(83, CompetitionCatalog.SectionPath(library, parent.Id));
                            content.CloseElement();
                        }
                        content.CloseElement();
                        content.CloseElement();
                        content.AddMarkupContent(84, "\r\n");
                        content.OpenElement(85, "label");
                        content.AddContent(86, UiText.T("Art"));
                        content.OpenElement(87, "select");
                        content.AddAttribute(88, "value", BindConverter.FormatValue(section.Kind));
                        // Typed binder that parses the posted option value back into
                        // CompetitionSectionKind.
                        content.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder<CompetitionSectionKind>(this, value => section.Kind = value, section.Kind));
                        content.SetUpdatesAttributeName("value");
                        // The enum's default value is not offered as a choice.
                        foreach (var kind in Enum.GetValues<CompetitionSectionKind>().Where(k => k != default))
                        {
                            content.OpenElement(90, "option");
                            content.AddAttribute(91, "value", (object)kind);
                            content.AddContent(92, CompetitionCatalog.Label(kind));
                            content.CloseElement();
                        }
                        content.CloseElement();
                        content.CloseElement();
                        content.AddMarkupContent(93, "\r\n");
                        content.OpenElement(94, "label");
                        content.AddContent(95, "Name *");
                        content.OpenElement(96, "input");
                        content.AddAttribute(97, "maxlength", "100");
                        content.AddAttribute(98, "required");
                        content.AddAttribute(99, "value", BindConverter.FormatValue(section.Name));
                        content.AddAttribute(100, "onchange", EventCallback.Factory.CreateBinder(this, value => section.Name = value, section.Name));
                        content.SetUpdatesAttributeName("value");
                        content.CloseElement();
                        content.CloseElement();
                    }
                }
                content.CloseElement();
                content.CloseElement();
                if (Session.Kind == "competition")
                {
                    content.OpenElement(101, "section");
                    content.AddAttribute(102, "class", "form-section editor-group editor-secondary");
                    content.OpenElement(103, "h2");
                    content.AddContent(104, UiText.T("Wettbewerbslogo"));
                    content.CloseElement();
                    content.AddMarkupContent(105, "\r\n");
                    content.OpenElement(106, "section");
                    content.AddAttribute(107, "class", "competition-logo-editor");
                    content.AddAttribute(108, "aria-label", UiText.T("Wettbewerbslogo"));
                    // Computed once and reused for both the null check and the src attribute.
                    var logoPreview = Preview(competition.Logo);
                    if (logoPreview is not null)
                    {
                        content.OpenElement(109, "img");
                        content.AddAttribute(110, "src", logoPreview);
                        content.AddAttribute(111, "alt", UiText.T("Vorschau des Wettbewerbslogos"));
                        content.CloseElement();
                    }
                    content.OpenElement(112, "div");
                    content.OpenElement(113, "label");
                    content.AddContent(114, UiText.T("Logo auswählen (PNG/JPEG)"));
                    content.OpenComponent<InputFile>(115);
                    content.AddComponentParameter(116, "disabled", busy || Store.WorkspaceReadOnly);
                    // Runs ImportLogo, which reads the file and sets busy while it works.
                    content.AddComponentParameter(117, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportLogo));
                    content.AddComponentParameter(118, "accept", "image/png,image/jpeg");
                    content.CloseComponent();
                    content.CloseElement();
                    content.OpenElement(119, "p");
                    content.AddAttribute(120, "class", "support");
                    content.AddContent(121, UiText.T("Maximal 4 MB. Für transparente Logos PNG verwenden. Das Logo wird an die HUDs des aktiven Matches übergeben."));
                    content.CloseElement();
                    // The remove button appears only while a logo reference is set on the draft.
                    if (competition.Logo is not null)
                    {
                        content.OpenElement(122, "button");
                        content.AddAttribute(123, "class", "button-subtle");
                        content.AddAttribute(124, "disabled", busy || Store.WorkspaceReadOnly);
                        content.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveLogo));
                        content.OpenComponent<DorvidexIcon>(126);
                        content.AddComponentParameter(127, "Name", "trash");
                        content.CloseComponent();
                        content.AddContent(128, UiText.T("Logo entfernen"));
                        content.CloseElement();
                    }
                    content.CloseElement();
                    content.CloseElement();
                    content.CloseElement();
                    content.AddMarkupContent(129, "\r\n");
                    content.OpenElement(130, "section");
                    content.AddAttribute(131, "class", "form-section competition-sponsors-editor editor-group editor-wide");
                    content.AddAttribute(132, "aria-label", UiText.T(""));
                    content.OpenElement(133, "div");
                    content.AddAttribute(134, "class", "competition-content-heading");
                    content.OpenElement(135, "h2");
                    content.AddContent(136, UiText.T("Sponsoren"));
                    content.CloseElement();
                    content.OpenElement(137, "button");
                    content.AddAttribute(138, "disabled", busy || Store.WorkspaceReadOnly);
                    content.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSponsor));
                    content.OpenComponent<DorvidexIcon>(140);
                    content.AddComponentParameter(141, "Name", "plus");
                    content.CloseComponent();
                    content.AddContent(142, UiText.T("Sponsor hinzufügen"));
                    content.CloseElement();
                    content.CloseElement();
                    content.AddMarkupContent(143, "\r\n    ");
                    content.OpenElement(144, "p");
                    content.AddAttribute(145, "class", "support");
                    content.AddContent(146, UiText.T("Name und PNG, JPEG oder GIF, maximal 4 MB je Datei. Animierte GIFs bleiben erhalten."));
                    content.CloseElement();
                    content.AddMarkupContent(147, "\r\n    ");
                    // Rows are keyed by sponsor Id, and the search matches on the sponsor name.
                    content.OpenComponent<DataList<CastCompetitionSponsor>>(148);
                    content.AddComponentParameter(149, "Items", (IEnumerable<CastCompetitionSponsor>)competition.Sponsors);
                    content.AddComponentParameter(150, "ItemKey", new Func<CastCompetitionSponsor, object>(s => s.Id));
                    content.AddComponentParameter(151, "SearchText", new Func<CastCompetitionSponsor, string>(s => s.Name));
                    content.AddComponentParameter(152, "Label", UiText.T("Sponsoren"));
                    content.AddComponentParameter(153, "AlwaysShowSearch", true);
                    content.AddComponentParameter(154, "EmptyText", UiText.T("Noch keine Sponsoren angelegt."));
                    // The template closes over each row's sponsor, so the name binder, image
                    // import and remove button all act on that instance.
                    content.AddAttribute(155, "ChildContent", (RenderFragment<CastCompetitionSponsor>)(sponsor => row =>
                    {
                        row.OpenElement(156, "div");
                        row.AddAttribute(157, "class", "competition-sponsor-row");
                        var sponsorPreview = Preview(sponsor.Image);
                        if (sponsorPreview is not null)
                        {
                            row.OpenElement(158, "img");
                            row.AddAttribute(159, "src", sponsorPreview);
                            row.AddAttribute(160, "alt", sponsor.Name);
                            row.CloseElement();
                        }
                        row.OpenElement(161, "label");
                        row.AddContent(162, "Name *");
                        row.OpenElement(163, "input");
                        row.AddAttribute(164, "disabled", Store.WorkspaceReadOnly);
                        row.AddAttribute(165, "maxlength", "100");
                        row.AddAttribute(166, "required");
                        row.AddAttribute(167, "value", BindConverter.FormatValue(sponsor.Name));
                        row.AddAttribute(168, "onchange", EventCallback.Factory.CreateBinder(this, value => sponsor.Name = value, sponsor.Name));
                        row.SetUpdatesAttributeName("value");
                        row.CloseElement();
                        row.CloseElement();
                        row.AddMarkupContent(169, "\r\n            ");
                        row.OpenElement(170, "label");
                        row.AddContent(171, UiText.T("Bild / GIF *"));
                        row.OpenComponent<InputFile>(172);
                        row.AddComponentParameter(173, "disabled", busy || Store.WorkspaceReadOnly);
                        // Passes the row's sponsor so the import can check afterwards that it is
                        // still in the list.
                        row.AddComponentParameter(174, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, e => ImportSponsorImage(sponsor, e)));
                        row.AddComponentParameter(175, "accept", "image/png,image/jpeg,image/gif");
                        row.CloseComponent();
                        row.CloseElement();
                        row.AddMarkupContent(176, "\r\n            ");
                        row.OpenElement(177, "button");
                        row.AddAttribute(178, "class", "button-subtle");
                        row.AddAttribute(179, "disabled", busy || Store.WorkspaceReadOnly);
                        row.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSponsor(sponsor)));
                        row.OpenComponent<DorvidexIcon>(181);
                        row.AddComponentParameter(182, "Name", "trash");
                        row.CloseComponent();
                        row.AddContent(183, UiText.T("Entfernen"));
                        row.CloseElement();
                        row.CloseElement();
                    }));
                    // Stores the rendered list instance so AddSponsor can call Reset on it.
                    content.AddComponentReferenceCapture(184, value => sponsorList = (DataList<CastCompetitionSponsor>)value);
                    content.CloseComponent();
                    content.CloseElement();
                }
                content.CloseElement();
                content.CloseElement();
                // Shown while an import runs, with the label set by the import that started.
                if (busy)
                {
                    content.OpenComponent<OperationProgress>(185);
                    content.AddComponentParameter(186, "Label", progress);
                    content.CloseComponent();
                }
                content.OpenElement(187, "footer");
                content.AddAttribute(188, "class", "cast-editor-actions");
                content.OpenElement(189, "span");
                content.AddAttribute(190, "class", "editor-save-state");
                content.AddAttribute(191, "role", "status");
                // Dirty takes precedence; otherwise new and existing entries get different status
                // texts.
                content.AddContent(192, Session.Dirty ? UiText.T("Ungespeicherte Änderungen") : Session.Id is null ? UiText.T("Neuer Eintrag") : UiText.T("Keine Änderungen"));
                content.CloseElement();
                content.OpenElement(193, "div");
                content.AddAttribute(194, "class", "actions");
                content.OpenElement(195, "button");
                content.AddAttribute(196, "disabled", busy);
                // Closes without saving, so an unsaved draft is discarded.
                content.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Session.Close));
                content.OpenComponent<DorvidexIcon>(198);
                content.AddComponentParameter(199, "Name", "x");
                content.CloseComponent();
                content.AddContent(200, Session.Dirty ? UiText.T("Abbrechen") : UiText.T("Schließen"));
                content.CloseElement();
                content.OpenElement(201, "button");
                content.AddAttribute(202, "class", "primary");
                content.AddAttribute(203, "data-desktop-save");
                // An unchanged existing entry can't be saved, but a new entry can be saved right
                // away, and the store then reports any missing required data as
                // InvalidDataException.
                content.AddAttribute(204, "disabled", busy || Store.WorkspaceReadOnly || (!Session.Dirty && Session.Id is not null));
                content.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                content.OpenComponent<DorvidexIcon>(206);
                content.AddComponentParameter(207, "Name", "device-floppy");
                content.CloseComponent();
                content.AddContent(208, UiText.T("Speichern und schließen"));
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
