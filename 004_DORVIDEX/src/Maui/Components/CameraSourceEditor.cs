/*
 * Blazor form that edits one camera source of a cast editor session. Depending on the request it
 * adds a network stream, picks a discovered USB or NDI source, takes a manually typed NDI sender
 * name, or renames a saved entry. OnInitialized subscribes to the Changed events of the runtime,
 * the store and the camera service. Each event runs CheckContext on the renderer, which either
 * closes the editor when its request is no longer valid or rebuilds the picker options through
 * UpdatePicker. RefreshDevices and Save await service calls under the lifetime token. Finish
 * cancels that token, clears the fields and closes the session, and Dispose removes the
 * subscriptions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FocusEventArgs = Microsoft.AspNetCore.Components.Web.FocusEventArgs;
using Microsoft.JSInterop;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;

namespace DORVIDEX.Maui.Components;

public class CameraSourceEditor : LocalizedComponent, IDisposable
{
    /// <summary>
    /// One picker entry. Value is the source's SourceId in "N" format and is used as the option
    /// value. DisplayName is the source name, with the first 8 characters of Value appended when
    /// another discovered source has the same name.
    /// </summary>
    private sealed record DeviceOption(LocalCameraSelection Source, string Value, string DisplayName);

    [Parameter, EditorRequired] public CastEditorSession Session { get; set; } = default!;
    [Inject] private CastLibraryStore Store { get; set; } = default!;
    [Inject] private LocalRuntime Runtime { get; set; } = default!;
    /// <summary>
    /// Cancelled by Finish and Dispose, so any awaited refresh or save ends with an
    /// OperationCanceledException that the handlers below ignore.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private ElementReference firstInput;
    private ElementReference picker;
    private DeviceOption[] options = [];
    private string label = "";
    private string sender = "";
    private string address = "";
    private string username = "";
    private string password = "";
    /// <summary>
    /// Holds the display name of the mode that is not shown. ToggleManual swaps it with label, so
    /// picker mode and manual mode each keep their own name. Because MarkDirty checks its length, a
    /// name typed in the hidden mode still counts as a change.
    /// </summary>
    private string inactiveLabel = "";
    private string? identity;
    private string? message;
    private string? discoveryError;
    private LocalCameraSelection? selectedDevice;
    /// <summary>
    /// Incremented every time an error text is set and passed to ToastMessage as Revision, so the
    /// same text raised twice still changes a parameter.
    /// </summary>
    private long messageRevision;
    private bool busy;
    private bool closed;
    private bool disposed;
    private bool manual;
    private bool refreshing;
    private bool scanned;
    private bool allSaved;
    /// <summary>
    /// Set when a search starts with an empty list. Any focusin inside the form clears it, so focus
    /// only jumps to the picker after a search if the user has not moved focus in the meantime.
    /// </summary>
    private bool focusAfterSearch;
    /// <summary>
    /// One-shot request for OnAfterRenderAsync to focus an input after a render that is not the
    /// first.
    /// </summary>
    private bool focusAfterRender;
    /// <summary>
    /// Looks up the selected device by SourceKey in the current options. It returns null once a new
    /// scan drops that source or once it has been saved, and PickerStatus reports that case.
    /// </summary>
    private DeviceOption? CurrentOption => selectedDevice is null ? null : options.FirstOrDefault(o => o.Source.SourceKey == selectedDevice.SourceKey);
    /// <summary>
    /// True after Dispose, after Finish, or once the session itself is closed. Every handler checks
    /// it first, so nothing runs against a closed session.
    /// </summary>
    private bool Ended => disposed || closed || Session.IsClosed;
    /// <summary>Erkennt eine RTMP(S)-Adresse für den passenden Hinweistext.</summary>
    private bool IsRtmpAddress => address.TrimStart().StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase) || address.TrimStart().StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The form is passed as ChildContent of ToastHost, so the ToastMessage rendered inside the
    /// form sits under that host.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ToastHost>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildForm);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders nothing once the editor has ended or the session no longer holds a camera source
    /// request. In that case the ToastHost stays empty.
    /// </summary>
    private void BuildForm(RenderTreeBuilder builder)
    {
        if (Ended || Session.CameraSource is not { } request)
        {
            return;
        }

        builder.OpenElement(2, "form");
        builder.AddAttribute(3, "class", "cast-editor cast-management editor-workspace camera-source-editor");
        builder.AddAttribute(4, "autocomplete", "off");
        builder.AddAttribute(5, "aria-label", UiText.T(request.Title));
        // Submitting calls Save, and the preventDefault flag set next stops the browser's own form
        // submission.
        builder.AddAttribute(6, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Save));
        builder.AddEventPreventDefaultAttribute(7, "onsubmit", true);
        // Input events that bubble up from any field recompute Session.Dirty through MarkDirty.
        builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, MarkDirty));
        builder.AddAttribute(9, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, () => focusAfterSearch = false));

        builder.OpenComponent<PageHeader>(10);
        builder.AddComponentParameter(11, "Title", UiText.T(request.Title));
        builder.AddComponentParameter(12, "Description", UiText.T("Pflichtfelder sind mit * gekennzeichnet. Änderungen bleiben bis zum Speichern in diesem Fenster."));
        builder.CloseComponent();

        builder.OpenComponent<ToastMessage>(13);
        builder.AddComponentParameter(14, "Text", message);
        builder.AddComponentParameter(15, "Revision", messageRevision);
        builder.AddComponentParameter(16, "Kind", "error");
        builder.CloseComponent();

        builder.OpenElement(17, "fieldset");
        builder.AddAttribute(18, "class", "editor-fields editor-workspace-fields");
        builder.AddAttribute(19, "disabled", busy);
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "editor-layout");
        builder.OpenElement(22, "section");
        builder.AddAttribute(23, "class", "form-section editor-group");
        builder.OpenElement(24, "h2");
        builder.AddContent(25, UiText.T(request.Kind == "network" ? "Verbindungsdaten" : "Kameraquelle"));
        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "cast-form-grid");
        // Network requests always show the stream fields. New USB or NDI entries show either the
        // picker or manual entry. An existing Source means a rename.
        if (request.Kind == "network")
        {
            BuildNetworkFields(builder);
        }
        else if (request.Source is null)
        {
            if (manual)
            {
                BuildManualFields(builder);
            }
            else
            {
                BuildPickerFields(builder, request.Kind);
            }
        }
        else
        {
            BuildRenameFields(builder, request.Kind);
        }
        // Each field builder opens its own region (28 to 31), so the sequence numbers inside one
        // branch never collide with those of another.
        builder.CloseElement();

        // The manual toggle appears only for new NDI entries, which is the same condition
        // ToggleManual checks.
        if (request.Kind == "network")
        {
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "class", "support");
            builder.AddContent(34, UiText.T(IsRtmpAddress ? "Verwende die RTMP-Wiedergabeadresse deines Servers. Manche Server verlangen eine signierte Adresse oder Zugangsdaten in den Abfrageparametern." : "dorviDex ruft den Stream von der Kamera oder dem Streamingserver ab. Unterstützt werden RTSP und RTMP, jeweils auch mit TLS."));
            builder.CloseElement();
        }
        else if (request.Kind == "ndi" && request.Source is null)
        {
            if (manual)
            {
                builder.OpenElement(35, "p");
                builder.AddAttribute(36, "class", "support");
                builder.AddContent(37, UiText.T("Gib den vollständigen Namen ein, den der NDI-Sender verwendet. Der Sender kann dabei offline sein."));
                builder.CloseElement();
            }
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "id", "camera-manual-toggle");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "class", "button-subtle");
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleManual));
            builder.AddContent(43, UiText.T(manual ? "Aus verfügbaren Quellen wählen" : "Sendernamen manuell eingeben"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(44, "footer");
        builder.AddAttribute(45, "class", "cast-editor-actions");
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "editor-save-state");
        builder.AddAttribute(48, "role", "status");
        // "Ungespeicherte Änderungen" is shown while dirty, "Keine Änderungen" for a rename, and
        // "Neuer Eintrag" otherwise.
        builder.AddContent(49, UiText.T(Session.Dirty ? "Ungespeicherte Änderungen" : request.Rename ? "Keine Änderungen" : "Neuer Eintrag"));
        builder.CloseElement();
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "actions");
        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "type", "button");
        builder.AddAttribute(54, "disabled", busy);
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.OpenComponent<DorvidexIcon>(56);
        builder.AddComponentParameter(57, "Name", "x");
        builder.CloseComponent();
        builder.AddContent(58, UiText.T(Session.Dirty ? "Abbrechen" : "Schließen"));
        builder.CloseElement();
        builder.OpenElement(59, "button");
        builder.AddAttribute(60, "type", "submit");
        builder.AddAttribute(61, "class", "primary");
        builder.AddAttribute(62, "data-desktop-save");
        // CanSave decides when the submit button is enabled. Save checks it again, because the
        // button state can be stale.
        builder.AddAttribute(63, "disabled", busy || !CanSave(request));
        builder.OpenComponent<DorvidexIcon>(64);
        builder.AddComponentParameter(65, "Name", "device-floppy");
        builder.CloseComponent();
        builder.AddContent(66, UiText.T("Speichern und schließen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Only the label is bound two-way. Address, user name and password are copied into their
    /// fields on input and never written back to the DOM. The label input is captured as firstInput
    /// for initial focus.
    /// </summary>
    private void BuildNetworkFields(RenderTreeBuilder builder)
    {
        builder.OpenRegion(28);
        builder.OpenElement(0, "label");
        builder.AddContent(1, UiText.T("Anzeigename *"));
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "id", "camera-device-label");
        builder.AddAttribute(4, "required");
        builder.AddAttribute(5, "maxlength", "128");
        builder.AddAttribute(6, "value", BindConverter.FormatValue(label));
        builder.AddAttribute(7, "oninput", EventCallback.Factory.CreateBinder(this, value => label = value, label));
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(8, element => firstInput = element);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "label");
        builder.AddContent(10, UiText.T("Stream-Adresse *"));
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "url");
        builder.AddAttribute(13, "required");
        builder.AddAttribute(14, "maxlength", "4096");
        builder.AddAttribute(15, "spellcheck", "false");
        builder.AddAttribute(16, "placeholder", "rtsp://192.0.2.10/stream");
        // IsRtmpAddress reads this address on every render to choose the hint text below the
        // fields.
        builder.AddAttribute(17, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => address = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "label");
        builder.AddContent(19, UiText.T("Benutzername (optional)"));
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "maxlength", "256");
        builder.AddAttribute(22, "spellcheck", "false");
        builder.AddAttribute(23, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => username = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "label");
        builder.AddContent(25, UiText.T("Passwort (optional)"));
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "type", "password");
        builder.AddAttribute(28, "maxlength", "1024");
        builder.AddAttribute(29, "autocomplete", "new-password");
        builder.AddAttribute(30, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => password = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// In manual NDI mode the sender name is required and the display name is optional. When the
    /// display name is empty, Save uses the trimmed sender name instead.
    /// </summary>
    private void BuildManualFields(RenderTreeBuilder builder)
    {
        builder.OpenRegion(29);
        builder.OpenElement(0, "label");
        builder.AddContent(1, UiText.T("NDI-Sendername *"));
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "id", "camera-ndi-key");
        builder.AddAttribute(4, "required");
        builder.AddAttribute(5, "maxlength", "1024");
        builder.AddAttribute(6, "spellcheck", "false");
        builder.AddAttribute(7, "placeholder", "STUDIO (Kamera 1)");
        builder.AddAttribute(8, "value", BindConverter.FormatValue(sender));
        builder.AddAttribute(9, "oninput", EventCallback.Factory.CreateBinder(this, value => sender = value, sender));
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(10, element => firstInput = element);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "label");
        builder.AddContent(12, UiText.T("Anzeigename (optional)"));
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "id", "camera-device-label");
        builder.AddAttribute(15, "maxlength", "256");
        builder.AddAttribute(16, "value", BindConverter.FormatValue(label));
        builder.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, value => label = value, label));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Picker mode shows a select with discovered sources that are not saved yet, a refresh button,
    /// an optional status line, and a label input.
    /// </summary>
    private void BuildPickerFields(RenderTreeBuilder builder, string kind)
    {
        builder.OpenRegion(30);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "camera-picker-row");
        builder.OpenElement(2, "label");
        builder.AddContent(3, UiText.T(kind == "usb" ? "Verfügbare USB-Kamera *" : "Verfügbare NDI-Quelle *"));
        builder.OpenElement(4, "select");
        builder.AddAttribute(5, "id", "camera-source-choice");
        builder.AddAttribute(6, "required");
        // The select stays disabled during a search and while there is nothing to choose.
        builder.AddAttribute(7, "disabled", refreshing || options.Length == 0);
        // When the chosen source has disappeared, CurrentOption is null and the select falls back
        // to the empty "Bitte wählen" placeholder.
        builder.AddAttribute(8, "value", CurrentOption?.Value ?? string.Empty);
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectDevice));
        builder.AddElementReferenceCapture(10, element => picker = element);
        builder.OpenElement(11, "option");
        builder.AddAttribute(12, "value");
        builder.AddContent(13, UiText.T("Bitte wählen"));
        builder.CloseElement();
        foreach (var option in options)
        {
            builder.OpenElement(14, "option");
            builder.AddAttribute(15, "value", option.Value);
            // Keying by Value keeps each option element tied to its source when a refresh reorders
            // or changes the list.
            builder.SetKey(option.Value);
            builder.AddContent(16, option.DisplayName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "id", "camera-source-refresh");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "disabled", refreshing);
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshDevices));
        // The refresh button is the firstInput here, so it takes focus on the first render while
        // the list is empty.
        builder.AddElementReferenceCapture(22, element => firstInput = element);
        builder.OpenComponent<DorvidexIcon>(23);
        builder.AddComponentParameter(24, "Name", "search");
        builder.CloseComponent();
        builder.AddContent(25, UiText.T(scanned ? "Liste aktualisieren" : "Quellen abrufen"));
        builder.CloseElement();
        builder.CloseElement();

        if (PickerStatus(kind) is { } status)
        {
            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "class", "camera-picker-status support");
            builder.AddAttribute(28, "role", "status");
            builder.AddContent(29, status);
            builder.CloseElement();
        }

        builder.OpenElement(30, "label");
        builder.AddContent(31, UiText.T("Anzeigename *"));
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "id", "camera-device-label");
        builder.AddAttribute(34, "required");
        builder.AddAttribute(35, "maxlength", "256");
        // The label can only be edited once a source from the current list is selected.
        builder.AddAttribute(36, "disabled", CurrentOption is null);
        builder.AddAttribute(37, "value", BindConverter.FormatValue(label));
        builder.AddAttribute(38, "oninput", EventCallback.Factory.CreateBinder(this, value => label = value, label));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The read-only identity row appears only when OnInitialized could resolve a device name or
    /// sender key. The editable label follows it.
    /// </summary>
    private void BuildRenameFields(RenderTreeBuilder builder, string kind)
    {
        builder.OpenRegion(31);
        if (identity is not null)
        {
            builder.OpenElement(0, "label");
            builder.AddContent(1, UiText.T(kind == "usb" ? "Gerätename" : "NDI-Sendername"));
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "readonly");
            builder.AddAttribute(4, "value", identity);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(5, "label");
        builder.AddContent(6, UiText.T("Anzeigename *"));
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "id", "camera-device-label");
        builder.AddAttribute(9, "required");
        builder.AddAttribute(10, "maxlength", "256");
        builder.AddAttribute(11, "value", BindConverter.FormatValue(label));
        builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, value => label = value, label));
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(13, element => firstInput = element);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The editor closes at once unless the session is open, is of kind camera-source, and carries
    /// a request that is still current for the runtime. For NDI the identity is the saved sender
    /// key. For USB it is the name of the discovered device whose Id equals the SourceKey, and it
    /// stays null when no such device is listed. The final CheckContext fills the picker from any
    /// scan results the service already holds.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Session.IsClosed || Session.Kind != "camera-source" || Session.CameraSource is not { } request || !request.IsCurrent(Runtime))
        {
            Finish();
            return;
        }

        label = request.Source?.Name ?? "";
        identity = request.Kind == "ndi"
            ? request.Source?.SourceKey
            : request.Scope.Service.Devices.FirstOrDefault(d => d.Id == request.Source?.SourceKey)?.Name;
        Runtime.Changed += Changed;
        Store.Changed += Changed;
        request.Scope.Service.Changed += Changed;
        CheckContext();
    }

    /// <summary>
    /// Runs on the first render, or when focusAfterRender was set. The picker gets focus when a new
    /// USB or NDI entry is shown outside manual mode and has options; otherwise firstInput does. A
    /// JSDisconnectedException means the connection to the page is gone, so the focus call is
    /// simply dropped.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if ((!firstRender && !focusAfterRender) || Ended)
        {
            return;
        }

        focusAfterRender = false;
        var target = !manual && Session.CameraSource is { Source: null, Kind: "usb" or "ndi" } && options.Length > 0 ? picker : firstInput;
        try { await target.FocusAsync(); }
        catch (JSDisconnectedException) {}
    }

    /// <summary>
    /// The subscribed events may fire outside the renderer's context. InvokeAsync moves
    /// CheckContext onto it, and the returned task is discarded.
    /// </summary>
    private void Changed()
    {
        if (!Ended)
        {
            _ = InvokeAsync(CheckContext);
        }
    }

    /// <summary>Schließt nach Abmeldung, Kontowechsel oder anderweitigem Löschen des bearbeiteten Eintrags.</summary>
    private void CheckContext()
    {
        if (Ended)
        {
            return;
        }

        // Closes when the request is gone or no longer current. For a rename it also closes when
        // the edited source is no longer in SavedDeviceSources according to Contains, but that
        // check is skipped while a save is running.
        if (Session.CameraSource is not { } request || !request.IsCurrent(Runtime)
            || request.Rename && !busy && !request.Scope.Service.SavedDeviceSources.Contains(request.Source))
        {
            Finish();
            StateHasChanged();
            return;
        }

        // USB und NDI bleiben während einer späteren Suche geöffnet und aktualisieren nur die Auswahl.
        if (request.Source is null && request.Kind is "usb" or "ndi")
        {
            // Only new USB or NDI entries have a picker to refresh. Network and rename forms keep
            // their state.
            UpdatePicker(request);
        }
    }

    /// <summary>
    /// Before a scan there are no options, and the service's discovery error is kept. After a scan
    /// the error is cleared and options come from Devices or NdiSources, minus keys already saved
    /// for this kind. For example, two unsaved cameras both named "HD Webcam" are listed as "HD
    /// Webcam · " plus 8 characters of each one's Value. Duplicate names are detected
    /// case-insensitively across all discovered sources, including saved ones.
    /// </summary>
    private void UpdatePicker(CameraSourceEditorRequest request)
    {
        var service = request.Scope.Service;
        var usb = request.Kind == "usb";
        var wasScanned = usb ? service.UsbScanned : service.NdiScanned;
        var nextError = wasScanned ? null : usb ? service.UsbDiscoveryError : service.NdiError;
        var available = !wasScanned ? Array.Empty<LocalCameraSelection>()
            : usb ? service.Devices.Select(d => new LocalCameraSelection("usb", d.Id, d.Name)).ToArray()
            : service.NdiSources.Select(d => new LocalCameraSelection("ndi", d.Id, d.Name)).ToArray();
        var saved = service.SavedDeviceSources.Where(s => s.Kind == request.Kind).Select(s => s.SourceKey)
            .ToHashSet(StringComparer.Ordinal);
        var repeatedNames = available.GroupBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .Where(group => group.Count() > 1).Select(group => group.Key)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        // The order is by name using the current culture, ignoring case, then by SourceKey in
        // ordinal order, so sources with equal names keep a stable order.
        var freshOptions = available.Where(s => !saved.Contains(s.SourceKey))
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(s => s.SourceKey, StringComparer.Ordinal)
            .Select(source =>
            {
                var value = source.SourceId!.Value.ToString("N");
                var displayName = repeatedNames.Contains(source.Name)
                    ? $"{source.Name} · {value[..8]}"
                    : source.Name;
                return new DeviceOption(source, value, displayName);
            }).ToArray();
        // True only when sources were found but every one of them is already saved, which drives
        // the "all saved" status text.
        var nextAllSaved = available.Length > 0 && freshOptions.Length == 0;
        // Checked again after reading the service, so a request that became stale in the meantime
        // closes the editor instead of updating the list.
        if (!request.IsCurrent(Runtime))
        {
            Finish();
            StateHasChanged();
            return;
        }
        // Re-renders only when something changed. DeviceOption is a record, so SequenceEqual
        // compares the options by their values rather than by reference.
        if (scanned != wasScanned || discoveryError != nextError || allSaved != nextAllSaved || !options.AsSpan().SequenceEqual(freshOptions))
        {
            scanned = wasScanned;
            discoveryError = nextError;
            allSaved = nextAllSaved;
            options = freshOptions;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Order of precedence: searching, then discovery error, then a selected source that has
    /// vanished, then all sources saved. No text appears before the first scan or while options
    /// exist; otherwise the "none found" hint is shown.
    /// </summary>
    private string? PickerStatus(string kind)
    {
        if (refreshing)
        {
            return UiText.T(kind == "usb" ? "USB-Kameras werden gesucht …" : "NDI-Quellen werden gesucht …");
        }
        if (discoveryError is not null)
        {
            return CameraSourceMessages.CameraInputMessage(discoveryError);
        }
        if (selectedDevice is not null && CurrentOption is null)
        {
            return UiText.T("Die gewählte Quelle ist nicht mehr verfügbar.");
        }
        if (allSaved)
        {
            return UiText.T("Alle gefundenen Quellen sind bereits gespeichert.");
        }
        if (!scanned || options.Length > 0)
        {
            return null;
        }
        return UiText.T(kind == "usb" ? "Keine USB-Kameras gefunden. Prüfe den Anschluss am Streaming-Rechner." : "Keine NDI-Quellen gefunden. Prüfe den Sender und das lokale Netzwerk.");
    }

    /// <summary>Sucht erneut nach USB-Kameras oder NDI-Quellen für die Auswahlliste.</summary>
    private async Task RefreshDevices()
    {
        // Ignored in manual mode, during another search or a save, while a close confirmation is
        // pending, and for anything other than a new USB or NDI entry. CheckContext runs first, so
        // a request that has become stale closes the editor instead of starting a search.
        if (Ended || busy || refreshing || manual || Session.CloseConfirmationPending || Session.CameraSource is not { Source: null, Kind: "usb" or "ndi" } request)
        {
            return;
        }

        CheckContext();
        if (Ended)
        {
            return;
        }
        refreshing = true;
        // Focus is only moved to the picker after the search when the list was empty before it.
        focusAfterSearch = options.Length == 0;
        message = null;
        try
        {
            if (request.Kind == "usb")
            {
                await request.Scope.Service.RefreshDevicesAsync(request.Scope, lifetime.Token);
            }
            else
            {
                await request.Scope.Service.RefreshNdiSourcesAsync(request.Scope, lifetime.Token);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // CheckContext first picks up any error the service recorded. The generic toast is
            // shown only when there is no such discovery error to display.
            CheckContext();
            if (!Ended && discoveryError is null)
            {
                message = UiText.T(request.Kind == "usb" ? "USB-Kameras konnten nicht gesucht werden." : "NDI-Quellen konnten nicht gesucht werden.");
                messageRevision++;
            }
        }
        finally
        {
            refreshing = false;
            CheckContext();
            // The focus request is set only if the search started with an empty list, focus has
            // not moved elsewhere, manual mode is off, and options now exist.
            focusAfterRender = focusAfterSearch && !manual && options.Length > 0;
            focusAfterSearch = false;
        }
    }

    private void SelectDevice(ChangeEventArgs e)
    {
        if (Ended || busy || refreshing || manual || Session.CameraSource is not { Source: null, Kind: "usb" or "ndi" })
        {
            return;
        }

        CheckContext();
        if (Ended)
        {
            return;
        }
        // Choosing the placeholder gives a null source, which clears the selection and the label.
        // Choosing the same key again changes nothing.
        var source = options.FirstOrDefault(o => o.Value == e.Value?.ToString())?.Source;
        if (source?.SourceKey == selectedDevice?.SourceKey)
        {
            return;
        }
        selectedDevice = source;
        // Choosing a source overwrites the label with that source's name, replacing any name typed
        // before.
        label = source?.Name ?? "";
        message = null;
        MarkDirty();
    }

    private void ToggleManual()
    {
        if (Ended || busy || Session.CameraSource is not { Source: null, Kind: "ndi" })
        {
            return;
        }

        // Example: with "Cam A" typed in picker mode and nothing entered in manual mode, switching
        // sets label to "" and stores "Cam A" in inactiveLabel. Switching back restores "Cam A".
        manual = !manual;
        focusAfterSearch = false;
        focusAfterRender = true;
        (label, inactiveLabel) = (inactiveLabel, label);
        message = null;
        MarkDirty();
    }

    /// <summary>Prüft Pflichtfelder, ob Änderungen vorhanden sind.</summary>
    private bool CanSave(CameraSourceEditorRequest request) => request.Rename ? Session.Dirty : request.Kind switch
    {
        "network" => true,
        "ndi" when manual => !string.IsNullOrWhiteSpace(sender),
        _ => !refreshing && CurrentOption is not null && !string.IsNullOrWhiteSpace(label)
    };

    /// <summary>Vergleicht den aktuellen Formularinhalt mit dem geöffneten Eintrag, um die Statusmeldung zu aktualisieren.</summary>
    private void MarkDirty()
    {
        // Does nothing while busy, so a save in progress keeps the Dirty value it started with.
        if (Ended || busy || Session.CameraSource is not { } request)
        {
            return;
        }

        // The form counts as dirty when the label differs from the original name, a device is
        // selected, or any other field or the hidden label is non-empty. For a new entry that
        // means as soon as anything has been entered.
        Session.Dirty = label != (request.Source?.Name ?? "") || selectedDevice is not null
            || inactiveLabel.Length > 0 || sender.Length > 0 || address.Length > 0 || username.Length > 0 || password.Length > 0;
    }

    private void Cancel()
    {
        // Ignored while a save is running or a close confirmation is pending. Otherwise the
        // session's Close decides what happens next.
        if (!Ended && !busy && !Session.CloseConfirmationPending)
        {
            Session.Close();
        }
    }

    private async Task Save()
    {
        if (Ended || busy || Session.CloseConfirmationPending || Session.CameraSource is not { } request)
        {
            return;
        }

        // CheckContext and CanSave run again, because the request or the selection can change
        // between render and submit.
        CheckContext();
        if (Ended || !CanSave(request))
        {
            return;
        }

        // Setting busy disables the fieldset and both buttons until the finally block resets it.
        busy = true;
        message = null;
        try
        {
            var service = request.Scope.Service;
            if (request.Kind == "network")
            {
                await service.AddNetworkSourceAsync(request.Scope, label, address, username, password, lifetime.Token);
            }
            else
            {
                var displayName = label.Trim();
                // A manual entry without a label uses the trimmed sender name, cut to 256
                // characters. For example, for a 300-character sender whose character at index 255
                // is a high surrogate, 255 characters are kept so the surrogate pair is not split.
                if (manual && displayName.Length == 0)
                {
                    displayName = sender.Trim();
                    if (displayName.Length > 256)
                    {
                        displayName = displayName[..(char.IsHighSurrogate(displayName[255]) ? 255 : 256)];
                    }
                }
                if (request.Rename)
                {
                    // A rename keeps every field of the saved source and only replaces Name.
                    await service.RenameDeviceSourceAsync(request.Scope, request.Source! with { Name = displayName }, lifetime.Token);
                }
                else if (manual)
                {
                    // A manual NDI entry uses the typed sender name as its source key.
                    await service.SaveDeviceSourceAsync(request.Scope, new LocalCameraSelection("ndi", sender, displayName), lifetime.Token, false);
                }
                else
                {
                    await service.SaveDeviceSourceAsync(request.Scope, CurrentOption!.Source with { Name = displayName }, lifetime.Token, true);
                }
            }
            // Only a successful service call closes the editor. After a failure the form stays
            // open and shows a toast.
            Finish();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (!Ended)
            {
                // A failure after the request became stale closes the editor. Otherwise a
                // LocalCameraConfigurationException is turned into its specific message, and any
                // other error gets the generic text.
                if (!request.IsCurrent(Runtime))
                {
                    Finish();
                }
                else
                {
                message = error is LocalCameraConfigurationException configuration ? CameraSourceMessages.CameraInputMessage(configuration.Reason)
                    : UiText.T("Die Kameraquellen konnten nicht aktualisiert werden.");
                messageRevision++;
                }
            }
        }
        finally
        {
            // busy is reset even after Finish, but Ended then blocks all further handlers anyway.
            busy = false;
        }
    }

    private void Finish()
    {
        if (Ended)
        {
            return;
        }

        // closed is set before anything else, so Ended turns true and any CheckContext or handler
        // triggered during Close returns early.
        closed = true;
        lifetime.Cancel();
        label = sender = address = username = password = "";
        // Dirty is cleared before Session.Close is called, and the field contents, including the
        // password, are wiped as well.
        Session.Dirty = false;
        Session.Close();
    }

    /// <summary>Räumt Laufzeit-Abos und Formularinhalte auf.</summary>
    public void Dispose()
    {
        // A second call returns at once, so lifetime is disposed only once.
        if (disposed)
        {
            return;
        }

        disposed = true;
        Runtime.Changed -= Changed;
        Store.Changed -= Changed;
        // The service handler is removed only when the session still holds a camera source
        // request. The runtime and store handlers are always removed.
        if (Session.CameraSource is { } request)
        {
            request.Scope.Service.Changed -= Changed;
        }
        // Cancelled before it is disposed, so any awaited refresh or save still sees the
        // cancellation.
        lifetime.Cancel();
        lifetime.Dispose();
        label = sender = address = username = password = "";
    }
}
