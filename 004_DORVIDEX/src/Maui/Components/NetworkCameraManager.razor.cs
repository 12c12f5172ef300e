/*
 * Renders the camera-source settings page as three tabs (USB devices, NDI sources, network
 * cameras) over the settings context that the running local service exposes, and lets the user
 * add, rename and remove sources. Runtime, store and service change events all go through Changed
 * and BindContext, which rebinds to a new context and wipes all page state when the context object
 * changes. Click handlers capture the context they were rendered with and check it with IsCurrent
 * before acting. Removals run through Run one at a time, and the Busy flag disables every action
 * button until the operation finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;

namespace DORVIDEX.Maui.Components;

public class NetworkCameraManager : LocalizedComponent, IDisposable
{
    [Inject] private CastEditorWindows Editors { get; set; } = default!;
    [Inject] private CastLibraryStore Store { get; set; } = default!;
    [Inject] private LocalRuntime Runtime { get; set; } = default!;

    /// <summary>
    /// Cancelled and replaced whenever the bound context changes or the component is disposed, so
    /// any in-flight removal is abandoned instead of writing into a page that now shows other data.
    /// </summary>
    private CancellationTokenSource lifetime = new();
    /// <summary>
    /// The removal in progress. Any value other than None makes Busy true, which disables all
    /// action buttons and blocks Run from starting a second operation.
    /// </summary>
    private Work operation;
    /// <summary>
    /// Null while the local service is not running, and then the page shows only a hint to start
    /// it.
    /// </summary>
    private CameraSettingsContext? context;
    /// <summary>
    /// Context captured when a network-camera removal was requested, so Remove acts against the
    /// same context the confirmation was opened in.
    /// </summary>
    private CameraSettingsContext? removalContext;
    /// <summary>
    /// The service instance whose Changed event this component is attached to. It is kept so
    /// BindContext can detach from the old instance when the runtime swaps it.
    /// </summary>
    private LocalCameraSourceService? subscribed;
    /// <summary>
    /// One of the ids in Tabs. Reset to "usb" whenever a new context is bound.
    /// </summary>
    private string activeTab = "usb";
    /// <summary>
    /// Tab ids double as the Kind values of saved device sources, except "network", which is backed
    /// by the separate network source list.
    /// </summary>
    private static readonly (string Id, string Title)[] Tabs =
    [
        ("usb", "USB-Kameras"),
        ("ndi", "NDI-Quellen"),
        ("network", "Netzwerkkameras")
    ];
    /// <summary>
    /// The tabs that render saved device sources. Each id matches a LocalCameraSelection.Kind
    /// value.
    /// </summary>
    private static readonly string[] DeviceKinds = ["usb", "ndi"];
    /// <summary>
    /// The device entry whose inline removal confirmation is open. Only one entry at a time can be
    /// marked.
    /// </summary>
    private LocalCameraSelection? removingDevice;
    /// <summary>
    /// Status line shared by the USB and NDI panels. The flag that follows selects the warning
    /// style when it reports a failure.
    /// </summary>
    private string? deviceNotice;
    private bool deviceFailure;
    /// <summary>
    /// Id of the network camera whose inline removal confirmation is open.
    /// </summary>
    private string? pendingRemoval;
    /// <summary>
    /// Status line of the network panel. It is not cleared on tab switches, so it is still there
    /// when the user returns to that tab.
    /// </summary>
    private string? notice;
    private bool disposed;
    private bool noticeError;
    private bool networkTab => activeTab == "network";
    private bool Busy => operation != Work.None;

    /// <summary>
    /// Builds the header, then either the service-missing warning or the tab strip followed by the
    /// three panels. Only the active device panel gets content, while the network panel is always
    /// built and merely hidden.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "library-workspace camera-settings");
        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", UiText.T("Kameraquellen"));
        builder.AddComponentParameter(4, "Description", UiText.T("Speichere deine Quellen hier. Unter Bibliothek · Teams & Spieler · Playercams legst du die Kamera für jeden Spieler fest."));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildHeaderActions);
        builder.CloseComponent();
        var current = context;
        if (current is null)
        {
            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "operation-message is-warning");
            builder.AddAttribute(19, "role", "status");
            builder.AddContent(20, UiText.T("Starte den lokalen Dienst unter Verwaltung · Verbindungen, um Kameraquellen einzurichten."));
            builder.CloseElement();
        }
        else
        {
            var inputs = current.Service;
            IReadOnlyList<NetworkCameraSource> networkSources = inputs.NetworkSources;
            IReadOnlyList<LocalCameraSelection> savedDevices = inputs.SavedDeviceSources;
            builder.OpenElement(21, "div");
            // Keying the container on the context object makes Blazor discard and rebuild the
            // whole subtree when a different context is bound, rather than diffing the old list
            // state into the new one.
            builder.SetKey(current);
            builder.OpenElement(22, "nav");
            builder.AddAttribute(23, "class", "view-tabs");
            builder.AddAttribute(24, "role", "tablist");
            builder.AddAttribute(25, "aria-label", UiText.T("Kameraquellen"));
            foreach (var tab in Tabs)
            {
                // Badge count per tab. For example, saved devices of kinds usb, usb, ndi give USB
                // 2 and NDI 1, while the network tab counts its own list.
                int count = tab.Id == "network"
                    ? networkSources.Count
                    : savedDevices.Count(s => s.Kind == tab.Id);
                bool selected = activeTab == tab.Id;
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "id", "camera-tab-" + tab.Id);
                builder.AddAttribute(28, "role", "tab");
                builder.AddAttribute(29, "aria-controls", "camera-panel-" + tab.Id);
                builder.AddAttribute(30, "aria-selected", selected ? "true" : "false");
                // Roving tabindex: only the selected tab is in the keyboard tab order.
                builder.AddAttribute(31, "tabindex", selected ? 0 : -1);
                builder.AddAttribute(32, "class", selected ? "selected" : "");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab(tab.Id)));
                builder.AddContent(34, UiText.T(tab.Title));
                builder.AddContent(35, " ");
                builder.OpenElement(36, "span");
                builder.AddContent(37, count);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The entry template captures this render's context and service, so the buttons inside
            // it act on the context they were drawn for even if the field changes later.
            RenderFragment<LocalCameraSelection> deviceEntry = source => entry => BuildDeviceEntry(entry, current, inputs, source);
            foreach (var kind in DeviceKinds)
            {
                builder.OpenElement(38, "section");
                builder.AddAttribute(39, "id", "camera-panel-" + kind);
                builder.AddAttribute(40, "role", "tabpanel");
                builder.AddAttribute(41, "aria-labelledby", "camera-tab-" + kind);
                builder.AddAttribute(42, "tabindex", "0");
                // Both device panels are always emitted so the aria-controls targets exist, but
                // the inactive one stays hidden and empty.
                builder.AddAttribute(43, "hidden", activeTab != kind);
                builder.SetKey(kind);
                if (activeTab == kind)
                {
                    bool usb = kind == "usb";
                    string label = usb ? "Gespeicherte USB-Kameras" : "Gespeicherte NDI-Quellen";
                    LocalCameraSelection[] sources = savedDevices.Where(s => s.Kind == kind).ToArray();
                    if (deviceNotice is not null)
                    {
                        builder.OpenElement(44, "p");
                        builder.AddAttribute(45, "class", "operation-message " + (deviceFailure ? "is-warning" : ""));
                        builder.AddAttribute(46, "role", "status");
                        builder.AddContent(47, deviceNotice);
                        builder.CloseElement();
                    }
                    builder.OpenElement(48, "section");
                    builder.AddAttribute(49, "class", "library-surface");
                    builder.AddAttribute(50, "aria-labelledby", "camera-saved-" + kind);
                    builder.OpenElement(51, "h2");
                    builder.AddAttribute(52, "class", "camera-saved-heading");
                    builder.AddAttribute(53, "id", "camera-saved-" + kind);
                    builder.AddContent(54, UiText.T(label));
                    builder.CloseElement();
                    builder.OpenComponent<DataList<LocalCameraSelection>>(56);
                    builder.AddComponentParameter(57, "Items", (IEnumerable<LocalCameraSelection>)sources);
                    // Saved device entries are keyed by SourceKey, network entries by Id, so list
                    // diffing follows each source across reorders.
                    builder.AddComponentParameter(58, "ItemKey", new Func<LocalCameraSelection, object>(s => s.SourceKey));
                    builder.AddComponentParameter(59, "Label", label);
                    builder.AddComponentParameter(60, "InlineOptions", true);
                    builder.AddComponentParameter(61, "SearchText", new Func<LocalCameraSelection, string>(s => s.Name ?? string.Empty));
                    builder.AddComponentParameter(62, "SortText", new Func<LocalCameraSelection, string>(s => s.Name ?? string.Empty));
                    builder.AddComponentParameter(63, "SearchPlaceholder", "Kameraname");
                    builder.AddComponentParameter(64, "EmptyText", usb ? "Noch keine USB-Kameras gespeichert." : "Noch keine NDI-Quellen gespeichert.");
                    builder.AddAttribute(65, "ChildContent", deviceEntry);
                    builder.CloseComponent();
                    builder.CloseElement();
                    // The trademark notice appears only on the NDI panel.
                    if (!usb)
                    {
                        builder.AddMarkupContent(121, "<p class=\"support camera-ndi-license\"><a href=\"https://ndi.video/\" target=\"_blank\" rel=\"noopener noreferrer\">NDI®</a> · NDI® is a registered trademark of Vizrt NDI AB</p>");
                    }
                }
                builder.CloseElement();
            }

            builder.OpenElement(122, "section");
            builder.AddAttribute(123, "id", "camera-panel-network");
            builder.AddAttribute(124, "role", "tabpanel");
            builder.AddAttribute(125, "aria-labelledby", "camera-tab-network");
            builder.AddAttribute(126, "tabindex", "0");
            builder.AddAttribute(127, "hidden", !networkTab);
            // The network panel shows its own notice, separate from the device panels'
            // deviceNotice.
            if (notice is not null)
            {
                builder.OpenElement(128, "p");
                builder.AddAttribute(129, "class", "operation-message " + (noticeError ? "is-warning" : ""));
                builder.AddAttribute(130, "role", "status");
                builder.AddContent(131, notice);
                builder.CloseElement();
            }
            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", "library-surface");
            builder.OpenComponent<DataList<NetworkCameraSource>>(134);
            builder.AddComponentParameter(135, "Items", (IEnumerable<NetworkCameraSource>)networkSources);
            builder.AddComponentParameter(136, "ItemKey", new Func<NetworkCameraSource, object>(s => s.Id));
            builder.AddComponentParameter(137, "Label", "Netzwerkkameras");
            builder.AddComponentParameter(138, "AlwaysShowSearch", true);
            builder.AddComponentParameter(139, "InlineOptions", true);
            builder.AddComponentParameter(140, "SearchText", new Func<NetworkCameraSource, string>(s => s.Name));
            builder.AddComponentParameter(141, "SearchPlaceholder", "Kameraname");
            builder.AddComponentParameter(142, "EmptyText", "Noch keine Netzwerkkameras eingerichtet. Füge eine Kamera mit ihrer RTSP- oder RTMP-Adresse hinzu.");
            builder.AddAttribute(143, "ChildContent", (RenderFragment<NetworkCameraSource>)(source => entry => BuildNetworkEntry(entry, source)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the primary add button inside the page header. It renders nothing without a context,
    /// and its label depends on the active tab.
    /// </summary>
    private void BuildHeaderActions(RenderTreeBuilder builder)
    {
        if (context is null) return;
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "primary");
        builder.AddAttribute(9, "disabled", Busy);
        builder.AddAttribute(10, "data-desktop-new");
        builder.AddAttribute(11, "aria-keyshortcuts", "Control+N Meta+N");
        builder.AddAttribute(12, "title", UiText.T("Hinzufügen · Strg+N"));
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginAdd));
        builder.OpenComponent<DorvidexIcon>(14);
        builder.AddComponentParameter(15, "Name", "plus");
        builder.CloseComponent();
        builder.AddContent(16, UiText.T(CameraSourceEditorRequest.AddTitle(activeTab)));
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one saved USB or NDI source with its scan status, rename and remove buttons, and,
    /// when it is the marked entry, the inline removal confirmation.
    /// </summary>
    private void BuildDeviceEntry(
        RenderTreeBuilder builder,
        CameraSettingsContext scope,
        LocalCameraSourceService inputs,
        LocalCameraSelection source)
    {
        builder.OpenElement(66, "section");
        builder.AddAttribute(67, "class", "cast-list-entry library-record");
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "cast-list-heading");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "library-record-identity");
        builder.OpenElement(72, "div");
        builder.OpenElement(73, "h3");
        builder.AddContent(74, source.Name);
        builder.CloseElement();
        builder.OpenElement(75, "p");
        builder.AddAttribute(76, "class", "support");
        builder.AddContent(77, ScanStatus(inputs, source));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "library-record-actions");
        builder.OpenElement(81, "button");
        builder.AddAttribute(82, "type", "button");
        builder.AddAttribute(83, "class", "button-subtle");
        builder.AddAttribute(84, "disabled", Busy);
        builder.AddAttribute(85, "aria-label", UiText.F("Quelle {0} umbenennen", source.Name));
        builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginRename(scope, source)));
        builder.OpenComponent<DorvidexIcon>(87);
        builder.AddComponentParameter(88, "Name", "pencil");
        builder.CloseComponent();
        builder.AddContent(89, UiText.T("Umbenennen"));
        builder.CloseElement();
        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "type", "button");
        builder.AddAttribute(93, "class", "button-subtle");
        builder.AddAttribute(94, "disabled", Busy);
        builder.AddAttribute(95, "aria-label", UiText.F("Quelle {0} entfernen", source.Name));
        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDeviceRemoval(scope, source)));
        builder.OpenComponent<DorvidexIcon>(97);
        builder.AddComponentParameter(98, "Name", "trash");
        builder.CloseComponent();
        builder.AddContent(99, UiText.T("Entfernen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The confirmation appears only under the entry chosen via ConfirmDeviceRemoval.
        // Cancelling clears the mark without contacting the service.
        if (removingDevice == source)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "inline-confirmation");
            builder.AddAttribute(102, "role", "group");
            builder.AddAttribute(103, "aria-label", UiText.T("Quelle entfernen"));
            builder.OpenElement(104, "p");
            builder.AddContent(105, UiText.F("„{0}“ entfernen? Zugehörige Spielervorgaben und Matchzuordnungen wechseln auf „Keine Kamera“.", source.Name));
            builder.CloseElement();
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "actions");
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "type", "button");
            builder.AddAttribute(111, "disabled", Busy);
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { removingDevice = null; }));
            builder.AddContent(113, UiText.T("Abbrechen"));
            builder.CloseElement();
            builder.OpenElement(115, "button");
            builder.AddAttribute(116, "type", "button");
            builder.AddAttribute(117, "class", "button-danger");
            builder.AddAttribute(118, "disabled", Busy);
            builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ForgetDevice(scope, source)));
            builder.AddContent(120, UiText.T("Entfernen bestätigen"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one network camera with a remove button and, when its id matches pendingRemoval, the
    /// inline confirmation whose confirm button calls Remove.
    /// </summary>
    private void BuildNetworkEntry(RenderTreeBuilder builder, NetworkCameraSource source)
    {
        builder.OpenElement(144, "section");
        builder.AddAttribute(145, "class", "cast-list-entry library-record");
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "cast-list-heading");
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "library-record-identity");
        builder.OpenElement(150, "h2");
        builder.AddContent(151, source.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "library-record-actions");
        builder.OpenElement(155, "button");
        builder.AddAttribute(156, "type", "button");
        builder.AddAttribute(157, "class", "button-subtle");
        builder.AddAttribute(158, "disabled", Busy);
        builder.AddAttribute(159, "aria-label", UiText.F("Netzwerkkamera {0} entfernen", source.Name));
        // Only opens the confirmation. Nothing is removed until Remove is confirmed.
        builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RequestRemoval(source.Id)));
        builder.OpenComponent<DorvidexIcon>(161);
        builder.AddComponentParameter(162, "Name", "trash");
        builder.CloseComponent();
        builder.AddContent(163, UiText.T("Entfernen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        if (pendingRemoval == source.Id)
        {
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "inline-confirmation");
            builder.AddAttribute(166, "role", "group");
            builder.AddAttribute(167, "aria-label", UiText.T("Netzwerkkamera entfernen"));
            builder.OpenElement(168, "p");
            builder.AddContent(169, UiText.F("„{0}“ entfernen? Zugehörige Spielervorgaben und Matchzuordnungen wechseln auf „Keine Kamera“.", source.Name));
            builder.CloseElement();
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "actions");
            builder.OpenElement(173, "button");
            builder.AddAttribute(174, "type", "button");
            builder.AddAttribute(175, "disabled", Busy);
            builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pendingRemoval = null; }));
            builder.OpenComponent<DorvidexIcon>(177);
            builder.AddComponentParameter(178, "Name", "x");
            builder.CloseComponent();
            builder.AddContent(179, UiText.T("Abbrechen"));
            builder.CloseElement();
            builder.OpenElement(181, "button");
            builder.AddAttribute(182, "type", "button");
            builder.AddAttribute(183, "class", "button-danger");
            builder.AddAttribute(184, "disabled", Busy);
            builder.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(source.Id)));
            builder.OpenComponent<DorvidexIcon>(186);
            builder.AddComponentParameter(187, "Name", "trash");
            builder.CloseComponent();
            builder.AddContent(188, UiText.T("Entfernen bestätigen"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Describes whether a saved source was present in the last scan of its kind. Any kind other
    /// than "usb" is checked against the NDI results.
    /// </summary>
    private static string ScanStatus(LocalCameraSourceService service, LocalCameraSelection source)
    {
        bool usb = source.Kind == "usb";
        // Before the first scan of that kind nothing can be said, so the "not yet checked" text is
        // returned instead of "not found".
        if (!(usb ? service.UsbScanned : service.NdiScanned)) return UiText.T("Noch nicht geprüft");
        // A source counts as found when a scanned device or NDI source has an Id equal to its
        // SourceKey.
        bool found = usb
            ? System.Linq.Enumerable.Any(service.Devices, device => device.Id == source.SourceKey)
            : System.Linq.Enumerable.Any(service.NdiSources, ndiSource => ndiSource.Id == source.SourceKey);
        return found
            ? UiText.T("Bei letzter Suche gefunden")
            : UiText.T("Bei letzter Suche nicht gefunden");
    }

    /// <summary>
    /// Subscribes before the first bind so that a service start or stop right after initialisation
    /// still triggers a rebind.
    /// </summary>
    protected override void OnInitialized()
    {
        Runtime.Changed += Changed;
        Store.Changed += Changed;
        BindContext();
    }

    /// <summary>
    /// Shared handler for runtime, store and service changes. Events may arrive off the renderer
    /// thread, so the work is marshalled with InvokeAsync.
    /// </summary>
    private void Changed()
    {
        if (disposed) return;
        _ = InvokeAsync(() =>
        {
            // Checked again inside the callback because the component may be disposed between
            // scheduling and running it.
            if (disposed) return;
            BindContext();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Aligns the subscription and context with the runtime's current state. The page state is
    /// reset only when the context object actually changes, so ordinary change events keep open
    /// confirmations and notices.
    /// </summary>
    private void BindContext()
    {
        // Camera inputs are used only while the local service reports Running. Otherwise the page
        // binds to no service and no context.
        var actual = Runtime.ServiceStatus.State == LocalServiceState.Running
            ? Runtime.CameraInputs
            : null;
        // Moves the Changed subscription from the previous service instance to the new one, or
        // drops it when the service stopped.
        if (!ReferenceEquals(subscribed, actual))
        {
            if (subscribed is not null) subscribed.Changed -= Changed;
            subscribed = actual;
            if (subscribed is not null) subscribed.Changed += Changed;
        }
        var next = actual?.GetSettingsContext();
        // Same context object: nothing to reset.
        if (ReferenceEquals(context, next)) return;
        context = next;
        // Cancelling first makes any running Run ignore its result. Run's finally block then
        // leaves operation alone, because operation is reset right after.
        lifetime.Cancel();
        lifetime.Dispose();
        lifetime = new CancellationTokenSource();
        operation = Work.None;
        removingDevice = null;
        pendingRemoval = notice = deviceNotice = null;
        activeTab = "usb";
        removalContext = null;
    }

    /// <summary>
    /// True only while the component is alive, the given context is still the bound one, the
    /// service is running with the same camera-input instance, and that service still accepts the
    /// context. Every action checks it, both before starting and after each await.
    /// </summary>
    private bool IsCurrent(CameraSettingsContext expected) => !disposed
        && expected is not null
        && ReferenceEquals(context, expected)
        && Runtime.ServiceStatus.State == LocalServiceState.Running
        && ReferenceEquals(Runtime.CameraInputs, expected.Service)
        && expected.Service.IsCurrent(expected);

    /// <summary>
    /// Confirm handler for a network camera. It proceeds only if the confirmation for this id is
    /// still open, and it uses the context captured in RequestRemoval.
    /// </summary>
    private Task Remove(string id)
    {
        if (pendingRemoval != id) return Task.CompletedTask;
        return Run(Work.Remove, removalContext!);
    }

    /// <summary>
    /// Opens the add editor for the active tab's kind. OpenEditor rejects the call if the context
    /// is null or no longer current.
    /// </summary>
    private void BeginAdd()
    {
        OpenEditor(context!, activeTab);
    }

    /// <summary>
    /// Opens the editor in rename mode for a saved device, under that device's own kind.
    /// </summary>
    private void BeginRename(
        CameraSettingsContext scope,
        LocalCameraSelection choice)
    {
        OpenEditor(scope, choice.Kind, choice, rename: true);
    }

    /// <summary>
    /// Shared entry point for the add and rename editors. Before opening, it closes any open
    /// confirmations and clears notices so they do not linger behind the editor.
    /// </summary>
    private void OpenEditor(
        CameraSettingsContext scope,
        string kind,
        LocalCameraSelection? source = null,
        bool rename = false)
    {
        // Rejects the call while busy, for a stale or null context, or when the kind is not the
        // visible tab, so a click from a panel that is no longer shown does nothing.
        if (Busy || scope is null || !IsCurrent(scope) || activeTab != kind) return;
        removingDevice = null;
        pendingRemoval = notice = deviceNotice = null;
        Editors.OpenCameraSource(scope, kind, source, rename);
    }

    /// <summary>
    /// Marks a saved device for removal so its inline confirmation renders. The same busy,
    /// current-context and visible-tab checks apply.
    /// </summary>
    private void ConfirmDeviceRemoval(
        CameraSettingsContext scope,
        LocalCameraSelection source)
    {
        if (Busy || !IsCurrent(scope) || activeTab != source.Kind) return;
        removingDevice = source;
        deviceNotice = null;
    }

    /// <summary>
    /// Confirm handler for a device. It runs only if this entry is still the marked one.
    /// </summary>
    private Task ForgetDevice(
        CameraSettingsContext scope,
        LocalCameraSelection source)
    {
        if (removingDevice != source) return Task.CompletedTask;
        return Run(Work.RemoveDevice, scope, source);
    }

    /// <summary>
    /// Executes one removal against the given context. After the await it updates the UI only if
    /// that context is still current, and device results also only if their tab is still shown.
    /// </summary>
    private async Task Run(
        Work work,
        CameraSettingsContext expected,
        LocalCameraSelection? device = null)
    {
        // Only one operation at a time, and never against a context that has been replaced.
        if (Busy || expected is null || !IsCurrent(expected)) return;
        // The token is taken before the await, so a later BindContext or Dispose that replaces the
        // source still cancels this call.
        var token = lifetime.Token;
        operation = work;
        try
        {
            switch (work)
            {
                case Work.Remove:
                    await expected.Service.RemoveNetworkSourceAsync(expected, pendingRemoval!, token);
                    // The context may have changed during the await. In that case the new page
                    // state is left untouched.
                    if (IsCurrent(expected))
                    {
                        pendingRemoval = null;
                        removalContext = null;
                        notice = UiText.T("Netzwerkkamera entfernt.");
                        noticeError = false;
                    }
                    break;
                // A RemoveDevice request without a device matches no case and does nothing.
                case Work.RemoveDevice when device is not null:
                    await expected.Service.RemoveDeviceSourceAsync(expected, device.Kind, device.SourceKey, token);
                    if (IsCurrent(expected) && activeTab == device.Kind)
                    {
                        removingDevice = null;
                        deviceNotice = UiText.T("Quelle entfernt.");
                        deviceFailure = false;
                    }
                    break;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure from a context that is no longer current is dropped. Returning here still
            // runs the finally block, so operation is cleared.
            if (!IsCurrent(expected)) return;
            if (work == Work.RemoveDevice)
            {
                // Device errors are shown only on the tab they belong to. The confirmation stays
                // open, so the user can retry.
                if (activeTab != device?.Kind) return;
                deviceNotice = ex is LocalCameraConfigurationException device_ex
                    ? CameraSourceMessages.CameraInputMessage(device_ex.Reason)
                    : UiText.T("Die Kameraquellen konnten nicht aktualisiert werden.");
                deviceFailure = true;
                return;
            }
            // Network errors go to the network notice. pendingRemoval is kept, so the confirmation
            // remains available for a retry.
            notice = ex is LocalCameraConfigurationException remote_ex
                ? CameraSourceMessages.CameraInputMessage(remote_ex.Reason)
                : UiText.T("Die Netzwerkkameras konnten nicht aktualisiert werden.");
            noticeError = true;
        }
        finally
        {
            // After a cancellation, BindContext or Dispose has already reset operation for the new
            // state, so it is not touched here.
            if (!token.IsCancellationRequested) operation = Work.None;
        }
    }

    /// <summary>
    /// Switches tabs, ignoring the current tab and unknown ids. Device notices and device
    /// confirmations are cleared on every switch.
    /// </summary>
    private void SelectTab(string tab)
    {
        if (activeTab == tab || !System.Linq.Enumerable.Any(Tabs, item => item.Id == tab)) return;
        activeTab = tab;
        deviceNotice = null;
        removingDevice = null;
        // The network confirmation survives only while the network tab stays selected, so it is
        // cleared when switching to a device tab.
        if (!networkTab) pendingRemoval = null;
    }

    /// <summary>
    /// Opens the removal confirmation for one network camera. This is allowed only on the network
    /// tab, while idle and with a current context.
    /// </summary>
    private void RequestRemoval(string id)
    {
        if (Busy || !networkTab || !IsCurrent(context!)) return;
        // Snapshots the context so the later confirm acts on the context the user saw, even if the
        // field has moved on.
        removalContext = context;
        pendingRemoval = id;
        notice = null;
    }

    /// <summary>
    /// Can be called more than once. It detaches from every event source and cancels any running
    /// removal, and the disposed flag makes queued Changed callbacks do nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Store.Changed -= Changed;
        Runtime.Changed -= Changed;
        if (subscribed is not null) subscribed.Changed -= Changed;
        lifetime.Cancel();
        lifetime.Dispose();
        pendingRemoval = null;
    }

    /// <summary>
    /// None means idle. The other values name the removal Run is executing.
    /// </summary>
    private enum Work { None, Remove, RemoveDevice }
}
