/*
 * Renders the HUD package management page by hand through RenderTreeBuilder. The page has a list
 * of installed packages, a discover/publish panel that hosts CloudHudManagement, and separate
 * status toasts for package operations and for the desktop overlay. On startup the component
 * subscribes to overlay and workspace-sync events, starts the local runtime, loads the package
 * list and then asks the cloud for newer releases. Import, update and delete share the hudBusy
 * flag, the operation counter and the importCancel source, so only one of them runs at a time and
 * progress callbacks from an older run are ignored. Overlay start and stop keep their own busy
 * flag and toast. Dispose removes the event handlers and cancels pending work.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DORVIDEX.ApiClient;
using DORVIDEX.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Implements IDisposable so the handlers added in OnInitializedAsync are removed and the
/// update-check token source is cancelled when the component leaves the render tree.
/// </summary>
public class HudManagement : LocalizedComponent, IDisposable
{
    [Inject] private CloudHudAccess HudAccess { get; set; } = default!;
    [Inject] private WorkspaceSync Sync { get; set; } = default!;
    [Inject] private DesktopOverlay Overlay { get; set; } = default!;
    [Inject] private CastEditorWindows Editors { get; set; } = default!;
    [Inject] private LocalRuntime Runtime { get; set; } = default!;
    /// <summary>
    /// A parent asks for a specific cloud HUD to be opened by setting TargetHudId and changing
    /// TargetRequest. ApplyTarget uses the request number, not the id, to decide whether a request
    /// is new, so the same HUD can be requested again by changing the number.
    /// </summary>
    [Parameter] public Guid? TargetHudId { get; set; }
    [Parameter] public long TargetRequest { get; set; }
    /// <summary>
    /// Starts at -1 so that any first request number, including the default 0, counts as not yet
    /// consumed.
    /// </summary>
    private long consumedTargetRequest = -1;
    /// <summary>
    /// Holds "installed", "discover" or "publish". OnAfterRenderAsync focuses the installed tab for
    /// any value other than the last two.
    /// </summary>
    private string tab = "installed";
    /// <summary>
    /// Set by SelectTab and cleared after render, once keyboard focus has moved to the newly
    /// selected tab button.
    /// </summary>
    private bool focusTab;
    /// <summary>
    /// These are captured during rendering, so they only point at real elements after a render.
    /// That is why focusing happens in OnAfterRenderAsync.
    /// </summary>
    private ElementReference installedTab, discoverTab, publishTab;
    private void SelectTab(string value)
    {
        tab = value;
        focusTab = true;
    }
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // OnParametersSet skips a target request while an operation is busy. Checking again here
        // picks the request up on the first render after the busy state clears. The early return
        // keeps focusTab set, so the re-render that follows moves focus to the discover tab.
        if (ApplyTarget())
        {
            StateHasChanged();
            return;
        }
        // The tab buttons are disabled while either busy flag is set and cannot take focus then.
        // focusTab stays true in that case, so a later render retries the focus.
        if (!focusTab || disposed || hudBusy || onlineBusy) return;
        focusTab = false;
        try
        {
            // JSDisconnectedException means the browser side is already gone, so there is nothing
            // left to focus and the exception is dropped.
            await (tab == "discover" ? discoverTab : tab == "publish" ? publishTab : installedTab).FocusAsync();
        }
        catch (JSDisconnectedException)
        {
        }
    }
    private string hudMessage = "";
    private string hudProgress = UiText.T("HUDs werden geladen …");
    private string hudNoticeKind = "success";
    /// <summary>
    /// Replaced as a whole by RefreshPackages and never mutated in place. Loops that await can
    /// therefore safely iterate a snapshot of it.
    /// </summary>
    private IReadOnlyList<InstalledHud> hudPackages = [];
    /// <summary>
    /// Maps a manifest id to a relative logo path. It only contains packages for which LogoPath
    /// returned a path.
    /// </summary>
    private Dictionary<string, string> packageLogos = new();
    /// <summary>
    /// Maps a manifest id to the chosen subview route. An empty string stands for the default view.
    /// </summary>
    private readonly Dictionary<string, string> selectedViews = new();
    /// <summary>
    /// Becomes true on the first visit to discover or publish and is never reset. After that,
    /// CloudHudManagement stays in the tree and keeps its state while the panel is hidden.
    /// </summary>
    private bool onlineOpened;
    private bool onlineBusy;
    /// <summary>
    /// Together with FocusVersion and OpenRequest, these are the CloudHudManagement parameters.
    /// Only ApplyTarget sets a focus id. ShowOnline clears it.
    /// </summary>
    private Guid? focusHudId;
    private string? focusVersion;
    private long focusRequest;
    private bool hudBusy;
    private bool hudError;
    /// <summary>
    /// True only while the running step of an import or update can still be cancelled. Both the
    /// Cancel callback passed to OperationProgress and CancelImport check it.
    /// </summary>
    private bool canCancel;
    private bool cancelling;
    /// <summary>
    /// Incremented at the start of each action that produces a HUD toast. ToastMessage therefore
    /// receives a changed Revision even when the text is the same as before.
    /// </summary>
    private long messageRevision;
    private string? hudProgressDetail;
    private long transferred;
    private long? totalBytes;
    /// <summary>
    /// operation counts import and update runs, and phaseNumber counts Phase calls. Progress
    /// reporters capture both and ignore any report that arrives after either has moved on.
    /// </summary>
    private int operation, phaseNumber;
    /// <summary>
    /// Shared by import and update, and disposed and set to null in their finally blocks. At most
    /// one exists at a time because both actions refuse to start while hudBusy is set.
    /// </summary>
    private CancellationTokenSource? importCancel;
    /// <summary>
    /// Maps a manifest id to the latest cloud release fetched for checkedWorkspace. HasUpdate
    /// ignores the whole map when the current workspace differs.
    /// </summary>
    private Dictionary<string, CloudRelease> updates = new();
    private Guid? checkedWorkspace;
    /// <summary>
    /// Cancelled in Dispose. Every update check links its own timeout token to this source, so
    /// disposing the component stops a running check.
    /// </summary>
    private readonly CancellationTokenSource updateChecks = new();
    private DateTimeOffset lastUpdateCheck;
    private bool checkingUpdates;
    private bool overlayBusy;
    private bool overlayError;
    private string overlayMessage = "";
    private string overlayProgress = "";
    private long overlayRevision;
    /// <summary>
    /// Set only after Runtime.StartAsync and the first package load have succeeded, or after an
    /// online install. Import, the package list and update checks all wait for it.
    /// </summary>
    private bool started;
    private bool disposed;

    /// <summary>
    /// Sequence numbers are hard-coded literals, as the Blazor diffing algorithm expects. The gaps
    /// between them leave room, so new markup should take unused numbers instead of renumbering
    /// existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "hud-management");
        builder.AddAttribute(2, "aria-label", UiText.T("HUD-Pakete"));

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "HUDs");
        builder.AddComponentParameter(5, "Description", UiText.T("HUDs installieren, konfigurieren und für deinen Cast ausgeben."));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenElement(7, "button");
            // Import also needs the runtime to be started, because installation goes through
            // Runtime.HudPackages.
            header.AddAttribute(8, "disabled", !started || hudBusy || onlineBusy);
            header.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportHud));
            header.OpenComponent<DorvidexIcon>(10);
            header.AddComponentParameter(11, "Name", "download");
            header.CloseComponent();
            header.AddContent(12, UiText.T("Paket aus Datei importieren"));
            header.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(14, "nav");
        builder.AddAttribute(15, "class", "view-tabs");
        builder.AddAttribute(16, "role", "tablist");
        builder.AddAttribute(17, "aria-label", UiText.T("HUD-Bereiche"));

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "id", "hud-tab-installed");
        builder.AddAttribute(20, "role", "tab");
        builder.AddAttribute(21, "aria-controls", "hud-installed-panel");
        // Roving tabindex: only the selected tab gets 0 and so sits in the tab order. The other
        // tabs get -1.
        builder.AddAttribute(22, "tabindex", tab == "installed" ? "0" : "-1");
        builder.AddAttribute(23, "disabled", hudBusy || onlineBusy);
        builder.AddAttribute(24, "class", tab == "installed" ? "active" : "");
        builder.AddAttribute(25, "aria-selected", tab == "installed" ? "true" : "false");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab("installed")));
        builder.AddElementReferenceCapture(27, value => installedTab = value);
        builder.OpenComponent<DorvidexIcon>(28);
        builder.AddComponentParameter(29, "Name", "stack");
        builder.CloseComponent();
        builder.AddContent(30, UiText.T("Installiert"));
        // AvailableUpdates re-runs HasUpdate over every package each time it is enumerated. It is
        // enumerated twice here, once for the test and once for the count.
        if (AvailableUpdates.Any())
        {
            builder.OpenElement(31, "span");
            builder.AddContent(32, UiText.F("Updates: {0}", AvailableUpdates.Count()));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "id", "hud-tab-discover");
        builder.AddAttribute(36, "role", "tab");
        builder.AddAttribute(37, "aria-controls", "hud-online-panel");
        builder.AddAttribute(38, "tabindex", tab == "discover" ? "0" : "-1");
        builder.AddAttribute(39, "disabled", hudBusy || onlineBusy);
        builder.AddAttribute(40, "class", tab == "discover" ? "active" : "");
        builder.AddAttribute(41, "aria-selected", tab == "discover" ? "true" : "false");
        // Discover and publish both go through ShowOnline and control the same panel. Only the
        // Publishing parameter changes between them.
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowOnline("discover")));
        builder.AddElementReferenceCapture(43, value => discoverTab = value);
        builder.OpenComponent<DorvidexIcon>(44);
        builder.AddComponentParameter(45, "Name", "search");
        builder.CloseComponent();
        builder.AddContent(46, UiText.T("HUDs entdecken"));
        builder.CloseElement();

        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "id", "hud-tab-publish");
        builder.AddAttribute(50, "role", "tab");
        builder.AddAttribute(51, "aria-controls", "hud-online-panel");
        builder.AddAttribute(52, "tabindex", tab == "publish" ? "0" : "-1");
        builder.AddAttribute(53, "disabled", hudBusy || onlineBusy);
        builder.AddAttribute(54, "class", tab == "publish" ? "active" : "");
        builder.AddAttribute(55, "aria-selected", tab == "publish" ? "true" : "false");
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowOnline("publish")));
        builder.AddElementReferenceCapture(57, value => publishTab = value);
        builder.OpenComponent<DorvidexIcon>(58);
        builder.AddComponentParameter(59, "Name", "upload");
        builder.CloseComponent();
        builder.AddContent(60, UiText.T("Veröffentlichen"));
        builder.CloseElement();
        builder.CloseElement();

        if (hudBusy)
        {
            builder.OpenComponent<OperationProgress>(61);
            builder.AddComponentParameter(62, "Label", hudProgress);
            builder.AddComponentParameter(63, "Detail", hudProgressDetail);
            builder.AddComponentParameter(64, "BytesTransferred", transferred);
            builder.AddComponentParameter(65, "TotalBytes", totalBytes);
            // When cancelling is not allowed, OperationProgress receives an empty EventCallback in
            // place of CancelImport.
            builder.AddComponentParameter(66, "Cancel",
                canCancel ? EventCallback.Factory.Create(this, CancelImport) : default(EventCallback));
            builder.AddComponentParameter(67, "Cancelling", cancelling);
            builder.CloseComponent();
        }
        builder.OpenComponent<ToastMessage>(68);
        // The text is null while an operation runs, so the result message appears only after it
        // finishes. An error always uses the "error" kind, whatever hudNoticeKind says.
        builder.AddComponentParameter(69, "Text", hudBusy ? null : hudMessage);
        builder.AddComponentParameter(70, "Kind", hudError ? "error" : hudNoticeKind);
        builder.AddComponentParameter(71, "Title", "HUDs");
        builder.AddComponentParameter(72, "Revision", messageRevision);
        builder.CloseComponent();

        if (overlayBusy)
        {
            builder.OpenComponent<OperationProgress>(73);
            builder.AddComponentParameter(74, "Label", overlayProgress);
            builder.CloseComponent();
        }
        builder.OpenComponent<ToastMessage>(75);
        builder.AddComponentParameter(76, "Text", overlayBusy ? null : overlayMessage);
        builder.AddComponentParameter(77, "Kind", overlayError ? "error" : "info");
        builder.AddComponentParameter(78, "Title", "Desktop-Overlay");
        builder.AddComponentParameter(79, "Revision", overlayRevision);
        builder.CloseComponent();

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "id", "hud-online-panel");
        builder.AddAttribute(83, "role", "tabpanel");
        builder.AddAttribute(84, "tabindex", "0");
        builder.AddAttribute(85, "aria-labelledby", tab == "publish" ? "hud-tab-publish" : "hud-tab-discover");
        // The panel is hidden instead of removed. Together with onlineOpened, this keeps the
        // online component alive across tab switches.
        builder.AddAttribute(86, "hidden", tab == "installed");
        if (onlineOpened)
        {
            builder.OpenComponent<CloudHudManagement>(87);
            builder.AddComponentParameter(88, "Publishing", tab == "publish");
            builder.AddComponentParameter(89, "Installed", EventCallback.Factory.Create<string>(this, OnlineInstalled));
            builder.AddComponentParameter(90, "BusyChanged", EventCallback.Factory.Create<bool>(this, OnlineBusyChanged));
            builder.AddComponentParameter(91, "FocusHudId", focusHudId);
            builder.AddComponentParameter(92, "FocusVersion", focusVersion);
            // Only ApplyTarget changes focusRequest. Because of that, a new value here signals a
            // fresh open request to CloudHudManagement even when the HUD id repeats.
            builder.AddComponentParameter(93, "OpenRequest", focusRequest);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "id", "hud-installed-panel");
        builder.AddAttribute(97, "role", "tabpanel");
        builder.AddAttribute(98, "tabindex", "0");
        builder.AddAttribute(99, "aria-labelledby", "hud-tab-installed");
        builder.AddAttribute(100, "class", "installed-hud-collection");
        builder.AddAttribute(101, "hidden", tab != "installed");
        if (started)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "hud-overlay-status hud-session-toolbar");
            builder.OpenElement(104, "div");
            builder.AddMarkupContent(105, "<h2>Desktop-Overlay</h2>");
            builder.OpenElement(106, "p");
            builder.AddAttribute(107, "role", "status");
            builder.AddContent(108, Overlay.Running ? UiText.T("Geöffnet") : UiText.T("Geschlossen"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "disabled", !Overlay.Running || overlayBusy || hudBusy);
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopOverlay));
            builder.OpenComponent<DorvidexIcon>(113);
            builder.AddComponentParameter(114, "Name", "player-stop");
            builder.CloseComponent();
            builder.AddContent(115, UiText.T("Overlay schließen"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // started guards both branches. Before a successful start, neither the empty state nor the
        // list is shown.
        if (hudPackages.Count == 0 && started)
        {
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "empty-state");
            builder.OpenElement(118, "h2");
            builder.AddContent(119, UiText.T("Noch kein HUD installiert"));
            builder.CloseElement();
            builder.OpenElement(120, "p");
            builder.AddContent(121, UiText.T("Entdecke HUDs im Verzeichnis oder importiere eine eigene Paketdatei."));
            builder.CloseElement();
            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "class", "primary");
            builder.AddAttribute(124, "disabled", onlineBusy || hudBusy);
            builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowOnline("discover")));
            builder.OpenComponent<DorvidexIcon>(126);
            builder.AddComponentParameter(127, "Name", "search");
            builder.CloseComponent();
            builder.AddContent(128, UiText.T("HUDs entdecken"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (started)
        {
            builder.OpenElement(129, "p");
            builder.AddAttribute(130, "class", "support");
            builder.AddContent(131, UiText.T("Je HUD gibt es einen aktuellen installierten Stand. Abos gelten für das HUD; Updates installierst du hier gezielt. Geöffnete HUD-Browserfenster und OBS-Quellen laden nach einem erfolgreichen Update automatisch neu."));
            builder.CloseElement();
            builder.OpenComponent<DataList<InstalledHud>>(133);
            builder.AddComponentParameter(134, "HudListing", true);
            builder.AddComponentParameter(135, "Items", (IEnumerable<InstalledHud>)hudPackages);
            // Rows are keyed by manifest id, so a row keeps its identity when RefreshPackages
            // replaces the list with new InstalledHud objects.
            builder.AddComponentParameter(136, "ItemKey", (Func<InstalledHud, object>)(p => p.Manifest.Id));
            builder.AddComponentParameter(137, "Label", UiText.T("Installierte HUDs"));
            builder.AddComponentParameter(138, "SearchText", (Func<InstalledHud, string>)HudSearch);
            builder.AddComponentParameter(139, "SortText", (Func<InstalledHud, string>)(p => p.Manifest.Name));
            builder.AddComponentParameter(140, "Filters", HudFilters);
            builder.AddComponentParameter(141, "EmptyText", UiText.T("Kein passendes HUD gefunden."));
            builder.AddAttribute(142, "ChildContent", (RenderFragment<InstalledHud>)(package => item =>
            {
                item.OpenElement(143, "div");
                item.AddAttribute(144, "class", "cast-list-heading hud-package-heading");
                item.OpenElement(145, "div");
                item.AddAttribute(146, "class", "hud-identity");
                if (packageLogos.TryGetValue(package.Manifest.Id, out var logo))
                {
                    item.OpenElement(147, "img");
                    // Logo paths are relative to the local service, so the configured base URL is
                    // put in front of them.
                    item.AddAttribute(148, "src", Runtime.Settings.BaseUrl + logo);
                    // An alt attribute without a value marks the logo as decorative, since the HUD
                    // name follows right after it.
                    item.AddAttribute(149, "alt");
                    item.AddAttribute(150, "width", "56");
                    item.AddAttribute(151, "height", "56");
                    item.CloseElement();
                }
                item.OpenElement(152, "div");
                item.OpenElement(153, "h2");
                item.AddContent(154, package.Manifest.Name);
                item.CloseElement();
                item.OpenElement(155, "p");
                item.AddAttribute(156, "class", "support");
                item.AddContent(157, UiText.F("Version {0} auf diesem Rechner", package.Manifest.Version));
                item.AddMarkupContent(158, " · ");
                item.AddContent(159, Runtime.HudPackages.HasAccess(package.Manifest.Id)
                    ? UiText.T("Zugriff vorhanden")
                    : UiText.T("Zugriff entzogen"));
                item.CloseElement();
                item.CloseElement();
                item.CloseElement();

                item.OpenElement(161, "div");
                item.AddAttribute(162, "class", "row-actions");
                string? infoUrl = package.Manifest.InfoUrl;
                // The info URL is validated here to decide whether to show the button, and
                // OpenInfo validates it again before launching.
                if (infoUrl is not null && HudPackageManifest.ValidInfoUrl(infoUrl))
                {
                    item.OpenElement(163, "button");
                    item.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenInfo(infoUrl)));
                    item.OpenComponent<DorvidexIcon>(165);
                    item.AddComponentParameter(166, "Name", "external-link");
                    item.CloseComponent();
                    item.AddContent(167, UiText.T("Mehr Informationen"));
                    item.CloseElement();
                }
                // HasUpdate is only true when updates contains this id, so the indexer below
                // cannot miss.
                if (HasUpdate(package))
                {
                    item.OpenElement(168, "button");
                    item.AddAttribute(169, "disabled", hudBusy || onlineBusy);
                    item.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateHud(package)));
                    item.OpenComponent<DorvidexIcon>(171);
                    item.AddComponentParameter(172, "Name", "refresh");
                    item.CloseComponent();
                    item.AddContent(173, UiText.T("HUD aktualisieren"));
                    item.AddMarkupContent(174, " · ");
                    item.AddContent(175, updates[package.Manifest.Id].Version);
                    item.CloseElement();
                }
                if (package.Panel.Length != 0)
                {
                    item.OpenElement(176, "button");
                    item.AddAttribute(177, "class", "primary");
                    item.AddAttribute(178, "disabled", hudBusy);
                    item.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                        Editors.Open("panel", package.Manifest.Id + "/" + package.Manifest.Version, null, null, null, null, null)));
                    item.OpenComponent<DorvidexIcon>(180);
                    item.AddComponentParameter(181, "Name", "adjustments-horizontal");
                    item.CloseComponent();
                    item.AddContent(182, UiText.T("HUD steuern"));
                    item.CloseElement();
                }
                item.CloseElement();
                item.CloseElement();

                if (!Runtime.HudPackages.HasAccess(package.Manifest.Id))
                {
                    item.OpenElement(183, "p");
                    item.AddAttribute(184, "class", "support");
                    item.AddContent(185, UiText.T("Neue Ausgaben sind gesperrt. Bereits laufende Ausgaben dürfen enden."));
                    item.CloseElement();
                }
                var compatibility = Runtime.HudPackages.Compatibility(package.Manifest.Id, package.Manifest.Version);
                // A null result means no compatibility information exists, and no warning is
                // shown.
                if (compatibility is not null && !compatibility.IsCompatible)
                {
                    item.OpenElement(186, "p");
                    item.AddAttribute(187, "class", "status-error");
                    item.AddAttribute(188, "role", "alert");
                    item.AddContent(189, compatibility.Message);
                    item.CloseElement();
                }
                item.OpenElement(190, "p");
                item.AddAttribute(191, "class", "support");
                string? sdk = package.Manifest.SdkVersion;
                item.AddContent(192, sdk is not null
                    ? UiText.F("SDK {0}", sdk)
                    : UiText.T("Bestandspaket ohne SDK-Kennzeichnung"));
                item.CloseElement();

                item.OpenElement(194, "div");
                item.AddAttribute(195, "class", "hud-output-row hud-package-output");
                if (package.Manifest.Subviews.Length != 0)
                {
                    item.OpenElement(196, "label");
                    item.AddAttribute(197, "class", "hud-view-picker");
                    item.AddContent(198, UiText.T("Ansicht"));
                    item.OpenElement(199, "select");
                    // SelectedView falls back to the default view when the stored route is not
                    // among this manifest's subviews, for example after an update removed it.
                    item.AddAttribute(200, "value", SelectedView(package));
                    item.AddAttribute(201, "disabled", hudBusy || overlayBusy);
                    item.AddAttribute(202, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, change => SelectView(package, change)));
                    item.OpenElement(203, "option");
                    // The empty value stands for the default view, and SelectView always accepts
                    // it.
                    item.AddAttribute(204, "value");
                    item.AddContent(205, UiText.T("Standardansicht"));
                    item.CloseElement();
                    foreach (var subview in package.Manifest.Subviews)
                    {
                        item.OpenElement(206, "option");
                        item.AddAttribute(207, "value", subview.Route);
                        item.AddContent(208, subview.Name);
                        item.CloseElement();
                    }
                    item.CloseElement();
                    item.CloseElement();
                }
                else
                {
                    item.OpenElement(209, "div");
                    item.AddAttribute(210, "class", "hud-view-summary");
                    item.OpenElement(211, "h3");
                    item.AddContent(212, UiText.T("Standardansicht"));
                    item.CloseElement();
                    item.OpenElement(213, "p");
                    item.AddAttribute(214, "class", "support");
                    item.AddContent(215, UiText.T("Hauptausgabe des HUDs"));
                    item.CloseElement();
                    item.CloseElement();
                }
                item.OpenElement(216, "div");
                item.AddAttribute(217, "class", "row-actions");
                item.OpenElement(218, "button");
                // MayOpen asks the package store whether this id and version may be started. The
                // same check also gates the overlay and browser buttons.
                item.AddAttribute(219, "disabled", hudBusy || !MayOpen(package));
                // OutputPath adds the selected route to LatestUrlPath. The copied address is
                // BaseUrl + LatestUrlPath + route, or BaseUrl + LatestUrlPath alone for the
                // default view.
                item.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyHudUrl(OutputPath(package))));
                item.OpenComponent<DorvidexIcon>(221);
                item.AddComponentParameter(222, "Name", "copy");
                item.CloseComponent();
                item.AddContent(223, UiText.T("OBS-Adresse kopieren"));
                item.CloseElement();
                item.OpenElement(225, "button");
                item.AddAttribute(226, "disabled", overlayBusy || hudBusy || !MayOpen(package));
                item.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartOverlay(package)));
                item.OpenComponent<DorvidexIcon>(228);
                item.AddComponentParameter(229, "Name", "player-play");
                item.CloseComponent();
                item.AddContent(230, UiText.T("Über CS2 anzeigen"));
                item.CloseElement();
                item.OpenElement(232, "button");
                item.AddAttribute(233, "disabled", hudBusy || !MayOpen(package));
                item.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(OutputPath(package))));
                item.OpenComponent<DorvidexIcon>(235);
                item.AddComponentParameter(236, "Name", "external-link");
                item.CloseComponent();
                item.AddContent(237, UiText.T("Im Browser öffnen"));
                item.CloseElement();
                item.CloseElement();
                item.CloseElement();

                item.OpenElement(239, "details");
                item.AddAttribute(240, "class", "hud-package-options");
                item.OpenElement(241, "summary");
                item.AddContent(242, UiText.T("Paket verwalten"));
                item.CloseElement();
                item.OpenElement(243, "p");
                item.AddAttribute(244, "class", "support");
                item.AddContent(245, UiText.T("Entfernt das HUD einschließlich noch geladener alter Paketdateien. Panel-Einstellungen und Medien bleiben erhalten."));
                item.CloseElement();
                item.OpenElement(246, "button");
                item.AddAttribute(247, "class", "danger");
                // Delete is also blocked while an overlay action runs, because DeleteHud may stop
                // the overlay itself.
                item.AddAttribute(248, "disabled", hudBusy || overlayBusy);
                item.AddAttribute(249, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteHud(package)));
                item.OpenComponent<DorvidexIcon>(250);
                item.AddComponentParameter(251, "Name", "trash");
                item.CloseComponent();
                item.AddContent(252, UiText.T("HUD löschen"));
                item.CloseElement();
                item.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.OpenElement(253, "details");
        builder.AddAttribute(254, "class", "cloud-disclosure");
        builder.OpenElement(255, "summary");
        builder.AddContent(256, UiText.T("HUD in OBS oder über CS2 anzeigen"));
        builder.CloseElement();
        builder.OpenElement(257, "p");
        builder.AddContent(258, UiText.T("OBS: Kopiere die HUD-Adresse und füge sie als Browserquelle über deiner Spielaufnahme ein. Die Ausgabegröße ist 1920 × 1080."));
        builder.CloseElement();
        builder.OpenElement(259, "p");
        builder.AddContent(260, UiText.T("Desktop-Overlay: Starte CS2 im randlosen Fenstermodus und wähle „Über CS2 anzeigen“. Eine neue Auswahl ersetzt das bisherige Desktop-Overlay."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown when Initialize has failed and nothing is running. The button reruns Initialize.
        if (!started && !hudBusy)
        {
            builder.OpenElement(261, "p");
            builder.AddAttribute(262, "class", "empty-state");
            builder.AddContent(263, UiText.T("Die installierten HUDs konnten nicht geladen werden."));
            builder.CloseElement();
            builder.OpenElement(264, "button");
            builder.AddAttribute(265, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Initialize));
            builder.OpenComponent<DorvidexIcon>(266);
            builder.AddComponentParameter(267, "Name", "refresh");
            builder.CloseComponent();
            builder.AddContent(268, UiText.T("Erneut laden"));
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Parameters may carry a new target request. ApplyTarget decides whether it is new and whether
    /// it can be applied now.
    /// </summary>
    protected override void OnParametersSet() => ApplyTarget();
    private bool ApplyTarget()
    {
        // The request is skipped, not dropped, while busy: consumedTargetRequest stays unchanged,
        // so OnAfterRenderAsync can still apply it later. The version focus is always cleared,
        // because a target names only a HUD.
        if (!disposed && TargetHudId is { } id && TargetRequest != consumedTargetRequest && !hudBusy && !onlineBusy)
        {
            consumedTargetRequest = TargetRequest;
            focusHudId = id;
            focusVersion = null;
            focusRequest = TargetRequest;
            SelectTab("discover");
            onlineOpened = true;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Unlike ApplyTarget, this clears the HUD focus but leaves focusRequest as it is, so
    /// CloudHudManagement does not see a new open request.
    /// </summary>
    private void ShowOnline(string target)
    {
        hudMessage = "";
        focusHudId = null;
        focusVersion = null;
        SelectTab(target);
        onlineOpened = true;
    }
    private void OnlineBusyChanged(bool value)
    {
        // When an online operation ends it may have installed or removed packages, so the list is
        // reloaded. This only happens once the runtime has started.
        onlineBusy = value;
        if (!value && started && !disposed)
            RefreshPackages();
    }
    private async Task OnlineInstalled(string message)
    {
        RefreshPackages();
        // An online install proves the runtime works, so started is set even if Initialize had
        // failed before. The forced check then fetches releases for the new package.
        started = true;
        hudError = false;
        hudNoticeKind = "success";
        hudMessage = message;
        ++messageRevision;
        SelectTab("installed");
        await CheckUpdates(force: true);
    }
    private static string HudSearch(InstalledHud p) => $"{p.Manifest.Name} {p.Manifest.Id} {p.Manifest.Version}";
    /// <summary>
    /// A new dictionary is built on every access. A version that contains '-' counts as a
    /// prerelease, so "2.0.0-beta" falls under the first filter and "2.0.0" under the second.
    /// </summary>
    private static IReadOnlyDictionary<string, Func<InstalledHud, bool>> HudFilters =>
        new Dictionary<string, Func<InstalledHud, bool>>
        {
            ["Vorabversionen"] = p => p.Manifest.Version.Contains('-', StringComparison.Ordinal),
            ["Ohne Vorabkennung"] = p => !p.Manifest.Version.Contains('-', StringComparison.Ordinal)
        };
    private IEnumerable<InstalledHud> AvailableUpdates => hudPackages.Where(HasUpdate);
    /// <summary>
    /// All conditions must hold. The stored updates must come from the current workspace. Access
    /// must still exist. The release must belong to the cloud HUD the id maps to now, and its state
    /// must be "approved". CompareVersions must rank the release above the installed version.
    /// Example: with 1.2.0 installed and an approved 1.3.0 under the same cloud HUD id, this
    /// returns true. It returns false if the mapping now points to another HUD.
    /// </summary>
    private bool HasUpdate(InstalledHud package) =>
        checkedWorkspace == Sync.Current?.Id &&
        Runtime.HudPackages.HasAccess(package.Manifest.Id) &&
        updates.TryGetValue(package.Manifest.Id, out var release) &&
        HudAccess.FindCloudHud(package.Manifest.Id) == release.HudId && release.State == "approved" &&
        HudPackageStore.CompareVersions(release.Version, package.Manifest.Version) > 0;
    /// <summary>
    /// Unless forced, a check for the same workspace is skipped within one minute of the last one.
    /// The map is cleared before fetching, so entries disappear for packages that fail or lose
    /// access.
    /// </summary>
    private async Task CheckUpdates(bool force = false)
    {
        if (disposed || checkingUpdates || !started)
            return;
        var workspaceId = Sync.Current?.Id;
        if (!force && checkedWorkspace == workspaceId &&
            DateTimeOffset.UtcNow - lastUpdateCheck < TimeSpan.FromMinutes(1))
            return;
        // checkingUpdates stops overlapping checks. A call made during a running check returns at
        // once, even when forced.
        checkingUpdates = true;
        updates.Clear();
        checkedWorkspace = workspaceId;
        lastUpdateCheck = DateTimeOffset.UtcNow;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(updateChecks.Token);
        try
        {
            // The 30-second limit covers the whole loop, not each package. When it runs out, or
            // Dispose cancels, the loop ends and the releases fetched so far are kept.
            linked.CancelAfter(TimeSpan.FromSeconds(30));
            // A snapshot is taken because RefreshPackages may replace hudPackages while a request
            // is being awaited.
            foreach (var package in hudPackages.ToArray())
            {
                // Packages without a cloud HUD id, or without access, are never looked up, so they
                // can never show an update.
                if (HudAccess.FindCloudHud(package.Manifest.Id) is not { } hudId ||
                    !Runtime.HudPackages.HasAccess(package.Manifest.Id)) continue;
                try
                {
                    var release = await HudAccess.Latest(hudId, linked.Token);
                    // Awaiting can outlast a workspace switch. The check stops without storing a
                    // release from the old workspace. checkedWorkspace then no longer matches, so
                    // the next CloudChanged call runs a new check even without force.
                    if (disposed || Sync.Current?.Id != workspaceId) return;
                    updates[package.Manifest.Id] = release;
                }
                catch (OperationCanceledException) { return; }
                catch (Exception) { }
            }
        }
        finally
        {
            checkingUpdates = false;
            if (!disposed) StateHasChanged();
        }
    }
    private bool MayOpen(InstalledHud package) => Runtime.HudPackages.MayStart(
        package.Manifest.Id, package.Manifest.Version);
    private void RefreshPackages()
    {
        // Loading runs synchronously on the calling thread. ToDictionary needs unique manifest ids
        // in the list.
        hudPackages = Runtime.HudPackages.ListForManagement();
        packageLogos = hudPackages
            .Select(p => (p.Manifest.Id, Path: Runtime.HudPackages.LogoPath(p)))
            .Where(p => p.Path is not null)
            .ToDictionary(p => p.Id, p => p.Path!);
    }
    /// <summary>
    /// Starting a phase makes older progress reporters stale and resets the byte counters. Without
    /// the reset, the next phase would briefly show the previous transfer totals.
    /// </summary>
    private void Phase(string label, string? detail = null)
    {
        phaseNumber++;
        hudProgress = label;
        hudProgressDetail = detail;
        transferred = 0;
        totalBytes = null;
        StateHasChanged();
    }
    private void CancelImport()
    {
        // Cancel requests are ignored outside cancellable steps, for example while the final
        // install step runs.
        if (!canCancel)
            return;
        cancelling = true;
        importCancel?.Cancel();
    }
    private IProgress<TransferProgress> CopyProgress()
    {
        // operation and phaseNumber are captured now. Reports that arrive after another Phase or
        // operation are then ignored.
        int current = operation, phase = phaseNumber;
        // Reports may come from any thread, so InvokeAsync moves the state change onto the
        // component's dispatcher.
        return new ThrottledProgress<TransferProgress>(value => _ = InvokeAsync(() =>
        {
            if (disposed || !hudBusy || current != operation || phase != phaseNumber || cancelling)
                return;
            transferred = value.BytesTransferred;
            totalBytes = value.TotalBytes;
            StateHasChanged();
        }), value => value.BytesTransferred == 0 ||
            value.BytesTransferred == value.TotalBytes);
    }
    private IProgress<HudPackageInstallProgress> InstallProgress()
    {
        int current = operation, phase = phaseNumber;
        return new ThrottledProgress<HudPackageInstallProgress>(value => _ = InvokeAsync(() =>
        {
            if (disposed || !hudBusy || current != operation || phase != phaseNumber || cancelling)
                return;
            hudProgress = $"{UiText.T(value.Phase)} …";
            transferred = value.BytesWritten;
            totalBytes = value.TotalBytes;
            // Once installation reaches its final step, cancelling is turned off so the user can
            // no longer ask to stop it.
            if (value.Phase == "Installation abschließen")
                canCancel = false;
            StateHasChanged();
        }), value => value.TotalBytes is null ||
            value.BytesWritten == 0 || value.BytesWritten == value.TotalBytes);
    }
    private async Task ImportHud()
    {
        // While an online operation runs, imports are refused as well, so the package store is not
        // changed from two places at once.
        if (hudBusy || onlineBusy) return;
        hudBusy = true;
        hudError = false;
        hudNoticeKind = "success";
        hudMessage = "";
        cancelling = false;
        ++operation;
        ++messageRevision;
        importCancel = new CancellationTokenSource();
        string? temporary = null;
        try
        {
            Phase(UiText.T("HUD-Paket auswählen …"));
            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = UiText.T("dorviDex- oder LHM-/JT-HUD auswählen (.souhud oder .zip)")
            });
            // Dismissing the picker returns here. The finally block still clears the busy state
            // and runs an update check.
            if (result is null) return;
            // CancelImport is ignored until canCancel is set, so this check passes unless Dispose
            // has already cancelled the source.
            importCancel.Token.ThrowIfCancellationRequested();
            canCancel = true;
            Phase(UiText.T("Paketdatei wird gelesen …"), result.FileName);
            // The name is a fresh GUID, and FileMode.CreateNew refuses to overwrite an existing
            // file. Each import therefore copies into its own file.
            temporary = Path.Combine(FileSystem.CacheDirectory, $"{Guid.NewGuid()}.souhud");
            await using (var input = await result.OpenReadAsync())
            {
                await using var output = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 81_920, useAsync: true);
                await TransferStreams.CopyAndHashAsync(input, output,
                    input.CanSeek ? input.Length - input.Position : null,
                    CopyProgress(), importCancel.Token);
            }
            Phase(UiText.T("Paket wird geprüft …"), UiText.T("Geöffnete HUD-Ausgaben laufen während der Prüfung weiter und laden nach erfolgreicher Aktualisierung neu."));
            var reporter = InstallProgress();
            // Installation runs on a pool thread to keep the UI responsive. The same token lets
            // Cancel stop it.
            var installed = await Task.Run(() => Runtime.HudPackages.Install(
                temporary, reporter, importCancel.Token), importCancel.Token);
            canCancel = false;
            RefreshPackages();
            hudMessage = UiText.F("{0} · {1} installiert. Du kannst das HUD jetzt steuern oder ausgeben.",
                installed.Manifest.Name, installed.Manifest.Version);
            SelectTab("installed");
        }
        catch (OperationCanceledException)
        {
            hudNoticeKind = "info";
            hudMessage = UiText.T("Import abgebrochen. Es wurde kein unvollständiges HUD installiert.");
        }
        catch (Exception ex) { hudError = true; hudMessage = UiText.F("HUD-Import fehlgeschlagen: {0}", ex.Message); }
        finally
        {
            // The temporary copy is removed after success, cancellation and failure alike.
            if (temporary is not null && File.Exists(temporary)) File.Delete(temporary);
            hudBusy = false;
            canCancel = false;
            importCancel.Dispose();
            importCancel = null;
            // The forced check runs after every outcome, including cancellation, and rebuilds the
            // update map for the current package list.
            await CheckUpdates(force: true);
        }
    }

    private async Task UpdateHud(InstalledHud package)
    {
        // HasUpdate is checked again because the update map may have changed since the button was
        // rendered.
        if (hudBusy || onlineBusy || !HasUpdate(package) ||
            HudAccess.FindCloudHud(package.Manifest.Id) is not { } hudId)
            return;
        hudBusy = true;
        hudError = false;
        hudNoticeKind = "success";
        hudMessage = "";
        cancelling = false;
        ++operation;
        ++messageRevision;
        // The 30-minute timeout shows up as OperationCanceledException. It leads to the same
        // "update cancelled" message as a user cancel.
        importCancel = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        canCancel = true;
        try
        {
            Phase(UiText.T("Nach HUD-Updates suchen …"), package.Manifest.Name);
            var installed = await HudAccess.InstallLatest(hudId, CopyProgress(), InstallProgress(),
                importCancel.Token);
            canCancel = false;
            // If the installed version did not change, the message reports the HUD as up to date.
            // Otherwise it reports the new version.
            hudMessage = installed.Manifest.Version == package.Manifest.Version
                ? UiText.F("{0} ist aktuell ({1}).", installed.Manifest.Name, installed.Manifest.Version)
                : UiText.F("{0} auf {1} aktualisiert. Geöffnete HUD-Browserfenster und OBS-Quellen werden automatisch neu geladen.", installed.Manifest.Name, installed.Manifest.Version);
        }
        catch (OperationCanceledException)
        {
            hudNoticeKind = "info";
            hudMessage = UiText.T("Aktualisierung abgebrochen. Die bisherige Ausgabe bleibt erhalten.");
        }
        catch (Exception ex)
        {
            hudError = true;
            hudMessage = UiText.F("HUD konnte nicht aktualisiert werden: {0}", ex.Message);
        }
        finally
        {
            // No update check follows. The stale entry stops counting as an update because
            // HasUpdate compares it with the newly installed version.
            RefreshPackages();
            hudBusy = false;
            canCancel = false;
            importCancel.Dispose();
            importCancel = null;
        }
    }

    private async Task DeleteHud(InstalledHud package)
    {
        if (hudBusy || overlayBusy) return;
        hudBusy = true;
        hudError = false;
        hudNoticeKind = "success";
        hudMessage = "";
        ++messageRevision;
        Phase(UiText.T("Löschen bestätigen …"));
        try
        {
            // All installed versions of this id are collected from List(), not just those the
            // management list shows, so Delete gets every version.
            var versions = Runtime.HudPackages.List()
                .Where(p => p.Manifest.Id == package.Manifest.Id)
                .Select(p => p.Manifest.Version).ToArray();
            // The confirmation dialog is shown on the first application window's page, on the main
            // thread.
            var page = Application.Current!.Windows[0].Page!;
            if (!await MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlertAsync(
                    UiText.T("HUD löschen?"),
                    UiText.F("{0} löschen? Ein Desktop-Overlay dieses HUDs wird geschlossen. Seine Browser- und OBS-Adressen sind anschließend nicht mehr verfügbar. Bitte diese Ausgaben schließen. Einstellungen und Medien bleiben erhalten.", package.Manifest.Name),
                    UiText.T("HUD löschen"),
                    UiText.T("Abbrechen"))))
                return;
            Phase(UiText.T("HUD wird entfernt …"), package.Manifest.Name);
            // The overlay is closed when its address lies under the versioned package path or
            // under the package's latest path.
            if ((Overlay.Address?.AbsolutePath.StartsWith(
                    "/hud-packages/" + package.Manifest.Id + "/",
                    StringComparison.Ordinal) == true) ||
                (Overlay.Address?.AbsolutePath.StartsWith(
                    "/" + package.LatestUrlPath,
                    StringComparison.Ordinal) == true))
            {
                await Overlay.StopAsync();
                overlayError = false;
                overlayMessage = UiText.T("Desktop-Overlay dieses HUDs geschlossen.");
                ++overlayRevision;
            }
            var removed = await Task.Run(() => Runtime.HudPackages.Delete(
                package.Manifest.Id, versions));
            // False from Delete means some files were still locked. The HUD is reported as
            // removed, with a warning.
            hudNoticeKind = removed ? "success" : "warning";
            hudMessage = removed
                ? UiText.F("{0} gelöscht.", package.Manifest.Name)
                : UiText.F("{0} entfernt. Einige gesperrte Paketdateien konnten noch nicht gelöscht werden.", package.Manifest.Name);
        }
        catch (Exception ex) { hudError = true; hudMessage = UiText.F("HUD konnte nicht gelöscht werden: {0}", ex.Message); }
        finally
        {
            RefreshPackages();
            hudBusy = false;
        }
    }

    /// <summary>
    /// Copying does not set hudBusy, so it needs no finally block. Only the toast reflects the
    /// result.
    /// </summary>
    private async Task CopyHudUrl(string path)
    {
        ++messageRevision;
        try
        {
            await Clipboard.Default.SetTextAsync(Runtime.Settings.BaseUrl + path);
            hudError = false;
            hudNoticeKind = "success";
            hudMessage = UiText.T("HUD-Adresse kopiert. Füge sie in OBS als Browserquelle ein.");
        }
        catch (Exception)
        {
            hudError = true;
            hudMessage = UiText.T("Die Adresse konnte nicht kopiert werden. Bitte erneut versuchen.");
        }
    }

    private async Task StartOverlay(InstalledHud package)
    {
        if (overlayBusy || !MayOpen(package)) return;
        // The view is read before the busy state is set, so it is the view that was selected when
        // the button was clicked.
        string view = SelectedView(package);
        overlayBusy = true;
        overlayError = false;
        overlayMessage = "";
        overlayProgress = UiText.T("Overlay wird geöffnet …");
        ++overlayRevision;
        try
        {
            // Passing the installed version as expectedVersion ties the overlay to the version
            // this row shows.
            await Runtime.HudManager.OpenAsync(package.Manifest.Id, view,
                expectedVersion: package.Manifest.Version);
            overlayMessage = UiText.T("Overlay geöffnet. Es bleibt auch bei CS2 im Hintergrund sichtbar.");
        }
        catch (Exception)
        {
            overlayError = true;
            overlayMessage = UiText.T("Overlay konnte nicht gestartet werden. Lokalen Dienst und WebView2 prüfen.");
        }
        finally { overlayBusy = false; }
    }

    private async Task StopOverlay()
    {
        if (overlayBusy) return;
        overlayBusy = true;
        overlayError = false;
        overlayMessage = "";
        overlayProgress = UiText.T("Overlay wird geschlossen …");
        ++overlayRevision;
        try
        {
            await Overlay.StopAsync();
            overlayMessage = UiText.T("Overlay geschlossen.");
        }
        catch (Exception)
        {
            overlayError = true;
            overlayMessage = UiText.T("Overlay konnte nicht vollständig geschlossen werden.");
        }
        finally { overlayBusy = false; }
    }

    /// <summary>
    /// Handlers are added before Initialize so that changes during startup are not missed. Dispose
    /// removes both of them.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Overlay.StatusChanged += OverlayStatus;
        Sync.Changed += CloudChanged;
        await Initialize();
    }

    private string OutputPath(InstalledHud package) => package.LatestUrlPath + SelectedView(package);
    /// <summary>
    /// A stored route is used only if this manifest still lists it. Otherwise the result is "", the
    /// default view.
    /// </summary>
    private string SelectedView(InstalledHud package)
    {
        string view = selectedViews.TryGetValue(package.Manifest.Id, out var value)
            && package.Manifest.Subviews.Any(item => item.Route == value)
                ? value
                : "";
        return view;
    }
    private void SelectView(InstalledHud package, ChangeEventArgs change)
    {
        // Empty values and routes this manifest lists are stored. Anything else is ignored and the
        // previous choice stays.
        string value = change.Value?.ToString() ?? "";
        if (value.Length == 0 || package.Manifest.Subviews.Any(view => view.Route == value))
            selectedViews[package.Manifest.Id] = value;
    }
    /// <summary>
    /// Initialize is used both for the first load and by the retry button. It leaves started false
    /// when the runtime or the package load fails.
    /// </summary>
    private async Task Initialize()
    {
        hudBusy = true;
        hudError = false;
        hudMessage = "";
        ++messageRevision;
        Phase(UiText.T("Installierte HUDs werden geladen …"));
        try
        {
            await Runtime.StartAsync();
            RefreshPackages();
            started = true;
            hudMessage = "";
        }
        catch (Exception ex) { hudError = true; hudMessage = UiText.F("HUD-Verwaltung konnte nicht geladen werden: {0}", ex.Message); }
        finally { hudBusy = false; }
        // The update check runs after hudBusy is cleared, and only after a successful start,
        // because CheckUpdates needs started.
        if (started)
            await CheckUpdates(force: true);
    }

    private void OverlayStatus(string status)
    {
        // The event may arrive on another thread, so the update is moved onto the dispatcher. No
        // new revision is issued, so the same toast just changes its text.
        if (!disposed) _ = InvokeAsync(() =>
        {
            // A status never replaces the message of a running overlay action or an error the user
            // has not yet seen.
            if (!overlayBusy && !overlayError) overlayMessage = status;
            StateHasChanged();
        });
    }
    private Task Open(string path) => OpenBrowser(Runtime.Settings.BaseUrl + path);
    /// <summary>
    /// The URL is validated again here, since the handler can run later than the render that
    /// checked it.
    /// </summary>
    private Task OpenInfo(string url) =>
        HudPackageManifest.ValidInfoUrl(url)
        ? OpenBrowser(url)
        : Task.CompletedTask;
    private async Task OpenBrowser(string url)
    {
        try { await Launcher.Default.OpenAsync(url); }
        catch (Exception)
        {
            hudError = true;
            hudMessage = UiText.T("Der Browser konnte nicht geöffnet werden. Bitte den Standardbrowser prüfen.");
            ++messageRevision;
        }
    }
    private void CloudChanged()
    {
        // The state is checked once here, and again inside the callback, because it may change
        // before the dispatcher runs it.
        if (disposed || !started || hudBusy || onlineBusy) return;
        _ = InvokeAsync(async () =>
        {
            if (disposed || hudBusy || onlineBusy) return;
            RefreshPackages();
            StateHasChanged();
            // The check is not forced, so it is throttled to once a minute unless the workspace
            // has changed.
            await CheckUpdates();
        });
    }
    public void Dispose()
    {
        // disposed is set first, so progress, status and update callbacks still in the queue do
        // nothing. importCancel is only cancelled here; the running operation's finally block
        // disposes it.
        disposed = true;
        importCancel?.Cancel();
        updateChecks.Cancel();
        updateChecks.Dispose();
        Overlay.StatusChanged -= OverlayStatus;
        Sync.Changed -= CloudChanged;
    }
}
