/*
 * Renders a settings and pairing panel for a mobile remote feature and drives it through the
 * injected LocalRuntime. The address, bind mode and auto-start choices live in local fields.
 * Preferences merges them over the loaded preferences, and that merged value goes to the runtime's
 * start, rotate and save calls. Each button action goes through Run, whose busy flag lets only one
 * operation run at a time and turns exceptions into a toast message. The runtime's Changed event
 * reloads preferences and clears cached QR state when the active pairing instance changes. Dispose
 * unsubscribes and sets disposed, so later callbacks do nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dorvidex.RemoteBridge;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>Controls and renders mobile-remote preferences and active QR-code pairing.</summary>
public class MobileRemotePairing : LocalizedComponent, IDisposable
{
    /// <summary>
    /// True while Run is executing an operation. It disables most controls and makes Run ignore
    /// further calls until the operation finishes.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Whether the no-camera section shows the pairing JSON. Copy and Export return without doing
    /// anything unless it is true. It is reset whenever the pairing instance changes or the remote
    /// is stopped.
    /// </summary>
    private bool fallbackOpen;
    private bool qrActionsOpen;
    /// <summary>
    /// Selects the toast kind: error when set, success otherwise. Run clears it at the start of
    /// every operation.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Set by Dispose. Updated and Run check it so that callbacks arriving after disposal do
    /// nothing.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Unsaved UI state for the bind mode; it only reaches the runtime through Preferences.
    /// </summary>
    private bool allInterfaces;
    private bool autoStart;
    /// <summary>
    /// The runtime preferences object last copied into the UI fields. Updated compares it by
    /// reference to detect that the runtime has published a new preferences object.
    /// </summary>
    private MobileRemotePreferences? loadedPreferences;
    /// <summary>
    /// Incremented at the start of every Run and passed to ToastMessage with the text, so each
    /// operation gives the toast a new revision even when the text repeats.
    /// </summary>
    private long messageRevision;
    private IReadOnlyList<MobileRemoteNetwork> networks = Array.Empty<MobileRemoteNetwork>();
    /// <summary>
    /// An empty string means no address is chosen. The value may be an address missing from
    /// networks, such as a saved one whose interface is gone.
    /// </summary>
    private string selectedAddress = string.Empty;
    /// <summary>
    /// Localized description of the running operation, shown in the status region only while busy.
    /// </summary>
    private string operationLabel = string.Empty;
    private string? message;
    /// <summary>
    /// Cached data URI of the QR code for renderedPairing; null means it has not been generated
    /// yet.
    /// </summary>
    private string? qrImage;
    /// <summary>
    /// The pairing instance that qrImage belongs to. It is always compared by reference, so a
    /// rotated pairing counts as new even if its contents match.
    /// </summary>
    private MobilePairingSecrets? renderedPairing;

    [Inject] private LocalRuntime Runtime { get; set; } = null!;

    /// <summary>
    /// Starts from the loaded preferences, or from the runtime's current ones if none were loaded,
    /// and overlays the three UI fields with a with-expression. For example, choosing another
    /// address and ticking all interfaces gives a copy with that Address and
    /// BindMode.AllInterfaces, while the other properties stay as loaded.
    /// </summary>
    private MobileRemotePreferences Preferences => (loadedPreferences ?? Runtime.MobileRemotePreferences) with
    {
        Address = selectedAddress,
        BindMode = allInterfaces ? MobileRemoteBindMode.AllInterfaces : MobileRemoteBindMode.PrivateNetwork,
        AutoStart = autoStart
    };

    /// <summary>
    /// The comparison with the runtime's preferences uses record value equality, so Save is enabled
    /// only when an edited value actually differs. With auto-start ticked and selectedAddress
    /// empty, the last clause is false and saving is blocked.
    /// </summary>
    private bool CanSave => !busy && Runtime.ServiceStatus.State == LocalServiceState.Running && Preferences != Runtime.MobileRemotePreferences
        && (!autoStart || selectedAddress.Length > 0);

    /// <summary>
    /// The runtime's active pairing; null means the remote is not running. Most rendering branches
    /// depend on it.
    /// </summary>
    private MobilePairingSecrets? Current => Runtime.CurrentMobilePairing;
    /// <summary>
    /// The selected address must be among the currently discovered networks, so a stale saved
    /// address blocks Start and Reset until an available network is picked.
    /// </summary>
    private bool CanStart => !busy && Runtime.ServiceStatus.State == LocalServiceState.Running
        && networks.Any(network => network.Address == selectedAddress);

    private string? QrImage
    {
        get
        {
            var pairing = Current;
            // This getter has side effects during rendering. When the runtime now holds a
            // different pairing instance, it drops the cached image and closes both the overlay
            // and the fallback section, so a new pairing never shows the previous code or JSON.
            if (!ReferenceEquals(pairing, renderedPairing))
            {
                renderedPairing = pairing;
                qrImage = null;
                fallbackOpen = false;
                qrActionsOpen = false;
            }
            // There is nothing to encode without an active pairing or a QR payload.
            if (pairing?.QrPayload is not { } payload) return null;
            if (qrImage is null)
            {
                // The image is generated once per pairing and then reused. On an invalid or
                // too-long payload, null is returned without caching, so the next render tries
                // again and the error paragraph is shown meanwhile.
                try { qrImage = MobileRemotePairingQr.CreateDataUri(payload); }
                catch (Exception exception) when (exception is ArgumentException or QRCoder.Exceptions.DataTooLongException) { return null; }
            }
            return qrImage;
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals tied to source positions, as Blazor's diffing
        // expects. New elements need their own unique numbers, and existing numbers should not be
        // reused for different content.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "work-panel mobile-remote-pairing");
        builder.AddAttribute(2, "aria-labelledby", "mobile-remote-heading");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "panel-heading");
        builder.AddMarkupContent(5, "<h2 id=\"mobile-remote-heading\">dorviDex Remote App</h2>");
        builder.OpenElement(6, "span");
        // The status badge's class and text both follow whether a pairing is active.
        builder.AddAttribute(7, "class", "status-label " + (Current is not null ? "status-success" : "status-neutral"));
        builder.AddAttribute(8, "role", "status");
        builder.AddContent(9, Current is not null ? UiText.T("Aktiv") : UiText.T("Nicht aktiv"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n    ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "mobile-remote-intro");
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "support");
        builder.AddContent(15, UiText.T("Verbinde die dorviDex-App auf Smartphone oder Tablet mit diesem PC im selben privaten Netzwerk."));
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n        ");
        // target _blank with noopener noreferrer opens the documentation in a new tab, and the
        // opened page gets no reference to this window.
        builder.OpenElement(17, "a");
        builder.AddAttribute(18, "class", "mobile-remote-docs");
        builder.AddAttribute(19, "href", "https://www.product.example/docs/remote-app");
        builder.AddAttribute(20, "target", "_blank");
        builder.AddAttribute(21, "rel", "noopener noreferrer");
        builder.OpenComponent<DorvidexIcon>(22);
        builder.AddComponentParameter(23, "Name", "external-link");
        builder.CloseComponent();
        builder.AddContent(24, UiText.T("Dokumentation"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n    ");

        // Receives the current message, the revision that Run bumps for each operation, and a kind
        // derived from failed.
        builder.OpenComponent<ToastMessage>(26);
        builder.AddComponentParameter(27, "Text", message);
        builder.AddComponentParameter(28, "Revision", messageRevision);
        builder.AddComponentParameter(29, "Kind", failed ? "error" : "success");
        builder.AddComponentParameter(30, "Title", "dorviDex Remote App");
        builder.CloseComponent();
        builder.AddMarkupContent(31, "\r\n    ");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "mobile-remote-layout");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "mobile-remote-configuration");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "mobile-remote-network");
        builder.OpenElement(38, "label");
        // The label text depends on the bind mode, because with all interfaces the chosen address
        // is only what the app is told to use.
        builder.AddContent(39, UiText.T(allInterfaces ? "Adresse für die App" : "Privates Netzwerk"));
        builder.AddMarkupContent(40, "\r\n                    ");
        builder.OpenElement(41, "select");
        // The address cannot be changed while a pairing is active; the remote has to be stopped
        // first.
        builder.AddAttribute(42, "disabled", busy || Current is not null);
        builder.AddAttribute(43, "value", BindConverter.FormatValue(selectedAddress));
        // CreateBinder writes the chosen option back into selectedAddress. SetUpdatesAttributeName
        // marks value as updated by that handler, which gives two-way binding like @bind.
        builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedAddress = value!, selectedAddress));
        builder.SetUpdatesAttributeName("value");
        // With no networks found, a single empty-valued placeholder option is shown, and CanStart
        // stays false.
        if (networks.Count == 0)
        {
            builder.OpenElement(45, "option");
            builder.AddAttribute(46, "value");
            builder.AddContent(47, UiText.T("Kein aktives privates IPv4-Netzwerk gefunden"));
            builder.CloseElement();
        }
        // An address that is selected but not discovered gets its own option marked unavailable.
        // The select keeps showing it instead of silently switching to another network.
        if (selectedAddress.Length > 0 && !networks.Any(network => network.Address == selectedAddress))
        {
            builder.OpenElement(48, "option");
            builder.AddAttribute(49, "value", selectedAddress);
            builder.AddContent(50, selectedAddress);
            builder.AddMarkupContent(51, " · ");
            builder.AddContent(52, UiText.T("Nicht verfügbar"));
            builder.CloseElement();
        }
        foreach (var network in networks)
        {
            builder.OpenElement(53, "option");
            builder.AddAttribute(54, "value", network.Address);
            builder.AddContent(55, network.Name);
            builder.AddMarkupContent(56, " · ");
            builder.AddContent(57, network.Address);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n                ");
        builder.OpenElement(59, "button");
        builder.AddAttribute(60, "class", "button-subtle");
        builder.AddAttribute(61, "disabled", busy || Current is not null);
        // Re-queries the interfaces. A non-empty selection is kept even if it disappears.
        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshNetworks));
        builder.OpenComponent<DorvidexIcon>(63);
        builder.AddComponentParameter(64, "Name", "refresh");
        builder.CloseComponent();
        builder.AddContent(65, UiText.T("Netzwerke aktualisieren"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\r\n            ");

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "mobile-remote-settings");
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "mobile-remote-option");
        builder.OpenElement(71, "label");
        builder.AddAttribute(72, "class", "check-row");
        builder.OpenElement(73, "input");
        builder.AddAttribute(74, "type", "checkbox");
        // Like the address select, the bind mode is locked while a pairing is active.
        builder.AddAttribute(75, "disabled", busy || Current is not null);
        builder.AddAttribute(76, "checked", BindConverter.FormatValue(allInterfaces));
        builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, value => allInterfaces = value, allInterfaces));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(78, UiText.T("Auf allen Netzwerkschnittstellen bereitstellen"));
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n                    ");
        builder.OpenElement(80, "p");
        builder.AddAttribute(81, "class", "support");
        builder.AddContent(82, UiText.T("Der Dienst ist dann über alle IPv4- und IPv6-Schnittstellen erreichbar. Der QR-Code enthält die oben gewählte private IPv4-Adresse."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(83, "\r\n                ");
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "mobile-remote-option");
        builder.OpenElement(86, "label");
        builder.AddAttribute(87, "class", "check-row");
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "type", "checkbox");
        // Auto-start is disabled only while busy, so it stays editable and savable while a pairing
        // is active.
        builder.AddAttribute(90, "disabled", busy);
        builder.AddAttribute(91, "checked", BindConverter.FormatValue(autoStart));
        builder.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder(this, value => autoStart = value, autoStart));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(93, UiText.T("Mobile Fernsteuerung mit dorviDex starten"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\r\n            ");

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "actions");
        builder.OpenElement(97, "button");
        builder.AddAttribute(98, "class", "button-subtle");
        // Reflects CanSave, which also requires a running service and an actual change.
        builder.AddAttribute(99, "disabled", !CanSave);
        builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
        builder.AddContent(101, UiText.T("Einstellungen speichern"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(102, "\r\n            ");

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "mobile-remote-configuration-status");
        builder.AddAttribute(105, "aria-live", "polite");
        builder.OpenElement(106, "p");
        builder.AddAttribute(107, "class", "support");
        // Shows at most one hint: start the service first, or stop the remote to change the
        // binding. Nothing is shown when the service runs and the remote is idle.
        if (Runtime.ServiceStatus.State != LocalServiceState.Running)
            builder.AddContent(108, UiText.T("Starte zuerst den lokalen Dienst. Ein aktivierter automatischer Start wird dabei berücksichtigt."));
        else if (Current is not null)
            builder.AddContent(109, UiText.T("Beende die Fernsteuerung, um die Netzwerkbindung zu ändern."));
        builder.CloseElement();
        // The runtime's detail text is passed through the localizer as a key and shown as an alert
        // when present.
        if (Runtime.MobileRemoteDetail is { } detail)
        {
            builder.OpenElement(110, "p");
            builder.AddAttribute(111, "class", "operation-message is-error");
            builder.AddAttribute(112, "role", "alert");
            builder.AddContent(113, UiText.T(detail));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(114, "\r\n            ");
        builder.OpenElement(115, "p");
        builder.AddAttribute(116, "class", "support");
        builder.AddContent(117, Current is not null
            ? UiText.T("Ein neuer Code widerruft die bisherige Kopplung für alle Geräte. Beenden pausiert den Dienst; gespeicherte Verbindungen können nach dem nächsten Start wieder verbinden.")
            : UiText.T("Kopplung zurücksetzen widerruft den bisherigen Zugang für alle Geräte und erstellt einen neuen Code."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(118, "\r\n        ");

        builder.OpenElement(119, "section");
        builder.AddAttribute(120, "class", "mobile-remote-pairing-panel");
        builder.AddAttribute(121, "aria-labelledby", "mobile-remote-pairing-heading");
        // bool.ToString yields "True"/"False", so it is lowercased to the values ARIA expects.
        builder.AddAttribute(122, "aria-busy", busy.ToString().ToLowerInvariant());
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "mobile-remote-pairing-heading");
        builder.OpenElement(125, "h3");
        builder.AddAttribute(126, "id", "mobile-remote-pairing-heading");
        builder.AddContent(127, UiText.T("Mit der App verbinden"));
        builder.CloseElement();
        // The Actions toggle exists only while a pairing is active; ToggleQrActions also ignores
        // it otherwise.
        if (Current is not null)
        {
            builder.OpenElement(128, "button");
            builder.AddAttribute(129, "class", "button-subtle mobile-remote-qr-toggle");
            builder.AddAttribute(130, "disabled", busy);
            builder.AddAttribute(131, "aria-expanded", qrActionsOpen.ToString().ToLowerInvariant());
            builder.AddAttribute(132, "aria-controls", "mobile-remote-qr-actions");
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleQrActions));
            builder.AddContent(134, UiText.T("Aktionen"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(135, "\r\n            ");

        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "mobile-remote-qr-frame " + (Current is not null ? "is-active" : "") + " " + (qrActionsOpen ? "is-actions-open" : ""));
        if (Current is { } pairing)
        {
            // Reading QrImage here may reset the cache and the overlay and fallback flags when the
            // pairing instance has changed.
            if (QrImage is { } image)
            {
                builder.OpenElement(138, "img");
                builder.AddAttribute(139, "class", "mobile-remote-qr");
                builder.AddAttribute(140, "src", image);
                builder.AddAttribute(141, "alt", UiText.T("QR-Code für die aktive mobile Fernsteuerung"));
                // Keying the image by the pairing instance makes a new pairing replace the element
                // instead of only updating its src.
                builder.SetKey(pairing);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(142, "p");
                builder.AddAttribute(143, "class", "operation-message is-error");
                builder.AddAttribute(144, "role", "alert");
                builder.AddContent(145, UiText.T("Der QR-Code konnte nicht erzeugt werden. Beende die Fernsteuerung und starte sie erneut."));
                builder.CloseElement();
            }
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "mobile-remote-qr-overlay");
            builder.AddAttribute(148, "id", "mobile-remote-qr-actions");
            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "mobile-remote-qr-action-stack");
            builder.OpenElement(151, "button");
            builder.AddAttribute(152, "class", "mobile-remote-qr-renew");
            builder.AddAttribute(153, "disabled", busy);
            // New code and, in the idle branch, Reset pairing both call Rotate, which starts the
            // remote with a freshly rotated pairing.
            builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Rotate));
            builder.OpenComponent<DorvidexIcon>(155);
            builder.AddComponentParameter(156, "Name", "refresh");
            builder.CloseComponent();
            builder.AddContent(157, UiText.T("Neuer Code"));
            builder.CloseElement();
            builder.AddMarkupContent(158, "\r\n                            ");
            builder.OpenElement(159, "button");
            builder.AddAttribute(160, "class", "button-danger mobile-remote-qr-stop");
            builder.AddAttribute(161, "disabled", busy);
            builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Stop));
            builder.OpenComponent<DorvidexIcon>(163);
            builder.AddComponentParameter(164, "Name", "x");
            builder.CloseComponent();
            builder.AddContent(165, UiText.T("Fernsteuerung beenden"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "mobile-remote-qr-placeholder");
            builder.OpenElement(168, "button");
            builder.AddAttribute(169, "class", "primary");
            // Start and Reset share CanStart, so both need a running service and a discovered
            // address.
            builder.AddAttribute(170, "disabled", !CanStart);
            builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Start));
            builder.OpenComponent<DorvidexIcon>(172);
            builder.AddComponentParameter(173, "Name", "plug-connected");
            builder.CloseComponent();
            builder.AddContent(174, UiText.T("Fernsteuerung starten"));
            builder.CloseElement();
            builder.AddMarkupContent(175, "\r\n                        ");
            builder.OpenElement(176, "button");
            builder.AddAttribute(177, "class", "button-subtle mobile-remote-reset");
            builder.AddAttribute(178, "disabled", !CanStart);
            builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Rotate));
            builder.OpenComponent<DorvidexIcon>(180);
            builder.AddComponentParameter(181, "Name", "refresh");
            builder.CloseComponent();
            builder.AddContent(182, UiText.T("Kopplung zurücksetzen"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(183, "\r\n            ");

        builder.OpenElement(184, "p");
        builder.AddAttribute(185, "class", "support mobile-remote-scan-hint");
        builder.AddContent(186, Current is not null
            ? UiText.T("Öffne die dorviDex-App und wähle „QR-Code scannen“. Die Kopplung bleibt nach einem Neustart erhalten.")
            : UiText.T("Starte die Fernsteuerung und scanne den QR-Code mit der dorviDex-App."));
        builder.CloseElement();
        builder.AddMarkupContent(187, "\r\n            ");
        builder.OpenElement(188, "div");
        builder.AddAttribute(189, "class", "mobile-remote-pairing-status");
        builder.AddAttribute(190, "role", "status");
        builder.AddAttribute(191, "aria-live", "polite");
        // The operation label is shown only while Run is active; otherwise the live region is
        // emptied.
        builder.AddContent(192, busy ? operationLabel : "");
        builder.CloseElement();
        builder.AddMarkupContent(193, "\r\n            ");

        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "mobile-remote-fallback");
        builder.OpenElement(196, "button");
        builder.AddAttribute(197, "class", "button-subtle");
        // Without an active pairing the toggle is disabled, and aria-expanded reports false even
        // if fallbackOpen still holds an old true.
        builder.AddAttribute(198, "disabled", busy || Current is null);
        builder.AddAttribute(199, "aria-expanded", (fallbackOpen && Current is not null).ToString().ToLowerInvariant());
        builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { fallbackOpen = !fallbackOpen; }));
        builder.OpenComponent<DorvidexIcon>(201);
        builder.AddComponentParameter(202, "Name", "chevron-down");
        builder.CloseComponent();
        builder.AddContent(203, UiText.T("Ohne Kamera verbinden"));
        builder.CloseElement();
        // The content requires both the open flag and JSON on the current pairing; a pairing
        // without FallbackJson shows nothing here.
        if (fallbackOpen && Current?.FallbackJson is { } fallbackJson)
        {
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", "mobile-remote-fallback-content");
            builder.OpenElement(206, "p");
            builder.AddAttribute(207, "class", "support");
            builder.AddContent(208, UiText.T("Diese Pairing-Daten enthalten den dauerhaften Zugang zu diesem PC. Verwende sie nur auf deinen eigenen Geräten."));
            builder.CloseElement();
            builder.AddMarkupContent(209, "\r\n                        ");
            builder.OpenElement(210, "label");
            builder.AddContent(211, UiText.T("Pairing-Daten"));
            builder.OpenElement(212, "textarea");
            // Read-only, so the text can be selected and copied by hand but not edited.
            builder.AddAttribute(213, "readonly");
            builder.AddAttribute(214, "rows", "4");
            builder.AddAttribute(215, "spellcheck", "false");
            builder.AddContent(216, fallbackJson);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(217, "\r\n                        ");
            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "actions");
            builder.OpenElement(220, "button");
            builder.AddAttribute(221, "disabled", busy);
            builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Copy));
            builder.OpenComponent<DorvidexIcon>(223);
            builder.AddComponentParameter(224, "Name", "copy");
            builder.CloseComponent();
            builder.AddContent(225, UiText.T("Pairing-Daten kopieren"));
            builder.CloseElement();
            builder.OpenElement(226, "button");
            builder.AddAttribute(227, "disabled", busy);
            builder.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Export));
            builder.OpenComponent<DorvidexIcon>(229);
            builder.AddComponentParameter(230, "Name", "device-floppy");
            builder.CloseComponent();
            builder.AddContent(231, UiText.T("Pairing-Datei speichern"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(232, "\r\n    ");

        builder.OpenElement(233, "p");
        builder.AddAttribute(234, "class", "support mobile-remote-boundary");
        builder.AddContent(235, UiText.T("dorviDex ändert keine Firewallregeln und benötigt keine Cloud-Verbindung für die Steuerdaten."));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Loads preferences and available local networks.</summary>
    protected override void OnInitialized()
    {
        // Preferences are loaded first so that RefreshNetworks keeps the saved address and
        // defaults only an empty one. The subscription comes last, after the state is complete.
        LoadPreferences();
        RefreshNetworks();
        Runtime.Changed += Updated;
    }

    private void LoadPreferences()
    {
        // Copies the runtime's current preferences into the editable fields and keeps the object
        // reference for Updated's comparison. Unsaved edits are overwritten.
        loadedPreferences = Runtime.MobileRemotePreferences;
        selectedAddress = loadedPreferences.Address;
        allInterfaces = loadedPreferences.BindMode == MobileRemoteBindMode.AllInterfaces;
        autoStart = loadedPreferences.AutoStart;
    }

    /// <summary>Discovers private IPv4 interfaces; platforms may override this without changing component behavior.</summary>
    protected virtual IReadOnlyList<MobileRemoteNetwork> AvailableNetworks() => MobileRemoteNetworks.Available();
    /// <summary>Copies the currently approved pairing data; platforms may override this.</summary>
    protected virtual Task CopyPairingAsync(string text) => MobileRemoteDesktopActions.CopyAsync(text);
    /// <summary>Selects the pairing-file destination; platforms may override this.</summary>
    protected virtual Task<string?> PickExportPathAsync() => MobileRemoteDesktopActions.PickExportPathAsync();

    private void RefreshNetworks()
    {
        // Keeps the current selection and fills only an empty one. For example, an empty selection
        // with networks A and B selects A; with no networks it stays empty.
        networks = AvailableNetworks();
        if (selectedAddress.Length == 0)
            selectedAddress = networks.FirstOrDefault()?.Address ?? "";
    }

    /// <summary>
    /// The Changed event may be raised outside the renderer's context, so the work is marshalled
    /// through InvokeAsync. disposed is checked both before and inside, because the component can
    /// be disposed while the callback waits. The returned task is discarded.
    /// </summary>
    private void Updated()
    {
        if (disposed) return;
        _ = InvokeAsync(() =>
        {
            if (disposed) return;
            // A new preferences object from the runtime replaces the UI fields, discarding unsaved
            // edits, and re-queries the networks.
            if (!ReferenceEquals(loadedPreferences, Runtime.MobileRemotePreferences)) { LoadPreferences(); RefreshNetworks(); }
            // Clears the QR cache and closes the overlays when the pairing instance changed or no
            // pairing exists. When the instance is unchanged, the cached image is kept.
            if (!ReferenceEquals(Current, renderedPairing) || Current is null) { renderedPairing = null; qrImage = null; fallbackOpen = false; qrActionsOpen = false; }
            StateHasChanged();
        });
    }

    private void ToggleQrActions()
    {
        // Ignored while busy or without a pairing, matching the button's disabled state.
        if (!busy && Current is not null) qrActionsOpen = !qrActionsOpen;
    }

    /// <summary>
    /// Runs at most one operation at a time: calls while busy or after disposal return immediately.
    /// It resets failed and message, bumps the revision, runs the operation, and turns any
    /// exception into a generic failure message. busy is cleared in finally, so the controls unlock
    /// even after an error.
    /// </summary>
    private async Task Run(string label, Func<Task> operation)
    {
        if (busy || disposed) return;
        busy = true;
        failed = false;
        message = null;
        messageRevision++;
        operationLabel = UiText.T(label);
        try { await operation(); }
        catch (Exception)
        {
            failed = true;
            message = UiText.T("Die mobile Fernsteuerung konnte nicht aktualisiert werden. Prüfe den lokalen Dienst und das gewählte Netzwerk.");
        }
        finally { busy = false; }
    }

    private Task Start() => Run("Fernsteuerung wird gestartet …", async () =>
    {
        // CanStart cannot be used here because busy is already true inside Run, so the service and
        // address checks are repeated. If they fail, the runtime is not called and the failure
        // message is set. rotatePairing false keeps the existing pairing.
        if (!CanStartWhileBusy() || !await Runtime.StartMobileRemoteAsync(Preferences, rotatePairing: false))
        {
            failed = true;
            message = UiText.T("Die Fernsteuerung konnte nicht gestartet werden. Prüfe die gewählte Netzwerkschnittstelle und ob der Anschluss bereits verwendet wird.");
        }
    });

    /// <summary>
    /// CanStart without the busy check, for use from inside Run.
    /// </summary>
    private bool CanStartWhileBusy() => Runtime.ServiceStatus.State == LocalServiceState.Running
        && networks.Any(network => network.Address == selectedAddress);

    private Task Rotate() => Run("Neuer Code wird erstellt …", async () =>
    {
        // Same checks as Start, but rotatePairing true asks the runtime for a new pairing. The
        // rendered hint says this revokes the previous one for all devices.
        if (!CanStartWhileBusy() || !await Runtime.StartMobileRemoteAsync(Preferences, rotatePairing: true))
        {
            failed = true;
            message = UiText.T("Ein neuer Code konnte nicht erstellt werden. Starte die Fernsteuerung erneut.");
        }
    });

    private Task SaveSettings() => Run("Einstellungen werden gespeichert …", async () =>
    {
        // There is no service-state check here; the button's CanSave covers that. A false result
        // is reported with the message telling the user to stop the remote before changing the
        // binding.
        if (!await Runtime.SaveMobileRemotePreferencesAsync(Preferences))
        {
            failed = true;
            message = UiText.T("Beende die Fernsteuerung, um die Netzwerkbindung zu ändern.");
        }
        else message = UiText.T("Einstellungen gespeichert.");
    });

    private Task Stop() => Run("Fernsteuerung wird beendet …", async () =>
    {
        // After stopping, the cached QR state is cleared and the overlays are closed. An exception
        // from the stop skips these lines, and Run reports the failure instead.
        await Runtime.StopMobileRemoteAsync();
        qrImage = null;
        renderedPairing = null;
        fallbackOpen = false;
        qrActionsOpen = false;
    });

    private Task Copy() => Run("Pairing-Daten werden kopiert …", async () =>
    {
        // The pairing is captured before awaiting. Without the fallback section open or without
        // JSON, the method returns with no message.
        var expected = Current;
        if (!fallbackOpen || expected?.FallbackJson is not { } text) return;
        await CopyPairingAsync(text);
        // If the runtime swapped or stopped the pairing during the copy, or the captured pairing's
        // IsValid is false, the result is reported as stale instead of success.
        if (!ReferenceEquals(expected, Current) || expected is not { IsValid: true })
        {
            failed = true;
            message = UiText.T("Der bisherige Code ist nicht mehr gültig. Verwende den aktuellen Code.");
        }
        else message = UiText.T("Pairing-Daten kopiert.");
    });

    private Task Export() => Run("Pairing-Datei wird gespeichert …", async () =>
    {
        // Export requires the fallback section to be open and a pairing present.
        var expected = Current;
        if (!fallbackOpen || expected is null) return;
        var destination = await PickExportPathAsync();
        // A null path means the picker was cancelled, which ends the operation without a message.
        if (destination is null) return;
        // The picker await can take a while, so the pairing is checked again afterwards. A
        // rotated, stopped or invalid pairing is not exported.
        if (!ReferenceEquals(expected, Current) || expected is not { IsValid: true })
        {
            failed = true;
            message = UiText.T("Der bisherige Code ist nicht mehr gültig. Verwende den aktuellen Code.");
            return;
        }
        var status = await Runtime.MobileRemote.ExportFallbackAsync(destination, expected, CancellationToken.None);
        // Any status other than Success counts as failure and selects the error message.
        failed = status != MobileRemoteExportStatus.Success;
        message = failed
            ? UiText.T("Die Pairing-Datei konnte nicht gespeichert werden. Prüfe den Speicherort und die laufende Sitzung.")
            : UiText.T("Pairing-Datei gespeichert. Die von dorviDex gespeicherte Sitzungsdatei wird beim Beenden dieser Fernsteuerung entfernt.");
    });

    /// <inheritdoc />
    public void Dispose()
    {
        // disposed is set before unsubscribing, so an Updated callback already queued through
        // InvokeAsync sees it and does nothing.
        disposed = true;
        Runtime.Changed -= Updated;
        qrImage = null;
        renderedPairing = null;
        fallbackOpen = false;
        qrActionsOpen = false;
    }
}
