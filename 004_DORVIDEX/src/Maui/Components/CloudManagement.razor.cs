/*
 * Renders a hand-built Blazor view for managing a cloud account: the synchronized workspace,
 * organizations with their workspaces and members, the user's own account, and a staff-only area
 * for accounts and HUD release reviews. Every button that changes state goes through Run. Run
 * allows one operation at a time, disables the whole form while it works, and turns the outcome
 * into a toast message. Most actions call the cloud API and then Load, which refreshes the session
 * and re-resolves the selected organization and workspace by id. UI state such as tab keys, the
 * opened organization and workspace, and a pending focus target lives in fields that the render
 * methods read. Sync events and download progress re-render through InvokeAsync.
 */
namespace DORVIDEX.Maui.Components;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Controls;
using DORVIDEX.ApiClient;
using DORVIDEX.Contracts;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;
using DORVIDEX.Local;
using DORVIDEX.Live.Client;

public class CloudManagement : LocalizedComponent, IDisposable
{
    /// <summary>
    /// Tab keys for the first two top-level tabs. Each string is compared directly against tab, and
    /// CloudAreaId turns it into the element-id suffix. The account tab ("Konto") and the staff tab
    /// ("Staff") are rendered separately because staff depends on the profile.
    /// </summary>
    private readonly string[] tabs = ["Abgleich", "Organisationen"];
    /// <summary>
    /// Key of the active top-level tab. Each panel compares it to its own key, and OnParametersSet
    /// and the tab buttons overwrite it.
    /// </summary>
    private string tab = "Abgleich";
     /// <summary>
     /// Active sub-tab of the staff area, either "accounts" or "releases".
     /// </summary>
     private string staffTab = "accounts";
    /// <summary>
    /// The first three are text bound to the create-organization, create-workspace and add-member
    /// inputs. operationLabel is the progress label that Run overwrites at the start of each
    /// operation.
    /// </summary>
    private string orgName = "", workspaceName = "", memberEmail = "", operationLabel = UiText.T("Änderung wird gespeichert …");
    /// <summary>
    /// Toast style used when neither failed nor downloadCancelled is set. Run resets it to
    /// "success", and a manual sync with conflicts or pending remote changes sets it to "warning".
    /// </summary>
    private string noticeKind = "success";
    /// <summary>
    /// Review note text per release id, filled on each keystroke of the review textarea. Review
    /// removes an entry once a decision has been sent.
    /// </summary>
    private readonly Dictionary<Guid, string> reviewNotes = [];
    private CloudOrganization[] orgs = [];
    private CloudMember[] members = [];
    private CloudHud[] huds = [];
    private CloudRelease[] pending = [];
    private CloudAccount[] accounts = [];
    /// <summary>
    /// Named predicates handed to the staff account list as filters. The keys double as filter
    /// labels, and one account can match several filters; for example, a confirmed, unsuspended
    /// staff account matches both "Bereit" and "Staff".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Func<CloudAccount, bool>> AccountFilters =
        new Dictionary<string, Func<CloudAccount, bool>>
        {
            ["E-Mail unbestätigt"] = account => !account.EmailConfirmed,
            ["Bereit"] = account => account.EmailConfirmed && !account.Suspended,
            ["Gesperrt"] = account => account.Suspended,
            ["Staff"] = account => account.Staff,
            ["Vertrauenswürdige Creator"] = account => account.TrustedCreator
        };
    [Inject] private Local.CastLibraryStore Library { get; set; } = null!;
    [Inject] private CastEditorWindows Editors { get; set; } = null!;
    [Inject] private DesktopOverlay Overlay { get; set; } = null!;
    [Inject] private UserPreferenceSync Preferences { get; set; } = null!;
    [Inject] private LocalRuntime Runtime { get; set; } = null!;
    [Inject] private WorkspaceSync Sync { get; set; } = null!;
    [Inject] private CloudSession Cloud { get; set; } = null!;
    /// <summary>
    /// Active sub-tab inside an opened organization: "workspaces", "members" or "settings". OpenOrg
    /// resets it to "workspaces".
    /// </summary>
    private string orgTab = "workspaces";
    private CloudWorkspaceMember[] workspaceMembers = [];
    /// <summary>
    /// AccountRequest and WorkspaceRequest are counters from the parent. A new positive value that
    /// differs from the last consumed one switches to the matching tab once.
    /// </summary>
    [Parameter] public long AccountRequest { get; set; }
    [Parameter] public long WorkspaceRequest { get; set; }
    private long consumedAccountRequest, consumedWorkspaceRequest;
    /// <summary>
    /// Raised with true before sign-out starts closing things. It is raised with false again if
    /// sign-out stops without quitting the application.
    /// </summary>
    [Parameter] public EventCallback<bool> EndingSessionChanged { get; set; }

    private ElementReference organizationHeading;
    private ElementReference workspaceHeading;
    /// <summary>
    /// Heading to focus after the next idle render: "organization" or "workspace".
    /// OnAfterRenderAsync consumes it once.
    /// </summary>
    private string? focusTarget;
    /// <summary>
    /// Set by Dispose so that late focus work, and ObjectDisposedException from it, are ignored
    /// after teardown.
    /// </summary>
    private bool disposed;

    private string? message;
    private bool busy;
    private bool failed;
    private bool creatingOrganization;
    /// <summary>
    /// Set only by CancelDownload. It lets Run tell a user cancel apart from a timeout, and shows
    /// the toast as "info".
    /// </summary>
    private bool downloadCancelled;
    /// <summary>
    /// Download progress for the progress component. Run resets both values, and the throttled
    /// progress callback in ReviewDownload updates them.
    /// </summary>
    private long downloaded;
    private long? downloadSize;
    /// <summary>
    /// Non-null only while ReviewDownload runs. While it is set, the progress component gets a
    /// Cancel callback, and Dispose and CancelDownload cancel it.
    /// </summary>
    private CancellationTokenSource? downloadCancellation;
    /// <summary>
    /// Final path of the last review package saved. Once it is set, the releases panel shows the
    /// open-folder action.
    /// </summary>
    private string? reviewSavedPath;
    /// <summary>
    /// Organization shown in detail view; null shows the organization list. Load replaces it with
    /// the fresh instance that has the same id, or null if that organization is gone.
    /// </summary>
    private CloudOrganization? selectedOrg;
    private bool creatingWorkspace;
    private bool addingMember;
    private bool workspaceMembersLoaded;
    /// <summary>
    /// Incremented after every Run and after a failed folder open. It is passed to the toast and is
    /// part of the member row keys, so every finished operation rebuilds those rows from current
    /// data.
    /// </summary>
    private int permissionControlsRevision;
    /// <summary>
    /// Workspace whose member rights are open inside the organization's workspace tab; null shows
    /// the workspace list.
    /// </summary>
    private CloudWorkspace? managedWorkspace;
    /// <summary>
    /// Inline error for the workspace members panel. LoadWorkspaceMembers sets it in place of
    /// throwing, so the panel shows the problem without a failing toast.
    /// </summary>
    private string? workspaceMembersError;
    /// <summary>
    /// Target chosen in the copy form. Guid.Empty matches the placeholder option and means no
    /// target is chosen.
    /// </summary>
    private Guid copyTarget;

    /// <summary>
    /// Builds the page by hand with RenderTreeBuilder: header, tab strip, toast, progress bars,
    /// offline notice, and a fieldset that holds all panels. Sequence numbers are fixed per source
    /// position so the renderer can diff across renders. Helpers that emit several frames consume
    /// consecutive numbers, which is why gaps such as 10 to 12 appear after AddIcon.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cast-management cloud-management");
        // aria-busy mirrors busy, which Run sets for the whole time an operation runs, including
        // while a confirmation dialog is open.
        builder.AddAttribute(2, "aria-busy", busy ? "true" : "false");
        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", UiText.T("Konto & Workspaces"));
        builder.AddComponentParameter(5, "Description", UiText.T("Organisationen, gemeinsame Daten und dein Konto verwalten."));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenElement(7, "button");
            header.AddAttribute(8, "disabled", busy);
            // Reload goes through Run, so it is ignored while another operation is busy, even
            // though the button is also disabled then.
            header.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            AddIcon(header, 10, "refresh");
            header.AddContent(12, UiText.T("Aktualisieren"));
            header.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n");

        builder.OpenElement(14, "nav");
        builder.AddAttribute(15, "class", "view-tabs");
        builder.AddAttribute(16, "role", "tablist");
        builder.AddAttribute(17, "aria-label", UiText.T("Cloud-Bereiche"));
        // The two fixed tabs are rendered from the array. For example, "Abgleich" gets ids
        // cloud-tab-workspace and cloud-panel-workspace, a "stack" icon, and the visible label
        // "Workspace".
        foreach (var item in tabs)
        {
            var area = CloudAreaId(item);
            builder.OpenElement(18, "button");
            AddTab(builder, 19, "cloud-tab-" + area, "cloud-panel-" + area, tab == item);
            builder.AddAttribute(24, "disabled", busy);
            builder.AddAttribute(25, "class", tab == item ? "active" : "");
            // The lambda captures the loop variable item. A C# foreach gives each iteration its
            // own variable, so each button sets its own tab key.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => tab = item));
            builder.SetKey(item);
            AddIcon(builder, 27, item == "Abgleich" ? "stack" : "building");
            builder.AddContent(29, UiText.T(item == "Abgleich" ? "Workspace" : item));
            builder.CloseElement();
        }
        builder.OpenElement(30, "button");
        AddTab(builder, 31, "cloud-tab-account", "cloud-panel-account", tab == "Konto");
        builder.AddAttribute(36, "disabled", busy);
        builder.AddAttribute(37, "class", tab == "Konto" ? "active" : "");
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => tab = "Konto"));
        AddIcon(builder, 39, "users");
        builder.AddContent(41, UiText.T("Mein Konto"));
        builder.CloseElement();
        // The staff tab appears only when the loaded profile says Staff. The staff panel at the
        // end of this method uses the same check, so the tab and its panel appear together.
        if (Cloud.Profile?.Staff == true)
        {
            builder.OpenElement(42, "button");
            AddTab(builder, 43, "cloud-tab-staff", "cloud-panel-staff", tab == "Staff");
            builder.AddAttribute(48, "disabled", busy);
            builder.AddAttribute(49, "class", tab == "Staff" ? "active" : "");
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => tab = "Staff"));
            AddIcon(builder, 51, "shield-check");
            builder.AddContent(53, "Staff");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n");

        builder.OpenComponent<ToastMessage>(55);
        // No toast text is passed while busy. The message of the previous operation is cleared by
        // Run anyway, and the progress component takes its place.
        builder.AddComponentParameter(56, "Text", busy ? null : message);
        // Priority is failed, then a user-cancelled download, then noticeKind. So a cancelled
        // download shows as info, but a failure in the same run still shows as error.
        builder.AddComponentParameter(57, "Kind", failed ? "error" : downloadCancelled ? "info" : noticeKind);
        builder.AddComponentParameter(58, "Title", UiText.T("Konto & Workspaces"));
        builder.AddComponentParameter(59, "Revision", (long)permissionControlsRevision);
        builder.CloseComponent();

        // The generic progress bar is shown for any busy operation except a manually started sync
        // that is already running. In that case the sync bar below takes over. Copy also
        // synchronizes, but it is not flagged as manual, so it keeps this bar.
        if (busy && (!Sync.IsSynchronizing || !ManualSyncOperation))
        {
            builder.OpenComponent<OperationProgress>(60);
            builder.AddComponentParameter(61, "Label", operationLabel);
            builder.AddComponentParameter(62, "BytesTransferred", downloaded);
            builder.AddComponentParameter(63, "TotalBytes", downloadSize);
            builder.AddComponentParameter(64, "Cancel", downloadCancellation != null
                ? EventCallback.Factory.Create(this, CancelDownload)
                : default(EventCallback));
            builder.AddComponentParameter(65, "Cancelling", downloadCancellation?.IsCancellationRequested ?? false);
            builder.CloseComponent();
        }
        // The sync bar appears while a sync runs, either because the user started it here or
        // because Sync reports a transfer label. So a background transfer is visible even when
        // nothing here is busy.
        if (Sync.IsSynchronizing && (busy && ManualSyncOperation || Sync.TransferLabel != null))
        {
            builder.OpenComponent<OperationProgress>(66);
            builder.AddComponentParameter(67, "Label", Sync.TransferLabel ?? Sync.Status);
            builder.AddComponentParameter(68, "Detail", UiText.T("Gemeinsame Daten werden abgeglichen. Der lokale Cast läuft weiter."));
            builder.AddComponentParameter(69, "BytesTransferred", Sync.TransferredBytes);
            builder.AddComponentParameter(70, "TotalBytes", Sync.TransferTotalBytes);
            builder.CloseComponent();
        }
        if (!Cloud.Online)
        {
            builder.OpenElement(71, "p");
            builder.AddAttribute(72, "class", "operation-message is-warning");
            builder.AddAttribute(73, "role", "status");
            builder.AddContent(74, UiText.T("Du arbeitest offline. Lokale Cast-Daten bleiben verfügbar; Konto- und Organisationsänderungen benötigen die Cloud."));
            builder.CloseElement();
        }

        // Disabling the fieldset while busy disables every form control of every panel at once.
        // That is the main guard against starting a second operation, next to the busy check in
        // Run.
        builder.OpenElement(75, "fieldset");
        builder.AddAttribute(76, "class", "cloud-content");
        builder.AddAttribute(77, "disabled", busy);
        BuildWorkspacePanel(builder);
        builder.AddMarkupContent(220, "\n");
        BuildOrganizationPanel(builder);
        builder.AddMarkupContent(643, "\n");
        BuildAccountPanel(builder);
        if (Cloud.Profile?.Staff == true)
        {
            BuildStaffPanel(builder);
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Workspace tab: status and manual sync of the current workspace, a choice for a preference
    /// conflict, applying pending remote changes, per-entry conflict resolution, and a side form
    /// that copies data to another workspace. The section and its tab attributes are emitted even
    /// when another tab is active, and only its content is skipped.
    /// </summary>
    private void BuildWorkspacePanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(78, "section");
        AddPanel(builder, 79, "cloud-panel-workspace", "cloud-tab-workspace", tab != "Abgleich");
        if (tab == "Abgleich")
        {
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "cloud-workspace-layout");
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "cloud-workspace-main");
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "cloud-section-heading");
            builder.OpenElement(90, "div");
            builder.OpenElement(91, "h2");
            // Sync.Current is the active workspace. WorkspaceName prefixes its organization name
            // or marks it as personal.
            builder.AddContent(92, Sync.Current is { } shown ? WorkspaceName(shown) : UiText.T("Kein Workspace ausgewählt"));
            builder.CloseElement();
            builder.OpenElement(93, "p");
            builder.AddAttribute(94, "role", "status");
            builder.AddContent(95, UiText.T(Sync.Status));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "class", "primary");
            // Manual sync is blocked while no workspace is selected or a sync already runs. Run
            // marks this label as a manual sync so that its result is read back from Sync
            // afterwards.
            builder.AddAttribute(98, "disabled", Sync.Current is null || Sync.IsSynchronizing);
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Run(() => Sync.Synchronize(false, false), UiText.T("Workspace wird synchronisiert …"))));
            AddIcon(builder, 100, "refresh");
            builder.AddContent(102, UiText.T("Jetzt synchronisieren"));
            builder.CloseElement();
            builder.CloseElement();

            if (Sync.Current is { } current)
            {
                builder.OpenElement(103, "dl");
                builder.AddAttribute(104, "class", "cloud-account-facts");
                builder.OpenElement(105, "div");
                builder.OpenElement(106, "dt");
                builder.AddContent(107, UiText.T("Deine Rolle"));
                builder.CloseElement();
                builder.OpenElement(108, "dd");
                builder.AddContent(109, RoleName(current.Role));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(110, "div");
                builder.OpenElement(111, "dt");
                builder.AddContent(112, UiText.T("Cloud-Verbindung"));
                builder.CloseElement();
                builder.OpenElement(113, "dd");
                builder.AddContent(114, Cloud.Online ? "Online" : "Offline");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(115, "p");
            builder.AddAttribute(116, "class", "support");
            builder.AddContent(117, UiText.T("Änderungen werden automatisch abgeglichen. Den aktiven Workspace wechselst du oben in der Kopfzeile."));
            builder.CloseElement();

            // Preferences.Conflict holds text describing a clash of personal settings. The two
            // buttons call Synchronize with true for keeping local settings and false for taking
            // the cloud ones.
            if (Preferences.Conflict is { } preferenceConflict)
            {
                builder.OpenElement(118, "section");
                builder.AddAttribute(119, "class", "form-section");
                builder.AddAttribute(120, "aria-label", UiText.T("Einstellungskonflikt"));
                builder.OpenElement(121, "h3");
                builder.AddContent(122, UiText.T("Persönliche Einstellungen prüfen"));
                builder.CloseElement();
                builder.OpenElement(123, "p");
                builder.AddAttribute(124, "class", "operation-message is-warning");
                builder.AddAttribute(125, "role", "status");
                builder.AddContent(126, preferenceConflict);
                builder.CloseElement();
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "actions");
                builder.OpenElement(129, "button");
                builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Run(() => Preferences.Synchronize(true))));
                AddIcon(builder, 131, "check");
                builder.AddContent(133, UiText.T("Lokale Einstellungen behalten"));
                builder.CloseElement();
                builder.OpenElement(134, "button");
                builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Run(() => Preferences.Synchronize(false))));
                AddIcon(builder, 136, "download");
                builder.AddContent(138, UiText.T("Cloud-Einstellungen übernehmen"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // PendingRemote means cloud changes are waiting. This button calls the same
            // Synchronize as the sync button, but with true as the first argument; its label is
            // also treated as a manual sync by Run.
            if (Sync.PendingRemote)
            {
                builder.OpenElement(139, "div");
                builder.AddAttribute(140, "class", "inline-confirmation");
                builder.OpenElement(141, "p");
                builder.AddContent(142, UiText.T("Cloud-Änderungen warten auf Übernahme in den laufenden Cast. Prüfe den richtigen Zeitpunkt vor dem Anwenden."));
                builder.CloseElement();
                builder.OpenElement(143, "button");
                builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Run(() => Sync.Synchronize(true, false), UiText.T("Cloud-Änderungen werden übernommen …"))));
                AddIcon(builder, 145, "download");
                builder.AddContent(147, UiText.T("Jetzt in den Cast übernehmen"));
                builder.CloseElement();
                builder.CloseElement();
            }

            // Conflicts are listed only when present. Each entry is searchable by its key and is
            // resolved by key, with true keeping the local version and false taking the cloud
            // version.
            if (Sync.Conflicts.Length != 0)
            {
                builder.OpenElement(148, "h2");
                builder.AddContent(149, UiText.T("Änderungen prüfen"));
                builder.CloseElement();
                builder.OpenElement(150, "p");
                builder.AddContent(151, UiText.T("Diese Einträge wurden auf mehreren Rechnern geändert. Wähle je Eintrag die Fassung, die erhalten bleiben soll."));
                builder.CloseElement();
                builder.AddMarkupContent(152, "\n");
                builder.OpenComponent<DataList<SyncConflict>>(153);
                builder.AddComponentParameter(154, "Items", (IEnumerable<SyncConflict>)Sync.Conflicts);
                builder.AddComponentParameter(155, "SearchText", new Func<SyncConflict, string>(c => c.Key));
                builder.AddComponentParameter(156, "Label", UiText.T("Konflikte"));
                builder.AddComponentParameter(157, "ChildContent", (RenderFragment<SyncConflict>)(conflict => content =>
                {
                    content.OpenElement(158, "h3");
                    // The title uses the local version's "name" field, then the remote one's, then
                    // a generic label. This covers entries deleted on one side, where Local or
                    // Remote is null.
                    content.AddContent(159, conflict.Local?.Data["name"]?.ToString()
                        ?? conflict.Remote?.Data["name"]?.ToString()
                        ?? UiText.T("Geänderter Eintrag"));
                    content.CloseElement();
                    content.OpenElement(160, "p");
                    // Field keys are turned into readable labels by FieldName. Unknown keys are
                    // shown as they are.
                    content.AddContent(161, UiText.F("Betroffen: {0}", string.Join(", ", conflict.Fields.Select(FieldName))));
                    content.CloseElement();
                    content.AddMarkupContent(162, "\n");
                    content.OpenElement(163, "div");
                    content.AddAttribute(164, "class", "cloud-compare");
                    content.OpenElement(165, "div");
                    content.OpenElement(166, "h4");
                    content.AddContent(167, UiText.T("Meine Fassung"));
                    content.CloseElement();
                    content.OpenElement(168, "pre");
                    // Describe turns each side's JSON data into one line per field, and resolves
                    // ids to names from the local library where it can.
                    content.AddContent(169, Describe(conflict.Local?.Data));
                    content.CloseElement();
                    content.CloseElement();
                    content.OpenElement(170, "div");
                    content.OpenElement(171, "h4");
                    content.AddContent(172, UiText.T("Cloud-Fassung"));
                    content.CloseElement();
                    content.OpenElement(173, "pre");
                    content.AddContent(174, Describe(conflict.Remote?.Data));
                    content.CloseElement();
                    content.CloseElement();
                    content.CloseElement();
                    content.AddMarkupContent(175, "\n");
                    content.OpenElement(176, "div");
                    content.AddAttribute(177, "class", "actions");
                    content.OpenElement(178, "button");
                    content.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => Run(() => Sync.Resolve(conflict.Key, true))));
                    AddIcon(content, 180, "check");
                    content.AddContent(182, UiText.T("Meine Fassung behalten"));
                    content.CloseElement();
                    content.OpenElement(183, "button");
                    content.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => Run(() => Sync.Resolve(conflict.Key, false))));
                    AddIcon(content, 185, "download");
                    content.AddContent(187, UiText.T("Cloud-Fassung übernehmen"));
                    content.CloseElement();
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.AddMarkupContent(188, "\n");

            builder.OpenElement(189, "aside");
            builder.AddAttribute(190, "class", "cloud-workspace-tools");
            builder.AddAttribute(191, "aria-label", UiText.T("Workspace-Aktionen"));
            builder.OpenElement(192, "h2");
            builder.AddContent(193, UiText.T("Workspace-Aktionen"));
            builder.CloseElement();
            builder.AddMarkupContent(194, "\n");
            builder.OpenElement(195, "details");
            builder.AddAttribute(196, "class", "cloud-disclosure");
            builder.OpenElement(197, "summary");
            builder.AddContent(198, UiText.T("Daten in einen anderen Workspace kopieren"));
            builder.CloseElement();
            builder.OpenElement(199, "p");
            builder.AddContent(200, UiText.T("Die Kopie bleibt unabhängig vom ursprünglichen Workspace. Bereits vorhandene Daten im Ziel bleiben erhalten."));
            builder.CloseElement();
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "cloud-form");
            builder.OpenElement(203, "label");
            builder.AddContent(204, UiText.T("Ziel-Workspace"));
            builder.OpenElement(205, "select");
            // The select is bound by hand: the value is formatted for display, and the change
            // binder parses the chosen option back into a Guid and stores it in copyTarget.
            builder.AddAttribute(206, "value", BindConverter.FormatValue(copyTarget));
            builder.AddAttribute(207, "onchange", EventCallback.Factory.CreateBinder(this, new Action<Guid>(value => copyTarget = value), copyTarget));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(208, "option");
            builder.AddAttribute(209, "value", Guid.Empty);
            builder.AddContent(210, UiText.T("Ziel wählen"));
            builder.CloseElement();
            // Copy targets leave out the current workspace and any workspace where the user is
            // only a Reader, so only workspaces the user can write to are offered.
            foreach (var target in Cloud.Workspaces.Where(w => w.Id != Sync.Current?.Id && w.Role != "Reader"))
            {
                builder.OpenElement(211, "option");
                builder.AddAttribute(212, "value", target.Id);
                builder.AddContent(213, WorkspaceName(target));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(214, "button");
            // Copy repeats both checks inside the operation, because the current workspace may
            // change before or while it runs.
            builder.AddAttribute(215, "disabled", copyTarget == Guid.Empty || Sync.Current is null);
            builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Copy));
            AddIcon(builder, 217, "copy");
            builder.AddContent(219, UiText.T("Daten und Medien kopieren"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Organizations tab: shows either the list or, once an organization is opened, its details.
    /// Both views are chosen by whether selectedOrg is set.
    /// </summary>
    private void BuildOrganizationPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(221, "section");
        AddPanel(builder, 222, "cloud-panel-organizations", "cloud-tab-organizations", tab != "Organisationen");
        if (tab == "Organisationen")
        {
            if (selectedOrg is null)
            {
                BuildOrganizationList(builder);
            }
            else
            {
                BuildOrganizationDetails(builder, selectedOrg);
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Organization list with a collapsible create form. The heading reference is captured so that
    /// CloseOrg can move focus back here.
    /// </summary>
    private void BuildOrganizationList(RenderTreeBuilder builder)
    {
        builder.OpenElement(227, "div");
        builder.AddAttribute(228, "class", "cloud-section-heading");
        builder.OpenElement(229, "div");
        builder.OpenElement(230, "h2");
        builder.AddAttribute(231, "tabindex", "-1");
        // The list heading and the detail heading both write organizationHeading. Whichever view
        // was rendered last is the one focused for the "organization" target.
        builder.AddElementReferenceCapture(232, value => organizationHeading = value);
        builder.AddContent(233, UiText.T("Deine Organisationen"));
        builder.CloseElement();
        builder.OpenElement(234, "p");
        builder.AddContent(235, UiText.T("Alle Mitglieder sehen die Workspaces ihrer Organisation."));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(236, "button");
        builder.AddAttribute(237, "class", creatingOrganization ? "" : "primary");
        builder.AddAttribute(238, "aria-expanded", creatingOrganization ? "true" : "false");
        builder.AddAttribute(239, "aria-controls", "new-organization");
        builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => creatingOrganization = !creatingOrganization));
        AddIcon(builder, 241, creatingOrganization ? "x" : "plus");
        builder.AddContent(243, creatingOrganization ? UiText.T("Schließen") : UiText.T("Organisation anlegen"));
        builder.CloseElement();
        builder.CloseElement();

        if (creatingOrganization)
        {
            builder.OpenElement(244, "section");
            builder.AddAttribute(245, "id", "new-organization");
            builder.AddAttribute(246, "class", "form-section");
            builder.AddAttribute(247, "aria-label", UiText.T("Organisation anlegen"));
            builder.OpenElement(248, "div");
            builder.AddAttribute(249, "class", "cloud-form");
            builder.OpenElement(250, "label");
            builder.AddContent(251, UiText.T("Name der Organisation"));
            builder.OpenElement(252, "input");
            builder.AddAttribute(253, "maxlength", "100");
            builder.AddAttribute(254, "value", BindConverter.FormatValue(orgName));
            builder.AddAttribute(255, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string>(value => orgName = value), orgName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(256, "button");
            builder.AddAttribute(257, "class", "primary");
            // The create button stays disabled for blank or whitespace-only names. CreateOrg trims
            // the name before sending it.
            builder.AddAttribute(258, "disabled", string.IsNullOrWhiteSpace(orgName));
            builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateOrg));
            AddIcon(builder, 260, "check");
            builder.AddContent(262, UiText.T("Organisation erstellen"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<DataList<CloudOrganization>>(263);
        builder.AddComponentParameter(264, "Items", (IEnumerable<CloudOrganization>)orgs);
        // Rows are keyed by organization id, so a Load that returns new instances keeps each row
        // matched to its organization.
        builder.AddComponentParameter(265, "ItemKey", new Func<CloudOrganization, object>(o => o.Id));
        builder.AddComponentParameter(266, "SearchText", new Func<CloudOrganization, string>(o => o.Name));
        builder.AddComponentParameter(267, "Label", UiText.T("Organisationen"));
        builder.AddComponentParameter(268, "EmptyText", UiText.T("Du gehörst noch keiner Organisation an. Deinen persönlichen Workspace kannst du bereits verwenden."));
        builder.AddComponentParameter(269, "ChildContent", (RenderFragment<CloudOrganization>)(org => content =>
        {
            content.OpenElement(270, "div");
            content.AddAttribute(271, "class", "cast-list-heading");
            content.OpenElement(272, "div");
            content.OpenElement(273, "h2");
            content.AddContent(274, org.Name);
            content.CloseElement();
            content.OpenElement(275, "p");
            content.AddContent(276, RoleName(org.Role));
            content.AddContent(277, org.Publisher ? UiText.T(" · HUD-Veröffentlichung erlaubt") : "");
            content.CloseElement();
            content.CloseElement();
            content.OpenElement(278, "button");
            // OpenOrg loads the members first and only then switches into the detail view.
            content.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenOrg(org)));
            AddIcon(content, 280, "chevron-right");
            content.AddContent(282, UiText.T("Organisation öffnen"));
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Detail view of one organization, with Workspaces, Members and Settings sub-tabs. canManage
    /// is true only for the Owner and Administrator roles. It controls the create and manage
    /// buttons, the member controls and the publisher toggle.
    /// </summary>
    private void BuildOrganizationDetails(RenderTreeBuilder builder, CloudOrganization organization)
    {
        var canManage = organization.Role is "Owner" or "Administrator";

        builder.OpenElement(283, "div");
        builder.AddAttribute(284, "class", "organization-location");
        builder.OpenElement(285, "button");
        builder.AddAttribute(286, "class", "text-action");
        builder.AddAttribute(287, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseOrg));
        AddIcon(builder, 288, "chevron-left");
        builder.AddContent(290, UiText.T("Alle Organisationen"));
        builder.CloseElement();
        // Static markup separator, hidden from assistive technology because it is purely visual.
        builder.AddMarkupContent(291, "<span aria-hidden=\"true\">/</span>");
        builder.OpenElement(292, "h2");
        builder.AddAttribute(293, "tabindex", "-1");
        builder.AddElementReferenceCapture(294, value => organizationHeading = value);
        builder.AddContent(295, organization.Name);
        builder.CloseElement();
        builder.OpenElement(296, "p");
        builder.AddContent(297, RoleName(organization.Role));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(298, "\n");

        builder.OpenElement(299, "nav");
        builder.AddAttribute(300, "class", "view-tabs organization-tabs");
        builder.AddAttribute(301, "role", "tablist");
        builder.AddAttribute(302, "aria-label", UiText.T("Bereiche der Organisation"));
        builder.OpenElement(303, "button");
        AddTab(builder, 304, "organization-tab-workspaces", "organization-panel-workspaces", orgTab == "workspaces");
        builder.AddAttribute(309, "class", orgTab == "workspaces" ? "active" : "");
        builder.AddAttribute(310, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => orgTab = "workspaces"));
        AddIcon(builder, 311, "stack");
        builder.AddContent(313, "Workspaces");
        builder.CloseElement();
        builder.AddMarkupContent(314, "\n");
        builder.OpenElement(315, "button");
        AddTab(builder, 316, "organization-tab-members", "organization-panel-members", orgTab == "members");
        builder.AddAttribute(321, "class", orgTab == "members" ? "active" : "");
        builder.AddAttribute(322, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => orgTab = "members"));
        AddIcon(builder, 323, "users");
        builder.AddContent(325, UiText.T("Mitglieder"));
        builder.CloseElement();
        builder.AddMarkupContent(326, "\n");
        builder.OpenElement(327, "button");
        AddTab(builder, 328, "organization-tab-settings", "organization-panel-settings", orgTab == "settings");
        builder.AddAttribute(333, "class", orgTab == "settings" ? "active" : "");
        builder.AddAttribute(334, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => orgTab = "settings"));
        AddIcon(builder, 335, "adjustments-horizontal");
        builder.AddContent(337, UiText.T("Einstellungen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(338, "\n");

        builder.OpenElement(339, "section");
        AddPanel(builder, 340, "organization-panel-workspaces", "organization-tab-workspaces", orgTab != "workspaces");
        if (orgTab == "workspaces")
        {
            // Inside the workspaces sub-tab, managedWorkspace chooses between the workspace list
            // and the member-rights view of one workspace.
            if (managedWorkspace is null)
            {
                BuildWorkspaceList(builder, organization, canManage);
            }
            else
            {
                BuildManagedWorkspace(builder, managedWorkspace);
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(485, "\n");

        builder.OpenElement(486, "section");
        AddPanel(builder, 487, "organization-panel-members", "organization-tab-members", orgTab != "members");
        if (orgTab == "members")
        {
            BuildMembers(builder, organization, canManage);
        }
        builder.CloseElement();
        builder.AddMarkupContent(588, "\n");

        builder.OpenElement(589, "section");
        AddPanel(builder, 590, "organization-panel-settings", "organization-tab-settings", orgTab != "settings");
        // Settings show the user's own role and publishing permission. Managers get a publisher
        // toggle. The owner gets organization deletion, and any other member who appears in the
        // member list can leave.
        if (orgTab == "settings")
        {
            builder.OpenElement(595, "div");
            builder.AddAttribute(596, "class", "cloud-settings-grid");
            builder.OpenElement(597, "section");
            builder.AddAttribute(598, "class", "form-section");
            builder.OpenElement(599, "h3");
            builder.AddContent(600, UiText.T("Deine Berechtigungen"));
            builder.CloseElement();
            builder.OpenElement(601, "p");
            builder.AddContent(602, UiText.T("Organisationsrolle:"));
            builder.AddContent(603, " ");
            builder.AddContent(604, RoleName(organization.Role));
            builder.CloseElement();
            builder.OpenElement(605, "p");
            builder.AddContent(606, UiText.T("HUD-Veröffentlichung:"));
            builder.AddContent(607, " ");
            builder.AddContent(608, organization.Publisher ? UiText.T("Erlaubt") : UiText.T("Nicht erlaubt"));
            builder.CloseElement();
            if (canManage)
            {
                builder.OpenElement(609, "button");
                builder.AddAttribute(610, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOwnPublisher));
                AddIcon(builder, 611, "upload");
                builder.AddContent(613, UiText.T("HUD-Veröffentlichung"));
                builder.AddContent(614, " ");
                // These two words are appended without going through UiText.T, unlike the text
                // around them.
                builder.AddContent(615, organization.Publisher ? "deaktivieren" : "aktivieren");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (organization.Role == "Owner")
            {
                builder.OpenElement(616, "section");
                builder.AddAttribute(617, "class", "form-section");
                builder.OpenElement(618, "h3");
                builder.AddContent(619, UiText.T("Organisation entfernen"));
                builder.CloseElement();
                builder.OpenElement(620, "p");
                builder.AddContent(621, UiText.T("Hiermit werden alle Workspaces, Freigaben und veröffentlichten HUD-Einträge von"));
                builder.AddContent(622, " ");
                builder.AddContent(623, organization.Name);
                builder.AddContent(624, " entfernt.");
                builder.CloseElement();
                builder.OpenElement(625, "button");
                builder.AddAttribute(626, "class", "button-danger");
                builder.AddAttribute(627, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteOrganization));
                AddIcon(builder, 628, "trash");
                builder.AddContent(630, UiText.T("Organisation löschen …"));
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (members.FirstOrDefault(m => m.Id == Cloud.Profile?.Id) is { } self)
            {
                builder.OpenElement(631, "section");
                builder.AddAttribute(632, "class", "form-section");
                builder.OpenElement(633, "h3");
                builder.AddContent(634, UiText.T("Organisation verlassen"));
                builder.CloseElement();
                builder.OpenElement(635, "p");
                builder.AddContent(636, UiText.T("Du verlierst damit den Zugriff auf die Workspaces dieser Organisation."));
                builder.CloseElement();
                builder.OpenElement(637, "button");
                builder.AddAttribute(638, "class", "button-danger");
                // Leaving uses the same RemoveMember path as removing someone else. RemoveMember
                // notices that the id is the user's own and closes the organization view.
                builder.AddAttribute(639, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveMember(self)));
                AddIcon(builder, 640, "logout");
                builder.AddContent(642, UiText.T("Organisation verlassen …"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Lists the workspaces of the given organization, taken from the session's workspace list by
    /// OrganizationId. The create form is offered only when the user can manage the organization.
    /// </summary>
    private void BuildWorkspaceList(RenderTreeBuilder builder, CloudOrganization organization, bool canManage)
    {
        builder.OpenElement(345, "div");
        builder.AddAttribute(346, "class", "cloud-section-heading");
        builder.OpenElement(347, "div");
        builder.OpenElement(348, "h3");
        builder.AddAttribute(349, "tabindex", "-1");
        builder.AddElementReferenceCapture(350, value => workspaceHeading = value);
        builder.AddContent(351, "Workspaces");
        builder.CloseElement();
        builder.OpenElement(352, "p");
        builder.AddContent(353, UiText.T("Gemeinsame Datenbereiche für diese Organisation."));
        builder.CloseElement();
        builder.CloseElement();
        if (canManage)
        {
            builder.OpenElement(354, "button");
            builder.AddAttribute(355, "class", creatingWorkspace ? "" : "primary");
            builder.AddAttribute(356, "aria-expanded", creatingWorkspace ? "true" : "false");
            builder.AddAttribute(357, "aria-controls", "new-workspace");
            builder.AddAttribute(358, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => creatingWorkspace = !creatingWorkspace));
            AddIcon(builder, 359, creatingWorkspace ? "x" : "plus");
            builder.AddContent(361, creatingWorkspace ? UiText.T("Schließen") : UiText.T("Workspace anlegen"));
            builder.CloseElement();
        }
        builder.CloseElement();

        if (creatingWorkspace)
        {
            builder.OpenElement(362, "section");
            builder.AddAttribute(363, "id", "new-workspace");
            builder.AddAttribute(364, "class", "form-section");
            builder.AddAttribute(365, "aria-label", UiText.T("Workspace anlegen"));
            builder.OpenElement(366, "div");
            builder.AddAttribute(367, "class", "cloud-form");
            builder.OpenElement(368, "label");
            builder.AddContent(369, UiText.T("Workspace-Name"));
            builder.OpenElement(370, "input");
            builder.AddAttribute(371, "maxlength", "100");
            builder.AddAttribute(372, "value", BindConverter.FormatValue(workspaceName));
            builder.AddAttribute(373, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string>(value => workspaceName = value), workspaceName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(374, "button");
            builder.AddAttribute(375, "class", "primary");
            builder.AddAttribute(376, "disabled", string.IsNullOrWhiteSpace(workspaceName));
            builder.AddAttribute(377, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateWorkspace));
            AddIcon(builder, 378, "check");
            builder.AddContent(380, UiText.T("Workspace erstellen"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<DataList<CloudWorkspace>>(381);
        // Items are filtered from Cloud.Workspaces on every render, so a workspace created by
        // CreateWorkspace appears once Load has refreshed the session.
        builder.AddComponentParameter(382, "Items", Cloud.Workspaces.Where(w => w.OrganizationId == organization.Id));
        builder.AddComponentParameter(383, "ItemKey", new Func<CloudWorkspace, object>(w => w.Id));
        builder.AddComponentParameter(384, "SearchText", new Func<CloudWorkspace, string>(w => w.Name));
        builder.AddComponentParameter(385, "Label", "Workspaces");
        builder.AddComponentParameter(386, "EmptyText", UiText.T("Noch keine Workspaces. Lege einen gemeinsamen Datenbereich an."));
        builder.AddComponentParameter(387, "ChildContent", (RenderFragment<CloudWorkspace>)(space => content =>
        {
            content.OpenElement(388, "div");
            content.AddAttribute(389, "class", "cast-list-heading");
            content.OpenElement(390, "div");
            content.OpenElement(391, "h3");
            content.AddContent(392, space.Name);
            content.CloseElement();
            content.OpenElement(393, "p");
            content.AddContent(394, UiText.T("Deine Rolle:"));
            content.AddContent(395, " ");
            content.AddContent(396, RoleName(space.Role));
            content.AddContent(397, space.Id == Sync.Current?.Id ? UiText.T(" · Aktuell ausgewählt") : "");
            content.CloseElement();
            content.CloseElement();
            // Only workspaces where the user's own role is Manager get a manage button.
            // LoadWorkspaceMembers checks the same role again.
            if (space.Role == "Manager")
            {
                content.OpenElement(398, "button");
                content.AddAttribute(399, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenWorkspace(space)));
                AddIcon(content, 400, "adjustments-horizontal");
                content.AddContent(402, UiText.T("Workspace verwalten"));
                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Member-rights view of one workspace. It shows an inline error, the member list once it is
    /// loaded, or nothing while neither is set; managers also get a delete section. The refresh
    /// button reloads only the member rights, through Run.
    /// </summary>
    private void BuildManagedWorkspace(RenderTreeBuilder builder, CloudWorkspace workspace)
    {
        builder.OpenElement(403, "button");
        builder.AddAttribute(404, "class", "text-action");
        builder.AddAttribute(405, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseWorkspace));
        AddIcon(builder, 406, "chevron-left");
        builder.AddContent(408, UiText.T("Alle Workspaces"));
        builder.CloseElement();
        builder.AddMarkupContent(409, "\n");
        builder.OpenElement(410, "div");
        builder.AddAttribute(411, "class", "cloud-section-heading organization-context");
        builder.OpenElement(412, "div");
        builder.OpenElement(413, "h3");
        builder.AddAttribute(414, "tabindex", "-1");
        builder.AddElementReferenceCapture(415, value => workspaceHeading = value);
        builder.AddContent(416, WorkspaceName(workspace));
        builder.CloseElement();
        builder.OpenElement(417, "p");
        builder.AddContent(418, UiText.T("Mitgliederrechte für diesen Workspace. Andere Workspaces bleiben unverändert."));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(419, "button");
        builder.AddAttribute(420, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Run(LoadWorkspaceMembers, UiText.T("Workspace-Rechte werden geladen …"))));
        AddIcon(builder, 421, "refresh");
        builder.AddContent(423, UiText.T("Rechte aktualisieren"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(424, "\n");
        builder.OpenElement(425, "p");
        builder.AddAttribute(426, "class", "support");
        builder.AddContent(427, UiText.T("Leser nutzen die Daten für ihren Cast. Bearbeiter pflegen Daten. Verwalter ändern zusätzlich Berechtigungen und HUD-Abos."));
        builder.CloseElement();

        // The error takes precedence over the list. Both come from LoadWorkspaceMembers, which
        // clears them at its start.
        if (workspaceMembersError != null)
        {
            builder.OpenElement(428, "p");
            builder.AddAttribute(429, "class", "operation-message is-error");
            builder.AddAttribute(430, "role", "alert");
            builder.AddContent(431, workspaceMembersError);
            builder.CloseElement();
        }
        else if (workspaceMembersLoaded)
        {
            builder.OpenComponent<DataList<CloudWorkspaceMember>>(432);
            builder.AddComponentParameter(433, "Items", (IEnumerable<CloudWorkspaceMember>)workspaceMembers);
            builder.AddComponentParameter(434, "ItemKey", new Func<CloudWorkspaceMember, object>(m => m.Id));
            builder.AddComponentParameter(435, "SearchText", new Func<CloudWorkspaceMember, string>(m => m.Email));
            builder.AddComponentParameter(436, "Label", UiText.T("Workspace-Mitglieder"));
            builder.AddComponentParameter(437, "EmptyText", UiText.T("Für diesen Workspace wurden keine Mitglieder zurückgegeben."));
            builder.AddComponentParameter(438, "ChildContent", (RenderFragment<CloudWorkspaceMember>)(workspaceMember => content =>
            {
                content.OpenElement(439, "div");
                content.AddAttribute(440, "class", "workspace-member-row");
                // Keying on id and revision recreates each row after every Run. A select that the
                // user changed but whose save failed therefore shows the stored role again,
                // instead of keeping the browser's selection.
                content.SetKey((workspaceMember.Id, permissionControlsRevision));
                content.OpenElement(441, "div");
                content.AddAttribute(442, "class", "organization-member-identity");
                content.OpenElement(443, "h3");
                content.AddContent(444, workspaceMember.Email);
                content.CloseElement();
                if (workspaceMember.Id == Cloud.Profile?.Id)
                {
                    content.OpenElement(445, "span");
                    content.AddAttribute(446, "class", "support");
                    content.AddContent(447, UiText.T("Du"));
                    content.CloseElement();
                }
                content.CloseElement();
                content.AddMarkupContent(448, "\n");
                content.OpenElement(449, "label");
                content.AddAttribute(450, "class", "organization-member-role");
                content.AddContent(451, UiText.T("Workspace-Rolle"));
                content.OpenElement(452, "select");
                content.AddAttribute(453, "value", workspaceMember.Role);
                // Inherited roles come from the organization role and cannot be edited here. The
                // selects are also locked when the user is no longer a Manager of this workspace.
                content.AddAttribute(454, "disabled", workspaceMember.Inherited || managedWorkspace!.Role != "Manager");
                content.AddAttribute(455, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => WorkspaceRole(workspaceMember, e.Value?.ToString() ?? workspaceMember.Role)));
                content.OpenElement(456, "option");
                content.AddAttribute(457, "value", "Reader");
                content.AddContent(458, UiText.T("Leser"));
                content.CloseElement();
                content.OpenElement(459, "option");
                content.AddAttribute(460, "value", "Editor");
                content.AddContent(461, UiText.T("Bearbeiter"));
                content.CloseElement();
                content.OpenElement(462, "option");
                content.AddAttribute(463, "value", "Manager");
                content.AddContent(464, UiText.T("Verwalter"));
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(465, "\n");
                content.OpenElement(466, "p");
                content.AddAttribute(467, "class", "support");
                content.AddContent(468, workspaceMember.Inherited
                    ? UiText.T("Durch die Organisationsrolle festgelegt")
                    : UiText.T("Gilt nur für diesen Workspace"));
                content.CloseElement();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        if (workspace.Role == "Manager")
        {
            // Deleting the workspace that is currently synchronized is blocked here and again in
            // DeleteWorkspace, because the user must switch first.
            var selected = workspace.Id == Sync.Current?.Id;
            builder.OpenElement(469, "details");
            builder.AddAttribute(470, "class", "cloud-disclosure");
            builder.OpenElement(471, "summary");
            builder.AddContent(472, UiText.T("Workspace entfernen"));
            builder.CloseElement();
            builder.OpenElement(473, "p");
            builder.AddContent(474, UiText.T("Alle Cloud-Daten und HUD-Freigaben dieses Workspaces werden gelöscht."));
            builder.CloseElement();
            builder.OpenElement(475, "button");
            builder.AddAttribute(476, "class", "button-danger");
            builder.AddAttribute(477, "disabled", selected);
            // managedWorkspace is the same object as the workspace parameter at render time. It is
            // read again when clicked, so a refresh in between passes the re-resolved instance.
            builder.AddAttribute(478, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteWorkspace(managedWorkspace!)));
            AddIcon(builder, 479, "trash");
            builder.AddContent(481, UiText.T("Workspace löschen …"));
            builder.CloseElement();
            if (selected)
            {
                builder.OpenElement(482, "p");
                builder.AddAttribute(483, "class", "support");
                builder.AddContent(484, UiText.T("Zum Löschen zuerst oben einen anderen Workspace auswählen."));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Member list of an organization. Managers get an add-member form, role selects and publisher
    /// checkboxes. Non-owner rows get removal, and the owner additionally gets ownership transfer.
    /// </summary>
    private void BuildMembers(RenderTreeBuilder builder, CloudOrganization organization, bool canManage)
    {
        builder.OpenElement(492, "div");
        builder.AddAttribute(493, "class", "cloud-section-heading");
        builder.OpenElement(494, "div");
        builder.OpenElement(495, "h3");
        builder.AddContent(496, UiText.T("Mitglieder"));
        builder.CloseElement();
        builder.OpenElement(497, "p");
        builder.AddContent(498, UiText.T("Organisationsrollen und Berechtigung zur HUD-Veröffentlichung."));
        builder.CloseElement();
        builder.CloseElement();
        if (canManage)
        {
            builder.OpenElement(499, "button");
            builder.AddAttribute(500, "class", addingMember ? "" : "primary");
            builder.AddAttribute(501, "aria-expanded", addingMember ? "true" : "false");
            builder.AddAttribute(502, "aria-controls", "new-member");
            builder.AddAttribute(503, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => addingMember = !addingMember));
            AddIcon(builder, 504, addingMember ? "x" : "plus");
            builder.AddContent(506, addingMember ? UiText.T("Schließen") : UiText.T("Mitglied hinzufügen"));
            builder.CloseElement();
        }
        builder.CloseElement();

        if (addingMember)
        {
            builder.OpenElement(507, "section");
            builder.AddAttribute(508, "id", "new-member");
            builder.AddAttribute(509, "class", "form-section");
            builder.AddAttribute(510, "aria-label", UiText.T("Mitglied hinzufügen"));
            builder.OpenElement(511, "div");
            builder.AddAttribute(512, "class", "cloud-form");
            builder.OpenElement(513, "label");
            builder.AddContent(514, UiText.T("E-Mail-Adresse"));
            builder.OpenElement(515, "input");
            builder.AddAttribute(516, "type", "email");
            builder.AddAttribute(517, "autocomplete", "email");
            builder.AddAttribute(518, "value", BindConverter.FormatValue(memberEmail));
            builder.AddAttribute(519, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string>(value => memberEmail = value), memberEmail));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(520, "button");
            builder.AddAttribute(521, "class", "primary");
            // ValidMemberEmail is evaluated on every render, so the button enables as soon as the
            // typed text is a plain address.
            builder.AddAttribute(522, "disabled", !ValidMemberEmail);
            builder.AddAttribute(523, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMember));
            AddIcon(builder, 524, "check");
            builder.AddContent(526, UiText.T("Mitglied hinzufügen"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(527, "p");
            builder.AddAttribute(528, "class", "support");
            builder.AddContent(529, UiText.T("Die Person benötigt bereits ein dorviDex-Konto mit bestätigter E-Mail-Adresse."));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<DataList<CloudMember>>(530);
        builder.AddComponentParameter(531, "Items", (IEnumerable<CloudMember>)members);
        builder.AddComponentParameter(532, "ItemKey", new Func<CloudMember, object>(m => m.Id));
        builder.AddComponentParameter(533, "SearchText", new Func<CloudMember, string>(m => m.Email));
        builder.AddComponentParameter(534, "Label", UiText.T("Mitglieder"));
        builder.AddComponentParameter(535, "ChildContent", (RenderFragment<CloudMember>)(member => content =>
        {
            var isSelf = member.Id == Cloud.Profile?.Id;
            content.OpenElement(536, "div");
            content.AddAttribute(537, "class", "organization-member-row");
            // Same revision-based key as the workspace rows, so a failed role or publisher change
            // shows the server state again after Run ends.
            content.SetKey((member.Id, permissionControlsRevision));
            content.OpenElement(538, "div");
            content.AddAttribute(539, "class", "organization-member-identity");
            content.OpenElement(540, "h3");
            content.AddContent(541, member.Email);
            content.CloseElement();
            if (isSelf)
            {
                content.OpenElement(542, "span");
                content.AddAttribute(543, "class", "support");
                content.AddContent(544, UiText.T("Du"));
                content.CloseElement();
            }
            content.CloseElement();
            content.AddMarkupContent(545, "\n");
            content.OpenElement(546, "label");
            content.AddAttribute(547, "class", "organization-member-role");
            content.AddContent(548, UiText.T("Organisationsrolle"));
            content.OpenElement(549, "select");
            content.AddAttribute(550, "value", member.Role);
            // The owner's role cannot be changed through the select. The "Owner" option is emitted
            // only for the owner row, so no one else can be made owner here; that happens only
            // through Transfer.
            content.AddAttribute(551, "disabled", !canManage || member.Role == "Owner");
            content.AddAttribute(552, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => MemberRole(member, e.Value?.ToString() ?? member.Role)));
            if (member.Role == "Owner")
            {
                content.OpenElement(553, "option");
                content.AddAttribute(554, "value", "Owner");
                content.AddContent(555, UiText.T("Eigentümer"));
                content.CloseElement();
            }
            content.OpenElement(556, "option");
            content.AddAttribute(557, "value", "Member");
            content.AddContent(558, UiText.T("Mitglied"));
            content.CloseElement();
            content.OpenElement(559, "option");
            content.AddAttribute(560, "value", "Administrator");
            content.AddContent(561, UiText.T("Administrator"));
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(562, "\n");
            content.OpenElement(563, "label");
            content.AddAttribute(564, "class", "organization-member-publisher");
            content.OpenElement(565, "input");
            content.AddAttribute(566, "type", "checkbox");
            content.AddAttribute(567, "checked", member.Publisher);
            // && binds tighter than ||, so the checkbox is disabled for non-managers, and for the
            // owner's row unless it is the user's own. An owner can therefore change their own
            // publisher flag.
            content.AddAttribute(568, "disabled", !canManage || member.Role == "Owner" && !isSelf);
            content.AddAttribute(569, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => MemberPublisher(member, e.Value is true)));
            content.CloseElement();
            content.AddContent(570, UiText.T("HUDs veröffentlichen"));
            content.CloseElement();
            // Removal is offered for non-owner rows to managers, and to the member themselves so
            // they can leave. Ownership transfer inside it is offered only when the user is the
            // owner.
            if (member.Role != "Owner" && (canManage || isSelf))
            {
                content.OpenElement(571, "details");
                content.AddAttribute(572, "class", "member-actions");
                content.OpenElement(573, "summary");
                content.AddContent(574, UiText.T("Weitere Aktionen"));
                content.CloseElement();
                content.OpenElement(575, "div");
                content.AddAttribute(576, "class", "actions");
                content.OpenElement(577, "button");
                content.AddAttribute(578, "class", "button-danger");
                content.AddAttribute(579, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveMember(member)));
                AddIcon(content, 580, "ban");
                content.AddContent(582, UiText.T("Mitgliedschaft beenden …"));
                content.CloseElement();
                if (organization.Role == "Owner")
                {
                    content.OpenElement(583, "button");
                    content.AddAttribute(584, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Transfer(member)));
                    AddIcon(content, 585, "shield-check");
                    content.AddContent(587, UiText.T("Eigentum übertragen …"));
                    content.CloseElement();
                }
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Account tab: email, login status and current workspace, plus sign-out, which also closes the
    /// application.
    /// </summary>
    private void BuildAccountPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(644, "section");
        AddPanel(builder, 645, "cloud-panel-account", "cloud-tab-account", tab != "Konto");
        if (tab == "Konto")
        {
            builder.OpenElement(650, "div");
            builder.AddAttribute(651, "class", "cloud-account-grid");
            builder.OpenElement(652, "section");
            builder.AddAttribute(653, "class", "cloud-account-summary");
            builder.OpenElement(654, "h2");
            builder.AddContent(655, UiText.T("Dein Konto"));
            builder.CloseElement();
            builder.OpenElement(656, "dl");
            builder.AddAttribute(657, "class", "cloud-account-facts");
            builder.OpenElement(658, "div");
            builder.OpenElement(659, "dt");
            builder.AddContent(660, UiText.T("E-Mail-Adresse"));
            builder.CloseElement();
            builder.OpenElement(661, "dd");
            // The email comes from the session profile and is empty when no profile is loaded.
            builder.AddContent(662, Cloud.Profile?.Email);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(663, "div");
            builder.OpenElement(664, "dt");
            builder.AddContent(665, UiText.T("Anmeldung"));
            builder.CloseElement();
            builder.OpenElement(666, "dd");
            builder.AddContent(667, Cloud.Status);
            builder.CloseElement();
            builder.CloseElement();
            if (Sync.Current is { } current)
            {
                builder.OpenElement(668, "div");
                builder.OpenElement(669, "dt");
                builder.AddContent(670, UiText.T("Aktueller Workspace"));
                builder.CloseElement();
                builder.OpenElement(671, "dd");
                builder.AddContent(672, WorkspaceName(current));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(673, "\n");
            builder.OpenElement(674, "section");
            builder.AddAttribute(675, "class", "cloud-account-session");
            builder.OpenElement(676, "h3");
            builder.AddContent(677, UiText.T("Abmelden"));
            builder.CloseElement();
            builder.OpenElement(678, "p");
            builder.AddContent(679, UiText.T("Beim Abmelden wird dorviDex geschlossen. Beende vorher deine laufenden HUD-Ausgaben."));
            builder.CloseElement();
            builder.OpenElement(680, "button");
            builder.AddAttribute(681, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOut));
            AddIcon(builder, 682, "logout");
            builder.AddContent(684, UiText.T("Abmelden und dorviDex schließen …"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Staff area with two sub-tabs whose labels carry counts taken from the arrays that Load
    /// fetched. The counts therefore match the last successful refresh, and Review also lowers the
    /// release count locally.
    /// </summary>
    private void BuildStaffPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(685, "section");
        AddPanel(builder, 686, "cloud-panel-staff", "cloud-tab-staff", tab != "Staff");
        if (tab == "Staff")
        {
            builder.OpenElement(691, "nav");
            builder.AddAttribute(692, "class", "view-tabs");
            builder.AddAttribute(693, "role", "tablist");
            builder.AddAttribute(694, "aria-label", UiText.T("Staff-Aufgaben"));
            builder.OpenElement(695, "button");
            AddTab(builder, 696, "staff-tab-accounts", "staff-panel-accounts", staffTab == "accounts");
            builder.AddAttribute(701, "class", staffTab == "accounts" ? "active" : "");
            builder.AddAttribute(702, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => staffTab = "accounts"));
            AddIcon(builder, 703, "users");
            builder.AddContent(705, UiText.T("Konten"));
            builder.AddContent(706, " (");
            builder.AddContent(707, accounts.Length);
            builder.AddContent(708, ")");
            builder.CloseElement();
            builder.OpenElement(709, "button");
            AddTab(builder, 710, "staff-tab-releases", "staff-panel-releases", staffTab == "releases");
            builder.AddAttribute(715, "class", staffTab == "releases" ? "active" : "");
            builder.AddAttribute(716, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => staffTab = "releases"));
            AddIcon(builder, 717, "shield-check");
            builder.AddContent(719, UiText.T("HUD-Prüfung"));
            builder.AddContent(720, " (");
            builder.AddContent(721, pending.Length);
            builder.AddContent(722, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(723, "\n");

            builder.OpenElement(724, "section");
            AddPanel(builder, 725, "staff-panel-accounts", "staff-tab-accounts", staffTab != "accounts");
            if (staffTab == "accounts")
            {
                BuildAccounts(builder);
            }
            builder.CloseElement();
            builder.AddMarkupContent(793, "\n");

            builder.OpenElement(794, "section");
            AddPanel(builder, 795, "staff-panel-releases", "staff-tab-releases", staffTab != "releases");
            if (staffTab == "releases")
            {
                BuildReleases(builder);
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Staff account list with filters from AccountFilters. Each row shows the confirmation, lock,
    /// staff and trusted-creator state, and the actions that fit that state.
    /// </summary>
    private void BuildAccounts(RenderTreeBuilder builder)
    {
        builder.OpenElement(730, "h2");
        builder.AddContent(731, UiText.T("Konten"));
        builder.CloseElement();
        builder.AddMarkupContent(732, "\n");
        builder.OpenElement(733, "p");
        builder.AddAttribute(734, "class", "support");
        builder.AddContent(735, UiText.T("Bestätigte Konten können dorviDex direkt nutzen. Hier verwaltest du Sperren und Staff-Rechte."));
        builder.CloseElement();
        builder.AddMarkupContent(736, "\n");
        builder.OpenElement(737, "p");
        builder.AddAttribute(738, "class", "support");
        builder.AddContent(739, UiText.T("Vertrauenswürdige Creator veröffentlichen neue HUD-Uploads ohne einzelne Staff-Prüfung. Publisher-Rechte bleiben erforderlich. Bereits vorhandene Uploads behalten ihren Prüfstatus."));
        builder.CloseElement();
        builder.AddMarkupContent(740, "\n");
        builder.OpenComponent<DataList<CloudAccount>>(741);
        builder.AddComponentParameter(742, "Items", (IEnumerable<CloudAccount>)accounts);
        builder.AddComponentParameter(743, "ItemKey", new Func<CloudAccount, object>(u => u.Id));
        builder.AddComponentParameter(744, "SearchText", new Func<CloudAccount, string>(u => u.Email));
        builder.AddComponentParameter(745, "Filters", AccountFilters);
        builder.AddComponentParameter(746, "Label", UiText.T("Konten"));
        builder.AddComponentParameter(747, "EmptyText", UiText.T("Keine Konten vorhanden."));
        builder.AddComponentParameter(748, "ChildContent", (RenderFragment<CloudAccount>)(user => content =>
        {
            content.OpenElement(749, "div");
            content.AddAttribute(750, "class", "staff-account-row");
            content.OpenElement(751, "div");
            content.OpenElement(752, "h3");
            content.AddContent(753, user.Email);
            content.CloseElement();
            content.OpenElement(754, "p");
            content.AddContent(755, UiText.T("E-Mail"));
            content.AddContent(756, " ");
            content.AddContent(757, user.EmailConfirmed ? UiText.T("bestätigt") : UiText.T("unbestätigt"));
            content.AddMarkupContent(758, " · ");
            content.AddContent(759, user.Suspended
                ? UiText.T("Gesperrt")
                : user.EmailConfirmed ? UiText.T("Bereit") : UiText.T("E-Mail-Bestätigung ausstehend"));
            content.AddContent(760, user.Staff ? " · Staff" : "");
            content.AddContent(761, user.TrustedCreator ? " · " + UiText.T("Vertrauenswürdiger Creator") : "");
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(762, "\n");
            content.OpenElement(763, "div");
            content.AddAttribute(764, "class", "actions");
            // Trust can be granted only to confirmed, unsuspended accounts. An account that is
            // already trusted always gets the button, so trust can be revoked even after a
            // suspension.
            if (user.TrustedCreator || user.EmailConfirmed && !user.Suspended)
            {
                content.OpenElement(765, "button");
                content.AddAttribute(766, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CreatorTrust(user)));
                AddIcon(content, 767, "shield-check");
                content.AddContent(769, user.TrustedCreator ? UiText.T("Creator-Vertrauen entziehen …") : UiText.T("Creator vertrauen …"));
                content.CloseElement();
            }
            // Only non-staff accounts can be unlocked here; suspension below is likewise offered
            // only for non-staff accounts.
            if (!user.Staff && user.Suspended)
            {
                content.OpenElement(770, "button");
                content.AddAttribute(771, "class", "primary");
                content.AddAttribute(772, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Account(user, false)));
                AddIcon(content, 773, "check");
                content.AddContent(775, UiText.T("Entsperren"));
                content.CloseElement();
            }
            var canSuspend = !user.Staff && !user.Suspended;
            // Staff rights cannot be changed on the user's own account, or on unconfirmed or
            // suspended accounts.
            var canChangeStaff = user.Id != Cloud.Profile?.Id && user.EmailConfirmed && !user.Suspended;
            if (canSuspend || canChangeStaff)
            {
                content.OpenElement(776, "details");
                content.AddAttribute(777, "class", "member-actions");
                content.OpenElement(778, "summary");
                content.AddContent(779, UiText.T("Weitere Aktionen"));
                content.CloseElement();
                content.OpenElement(780, "div");
                content.AddAttribute(781, "class", "actions");
                if (canSuspend)
                {
                    content.OpenElement(782, "button");
                    content.AddAttribute(783, "class", "button-danger");
                    content.AddAttribute(784, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Account(user, true)));
                    AddIcon(content, 785, "ban");
                    content.AddContent(787, UiText.T("Konto sperren …"));
                    content.CloseElement();
                }
                if (canChangeStaff)
                {
                    content.OpenElement(788, "button");
                    content.AddAttribute(789, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StaffRole(user)));
                    AddIcon(content, 790, "shield-check");
                    content.AddContent(792, user.Staff ? UiText.T("Staff-Recht entfernen …") : UiText.T("Staff-Recht vergeben …"));
                    content.CloseElement();
                }
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Pending HUD releases for staff review. Each release can be downloaded and hash-checked,
    /// approved with an optional note, or rejected with a required note.
    /// </summary>
    private void BuildReleases(RenderTreeBuilder builder)
    {
        builder.OpenElement(800, "h2");
        builder.AddContent(801, UiText.T("HUD-Prüfung"));
        builder.CloseElement();
        builder.AddMarkupContent(802, "\n");
        builder.OpenElement(803, "p");
        builder.AddAttribute(804, "class", "support");
        builder.AddContent(805, UiText.T("Paket herunterladen und prüfen, dann freigeben oder mit einer Begründung ablehnen."));
        builder.CloseElement();
        if (reviewSavedPath != null)
        {
            builder.OpenElement(806, "div");
            builder.AddAttribute(807, "class", "actions");
            builder.OpenElement(808, "button");
            builder.AddAttribute(809, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenReviewFolder));
            AddIcon(builder, 810, "external-link");
            builder.AddContent(812, UiText.T("Speicherordner öffnen"));
            builder.CloseElement();
            builder.OpenElement(813, "span");
            builder.AddAttribute(814, "class", "support");
            builder.AddContent(815, UiText.T("Zuletzt gespeichert:"));
            builder.AddContent(816, " ");
            // Only the file name of the last saved package is shown. The folder button opens its
            // directory.
            builder.AddContent(817, Path.GetFileName(reviewSavedPath));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<DataList<CloudRelease>>(818);
        builder.AddComponentParameter(819, "Items", (IEnumerable<CloudRelease>)pending);
        builder.AddComponentParameter(820, "ItemKey", new Func<CloudRelease, object>(r => r.Id));
        builder.AddComponentParameter(821, "SearchText", new Func<CloudRelease, string>(r =>
            (huds.FirstOrDefault(h => h.Id == r.HudId)?.Name ?? r.HudId.ToString()) + " " + r.Version));
        builder.AddComponentParameter(822, "Label", "Uploads");
        builder.AddComponentParameter(823, "EmptyText", UiText.T("Alle Uploads sind geprüft. Aktuell wartet kein HUD auf Freigabe."));
        builder.AddComponentParameter(824, "ChildContent", (RenderFragment<CloudRelease>)(release => content =>
        {
            // Ids derived from the release id keep the aria-labelledby and aria-describedby links
            // unique across rows.
            var titleId = $"review-title-{release.Id}";
            var helpId = $"review-help-{release.Id}";
            content.OpenElement(825, "article");
            content.AddAttribute(826, "class", "staff-review");
            content.AddAttribute(827, "aria-labelledby", titleId);
            content.OpenElement(828, "h3");
            content.AddAttribute(829, "id", titleId);
            content.AddContent(830, huds.FirstOrDefault(h => h.Id == release.HudId)?.Name ?? "HUD-Paket");
            content.AddMarkupContent(831, " · ");
            content.AddContent(832, release.Version);
            content.CloseElement();
            content.AddMarkupContent(833, "\n");
            content.OpenElement(834, "div");
            content.AddAttribute(835, "class", "staff-review-body");
            content.OpenElement(836, "div");
            content.OpenElement(837, "label");
            content.AddContent(838, UiText.T("Prüfvermerk (bei Freigabe optional)"));
            content.OpenElement(839, "textarea");
            content.AddAttribute(840, "value", ReviewNote(release.Id));
            content.AddAttribute(841, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => reviewNotes[release.Id] = e.Value?.ToString() ?? string.Empty));
            content.AddAttribute(842, "rows", "2");
            content.AddAttribute(843, "maxlength", "2000");
            content.AddAttribute(844, "aria-describedby", helpId);
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(845, "\n");
            content.OpenElement(846, "p");
            content.AddAttribute(847, "class", "support");
            content.AddAttribute(848, "id", helpId);
            content.AddContent(849, UiText.T("Für eine Ablehnung ist eine Begründung erforderlich."));
            content.CloseElement();
            content.CloseElement();
            content.OpenElement(850, "div");
            content.AddAttribute(851, "class", "staff-review-actions");
            content.OpenElement(852, "button");
            content.AddAttribute(853, "class", "primary");
            content.AddAttribute(854, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReviewDownload(release)));
            AddIcon(content, 855, "download");
            content.AddContent(857, UiText.T("Paket zur Prüfung speichern"));
            content.CloseElement();
            content.OpenElement(858, "div");
            content.AddAttribute(859, "class", "actions");
            content.OpenElement(860, "button");
            content.AddAttribute(861, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Review(release, true)));
            AddIcon(content, 862, "check");
            content.AddContent(864, UiText.T("Freigeben"));
            content.CloseElement();
            content.OpenElement(865, "button");
            content.AddAttribute(866, "class", "button-danger");
            // Rejecting needs a non-blank note. Review enforces the same rule after trimming.
            content.AddAttribute(867, "disabled", string.IsNullOrWhiteSpace(ReviewNote(release.Id)));
            content.AddAttribute(868, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Review(release, false)));
            AddIcon(content, 869, "ban");
            content.AddContent(871, UiText.T("Ablehnen"));
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(872, "\n");
            content.OpenElement(873, "details");
            content.AddAttribute(874, "class", "cloud-disclosure");
            content.OpenElement(875, "summary");
            content.AddContent(876, UiText.T("Paketdetails"));
            content.CloseElement();
            content.OpenElement(877, "dl");
            content.AddAttribute(878, "class", "cloud-account-facts");
            content.OpenElement(879, "div");
            content.AddMarkupContent(880, "<dt>HUD-ID</dt>");
            content.OpenElement(881, "dd");
            content.AddContent(882, release.HudId);
            content.CloseElement();
            content.CloseElement();
            content.OpenElement(883, "div");
            content.AddMarkupContent(884, "<dt>SHA256</dt>");
            content.OpenElement(885, "dd");
            content.AddContent(886, release.Hash);
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits the icon component and uses two sequence numbers, sequence and sequence + 1. Callers
    /// therefore skip one number after each call.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenComponent<DorvidexIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds the tab role attributes and uses five sequence numbers. Only the selected tab has
    /// tabindex 0, so keyboard focus lands on the active tab.
    /// </summary>
    private static void AddTab(RenderTreeBuilder builder, int sequence, string id, string panel, bool selected)
    {
        builder.AddAttribute(sequence, "id", id);
        builder.AddAttribute(sequence + 1, "role", "tab");
        builder.AddAttribute(sequence + 2, "aria-controls", panel);
        builder.AddAttribute(sequence + 3, "tabindex", selected ? 0 : -1);
        builder.AddAttribute(sequence + 4, "aria-selected", selected ? "true" : "false");
    }

    /// <summary>
    /// Adds the tabpanel attributes and uses five sequence numbers. Inactive panels are hidden
    /// rather than removed, so every tab's aria-controls target always exists.
    /// </summary>
    private static void AddPanel(RenderTreeBuilder builder, int sequence, string id, string tabId, bool hidden)
    {
        builder.AddAttribute(sequence, "id", id);
        builder.AddAttribute(sequence + 1, "role", "tabpanel");
        builder.AddAttribute(sequence + 2, "aria-labelledby", tabId);
        builder.AddAttribute(sequence + 3, "tabindex", "0");
        builder.AddAttribute(sequence + 4, "hidden", hidden);
    }

    /// <summary>
    /// Moves focus to the heading named by focusTarget after a render. It waits until no operation
    /// is busy and clears the target before awaiting, so the focus is attempted once.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (focusTarget == null || busy || disposed)
        {
            return;
        }

        var target = focusTarget;
        focusTarget = null;
        // Targets that no longer make sense are dropped. This covers any other top-level tab, and
        // the "workspace" target when no organization is open or another sub-tab is active.
        if (tab != "Organisationen" ||
            (target == "workspace" && (selectedOrg == null || orgTab != "workspaces")))
        {
            return;
        }
        try
        {
            // The element reference comes from the most recent render of the heading. A failed
            // focus is not reported, because it is only a convenience.
            await (target == "workspace" ? workspaceHeading : organizationHeading).FocusAsync();
        }
        catch (JSDisconnectedException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException) when (disposed)
        {
        }
    }

    /// <summary>
    /// Maps the two array tabs to id suffixes; every value other than "Abgleich" becomes
    /// "organizations".
    /// </summary>
    private static string CloudAreaId(string area)
        => area == "Abgleich" ? "workspace" : "organizations";

    /// <summary>
    /// Set by Run from the operation label. It marks operations whose result is read from the Sync
    /// state, and it chooses which progress bar is shown.
    /// </summary>
    private bool ManualSyncOperation { get; set; }
    /// <summary>
    /// Valid only when the trimmed input parses as a mail address and the parsed address equals the
    /// whole trimmed input. So display-name forms, such as a name followed by an address in angle
    /// brackets, are rejected.
    /// </summary>
    private bool ValidMemberEmail =>
        MailAddress.TryCreate(memberEmail.Trim(), out var parsed) && parsed.Address == memberEmail.Trim();

    /// <summary>
    /// Builds a display name. Personal workspaces get a suffix; organization workspaces become "Org
    /// - Space", for example "Alpha - Main". If the organization is not in the session list, only
    /// the workspace name is used.
    /// </summary>
    private string WorkspaceName(CloudWorkspace space)
    {
        if (space.Personal)
        {
            return space.Name + UiText.T(" · Persönlich");
        }
        var organization = Cloud.Organizations
            .FirstOrDefault(value => value.Id == space.OrganizationId);
        return organization is null
            ? space.Name
            : organization.Name + " - " + space.Name;
    }

    /// <summary>
    /// Returns the stored note, or an empty string when the release has none yet.
    /// </summary>
    private string ReviewNote(Guid id) => reviewNotes.GetValueOrDefault(id, "");

    /// <summary>
    /// Subscribes to sync change and progress events before the first load, so updates during that
    /// load already re-render. Dispose removes both handlers.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        Sync.Changed += Updated;
        Sync.ProgressChanged += Updated;
        return Reload();
    }

    /// <summary>
    /// Applies tab requests from the parent once per new value. If both counters changed at the
    /// same time, the account tab wins because it is applied second.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (WorkspaceRequest > 0 && WorkspaceRequest != consumedWorkspaceRequest)
        {
            consumedWorkspaceRequest = WorkspaceRequest;
            tab = "Abgleich";
        }
        if (AccountRequest > 0 && AccountRequest != consumedAccountRequest)
        {
            consumedAccountRequest = AccountRequest;
            tab = "Konto";
        }
    }

    /// <summary>
    /// Sync events may be raised outside the renderer's context, so the re-render is marshalled
    /// with InvokeAsync and not awaited.
    /// </summary>
    private void Updated() => _ = InvokeAsync(StateHasChanged);
    /// <summary>
    /// Marks the component as disposed, drops pending focus, unsubscribes from Sync, and cancels a
    /// running review download.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        focusTarget = null;
        Sync.Changed -= Updated;
        Sync.ProgressChanged -= Updated;
        downloadCancellation?.Cancel();
    }

    /// <summary>
    /// Runs one operation with shared busy, progress and message handling. A call made while busy
    /// returns at once without doing anything. The action may set message itself; the success text
    /// applies only to non-sync operations, and a manual sync takes its message from Sync.Status.
    /// </summary>
    private async Task Run(Func<Task> action, string label = "Änderung wird gespeichert …", string? success = null)
    {
        if (busy)
        {
            return;
        }
        busy = true;
        failed = false;
        downloadCancelled = false;
        message = null;
        noticeKind = "success";
        // The label is translated here, so callers may pass either a raw label or one that is
        // already translated.
        operationLabel = UiText.T(label);
        downloaded = 0;
        downloadSize = null;
        // A manual sync is recognised by its label, compared both raw and translated, because
        // callers pass UiText.T results. Copy uses a different label and is not counted, even
        // though it syncs.
        ManualSyncOperation = label
            is "Workspace wird synchronisiert …" or "Cloud-Änderungen werden übernommen …"
            || label == UiText.T("Workspace wird synchronisiert …") || label == UiText.T("Cloud-Änderungen werden übernommen …");
        try
        {
            await action();
            if (ManualSyncOperation)
            {
                failed = Sync.HasError;
                // After a manual sync, the toast shows success only when no conflicts remain and
                // no remote changes are waiting; otherwise it shows a warning.
                noticeKind = Sync.Conflicts.Length == 0 && !Sync.PendingRemote ? "success" : "warning";
                message = Sync.Status;
            }
            else if (success is not null)
            {
                message = success;
            }
        }
        catch (OperationCanceledException) when (downloadCancelled)
        {
            message = UiText.T("Download abgebrochen. Es wurde keine unvollständige Datei gespeichert.");
        }
        catch (OperationCanceledException)
        {
            failed = true;
            message = UiText.T("Der Onlinedienst hat nicht rechtzeitig geantwortet. Bitte die Verbindung prüfen und erneut versuchen.");
        }
        catch (Exception exception)
        {
            failed = true;
            // Any other exception becomes a failure toast with its message, including those thrown
            // on purpose to report validation problems.
            message = exception.Message;
        }
        finally
        {
            busy = false;
            // Runs on every path, including the early return after a declined confirmation. This
            // bumps the row keys so that edited controls show the stored values again.
            permissionControlsRevision++;
        }
    }
    /// <summary>
    /// Full refresh of the session and the open views, with its own loading label.
    /// </summary>
    private Task Reload() => Run(Load, UiText.T("Kontodaten werden geladen …"));
    /// <summary>
    /// Translates known role keys for display; any unknown role is shown unchanged.
    /// </summary>
    private static string RoleName(string role) => role switch
    {
        "Owner" => UiText.T("Eigentümer"),
        "Administrator" => "Administrator",
        "Member" => UiText.T("Mitglied"),
        "Manager" => UiText.T("Verwalter"),
        "Editor" => UiText.T("Bearbeiter"),
        "Reader" => UiText.T("Leser"),
        _ => role
    };

    /// <summary>
    /// Labels for the data field keys shown in sync conflicts; unknown keys are shown unchanged.
    /// </summary>
    private static string FieldName(string key) => key switch
    {
        "name" => "Name",
        "shortName" => UiText.T("Kürzel"),
        "logo" => "Logo",
        "avatar" => UiText.T("Spielerbild"),
        "teamA" => "Team A",
        "teamB" => "Team B",
        "teamId" => "Team",
        "steamId" => "Steam-ID",
        "mapId" => "Map",
        "mapIds" => UiText.T("Map-Reihenfolge"),
        "mapResults" => UiText.T("Map-Ergebnisse"),
        "vetos" => "Pick/Ban",
        "scoreA" => UiText.T("Punkte Team A"),
        "scoreB" => UiText.T("Punkte Team B"),
        "status" => "Status",
        "bestOf" => "Format",
        "sponsors" => UiText.T("Sponsoren"),
        "image" => UiText.T("Bild"),
        "content" => UiText.T("Inhalt"),
        "competitionId" => UiText.T("Wettbewerb"),
        "seasonId" => "Season",
        "competitionSectionId" => UiText.T("Wettbewerbsbereich"),
        "mapPoolId" => UiText.T("Mappool"),
        "competitionRound" => UiText.T("Runde"),
        "winsA" => UiText.T("Mapsiege Team A"),
        "winsB" => UiText.T("Mapsiege Team B"),
        "isCoach" => "Coach",
        _ => key
    };

    /// <summary>
    /// Formats JSON sync data for the comparison view. Objects become "Label: value" lines without
    /// their id; arrays become one line per element; scalars are shown as the name of a local
    /// library entry with that id, or as yes/no, or as their text.
    /// </summary>
    private string Describe(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node is null)
        {
            return UiText.T("Nicht vorhanden");
        }
        if (node is System.Text.Json.Nodes.JsonObject values)
        {
            return string.Join(Environment.NewLine, values
                .Where(pair => pair.Key != "id")
                .Select(pair => FieldName(pair.Key) + ": " + Describe(pair.Value)));
        }
        if (node is System.Text.Json.Nodes.JsonArray array)
        {
            return string.Join(Environment.NewLine,
                array.Select(Describe));
        }
        var text = node.ToString();
        // The library is loaded again for every scalar value. The six collections are searched in
        // a fixed order, and the first entry whose id equals the text supplies the name.
        var library = Library.Load();
        var label = library.Teams.Find(value => value.Id == text)?.Name
            ?? library.Maps.Find(value => value.Id == text)?.Name
            ?? library.Competitions.Find(value => value.Id == text)?.Name
            ?? library.Seasons.Find(value => value.Id == text)?.Name
            ?? library.CompetitionSections.Find(value => value.Id == text)?.Name
            ?? library.MapPools.Find(value => value.Id == text)?.Name;
        if (label is not null)
        {
            return label;
        }
        return text switch
        {
            "true" => UiText.T("Ja"),
            "false" => UiText.T("Nein"),
            "" => UiText.T("Nicht gesetzt"),
            _ => text
        };
    }

    /// <summary>
    /// Sign-out runs as one Run operation. Open HUD outputs are checked before the confirmation,
    /// and again after each await, because outputs may have been started in the meantime. A failed
    /// check throws, and Run shows it as an error.
    /// </summary>
    private Task SignOut() => Run(async () =>
    {
        EnsureOutputsClosed();
        if (!await Confirm(UiText.T("Abmelden und dorviDex schließen?"),
            UiText.T("Beim nächsten Start musst du dich erneut anmelden.")))
        {
            return;
        }
        var exiting = false;
        try
        {
            // Tells the parent that the session is ending before editors are closed. The finally
            // block below takes it back unless the application really quits.
            await EndingSessionChanged.InvokeAsync(true);
            EnsureOutputsClosed();
            // A false result from closing the editors stops the sign-out without quitting.
            if (!await Editors.CloseAllAsync())
            {
                return;
            }
            EnsureOutputsClosed();
            // The runtime is disposed before the stored login is forgotten and the application
            // quits. exiting is set only after Quit returns, so the parent is not told to resume.
            await Runtime.DisposeAsync();
            Cloud.ForgetLogin();
            Application.Current!.Quit();
            exiting = true;
        }
        finally
        {
            if (!exiting)
            {
                await EndingSessionChanged.InvokeAsync(false);
            }
        }
    }, "Änderung wird gespeichert …");

    /// <summary>
    /// Throws when any HUD is connected to the runtime or the desktop overlay is running. The
    /// thrown message is shown by Run as a failure.
    /// </summary>
    private void EnsureOutputsClosed()
    {
        if (Runtime.ConnectedHuds > 0 || Overlay.Running)
        {
            throw new InvalidOperationException(UiText.T("Vor dem Abmelden bitte die laufenden HUD-Ausgaben schließen."));
        }
    }
    /// <summary>
    /// Forces a session refresh, then re-resolves the open organization and workspace by id against
    /// the fresh lists. Their member lists are reloaded only if they still exist. Staff data is
    /// fetched only for staff profiles, as three requests one after another.
    /// </summary>
    private async Task Load()
    {
        await Cloud.Refresh(force: true);
        orgs = Cloud.Organizations;
        if (selectedOrg is not null)
        {
            var organizationId = selectedOrg.Id;
            // If the organization is no longer returned, for example after it was deleted or left,
            // the detail view falls back to the list and the managed workspace is cleared.
            selectedOrg = orgs.FirstOrDefault(o => o.Id == organizationId);
            if (selectedOrg is not null)
            {
                await LoadMembers();
                if (managedWorkspace is not null)
                {
                    var workspaceId = managedWorkspace.Id;
                    managedWorkspace = Cloud.Workspaces.FirstOrDefault(w => w.Id == workspaceId);
                    if (managedWorkspace is not null)
                    {
                        await LoadWorkspaceMembers();
                    }
                }
            }
            else
            {
                managedWorkspace = null;
            }
        }
        if (Cloud.Profile?.Staff == true)
        {
            huds = await Cloud.Api.Get<CloudHud[]>("huds");
            accounts = await Cloud.Api.Get<CloudAccount[]>("staff/users");
            pending = await Cloud.Api.Get<CloudRelease[]>("staff/releases");
        }
    }
    /// <summary>
    /// Creates the organization with the trimmed name, then clears and closes the form and reloads.
    /// The new organization comes from Load, not from the returned value.
    /// </summary>
    private Task CreateOrg() => Run(async () =>
    {
        await Cloud.Api.Write<CloudOrganization>(HttpMethod.Post, "organizations", new CreateNamed(orgName.Trim()));
        orgName = "";
        creatingOrganization = false;
        await Load();
    }, UiText.T("Organisation wird erstellt …"), UiText.T("Organisation erstellt. Öffne sie, um Workspaces und Mitglieder hinzuzufügen."));
    /// <summary>
    /// Copies the current workspace's data to the chosen target. It first synchronizes the source,
    /// then refuses if the current workspace changed during that sync, if the sync reported an
    /// error, or if conflicts remain, so that the server copies a fully synchronized source.
    /// </summary>
    private Task Copy() => Run(async () =>
    {
        if (copyTarget == Guid.Empty || Sync.Current is null)
        {
            throw new InvalidOperationException(UiText.T("Quell- und Ziel-Workspace auswählen."));
        }
        // Source and target are captured before the sync, because the sync may switch Sync.Current
        // and the user may change the selection.
        var sourceId = Sync.Current.Id;
        var targetId = copyTarget;
        await Sync.Synchronize(false, false);
        if (Sync.Current is not { } synchronized || synchronized.Id != sourceId)
        {
            throw new InvalidOperationException(UiText.T("Der Workspace wurde während der Vorbereitung gewechselt. Bitte die Kopie im gewünschten Workspace erneut starten."));
        }
        if (Sync.HasError)
        {
            throw new InvalidOperationException(UiText.T("Der Quell-Workspace konnte noch nicht vollständig synchronisiert werden. Bitte den Abgleich erfolgreich abschließen und dann erneut kopieren."));
        }
        if (Sync.Conflicts.Length > 0)
        {
            throw new InvalidOperationException(UiText.T("Vor dem Kopieren bitte die angezeigten Synchronisierungskonflikte auflösen."));
        }
        await Cloud.Api.Change(HttpMethod.Post, $"workspaces/{sourceId}/copy",
            new CopyWorkspace(targetId));
        // The success text is set inside the action because no success text is passed to Run.
        message = UiText.T("Daten und Medien kopiert. Beide Bestände bleiben unabhängig.");
    }, UiText.T("Workspace-Daten und Medien werden kopiert …"));

    /// <summary>
    /// Shows a native confirm dialog on the first application window. The result is true when the
    /// confirm button is chosen.
    /// </summary>
    private Task<bool> Confirm(string title, string text) =>
        Application.Current!.Windows[0].Page!.DisplayAlertAsync(title, text, UiText.T("Bestätigen"), UiText.T("Abbrechen"));

    /// <summary>
    /// Removes a member after confirmation. If that member is the user, the organization view is
    /// closed before Load, so Load does not try to reload an organization the user has just left.
    /// </summary>
    private Task RemoveMember(CloudMember member) => Run(async () =>
    {
        if (!await Confirm(UiText.T("Mitgliedschaft beenden?"), UiText.F("{0} verliert Zugriff auf die Organisations-Workspaces.", member.Email))) return;
        await Cloud.Api.Change(HttpMethod.Delete, $"organizations/{selectedOrg!.Id}/members/{member.Id}");
        if (member.Id == Cloud.Profile?.Id)
        {
            CloseOrg();
        }
        await Load();
        message = UiText.T("Mitgliedschaft beendet.");
    });

    /// <summary>
    /// Transfers ownership to the given member after confirmation, then returns to the organization
    /// list and reloads, so the changed roles are read fresh on reopening.
    /// </summary>
    private Task Transfer(CloudMember member) => Run(async () =>
    {
        if (!await Confirm(UiText.T("Eigentum übertragen?"),
            member.Email + UiText.T(" wird Eigentümer. Du bleibst Administrator."))) return;
        await Cloud.Api.Change(HttpMethod.Put, $"organizations/{selectedOrg!.Id}/owner",
            new TransferOrganization(member.Id));
        selectedOrg = null;
        await Load();
    });

    /// <summary>
    /// Deletes the open organization after confirmation, then returns to the list and reloads.
    /// </summary>
    private Task DeleteOrganization() => Run(async () =>
    {
        if (!await Confirm(UiText.T("Organisation endgültig löschen?"),
            UiText.T("Alle Workspaces, Freigaben und veröffentlichten HUD-Einträge dieser Organisation werden entfernt."))) return;
        await Cloud.Api.Change(HttpMethod.Delete, $"organizations/{selectedOrg!.Id}");
        selectedOrg = null;
        await Load();
    });

    /// <summary>
    /// Deletes a workspace after confirmation. The currently synchronized workspace is refused
    /// before the dialog appears. Afterwards, the organization's workspace list is shown again.
    /// </summary>
    private Task DeleteWorkspace(CloudWorkspace space) => Run(async () =>
    {
        if (Sync.Current?.Id == space.Id)
        {
            throw new InvalidOperationException(UiText.T("Vor dem Löschen in einen anderen Workspace wechseln."));
        }
        if (!await Confirm(UiText.T("Workspace endgültig löschen?"), WorkspaceName(space) + UiText.T(": Alle Cloud-Daten und HUD-Freigaben entfernen?"))) return;
        await Cloud.Api.Change(HttpMethod.Delete, $"workspaces/{space.Id}");
        managedWorkspace = null;
        await Load();
        message = UiText.T("Workspace gelöscht.");
    });
    /// <summary>
    /// Leaves the organization detail view and clears the managed workspace and its member data.
    /// Focus returns to the list heading after the next idle render.
    /// </summary>
    private void CloseOrg()
    {
        selectedOrg = null;
        managedWorkspace = null;
        workspaceMembers = [];
        workspaceMembersError = null;
        focusTarget = "organization";
    }

    /// <summary>
    /// Returns to the organization's workspace list and asks for focus on its heading.
    /// </summary>
    private void CloseWorkspace()
    {
        managedWorkspace = null;
        focusTarget = "workspace";
    }
    /// <summary>
    /// Members are fetched before any state changes. If the request fails, Run shows the error and
    /// the list view stays as it was; on success, the detail view opens on the workspaces sub-tab
    /// with the forms collapsed.
    /// </summary>
    private Task OpenOrg(CloudOrganization org) => Run(async () =>
    {
        members = await Cloud.Api.Get<CloudMember[]>($"organizations/{org.Id}/members");
        selectedOrg = org;
        managedWorkspace = null;
        orgTab = "workspaces";
        creatingWorkspace = false;
        addingMember = false;
        focusTarget = "organization";
    }, UiText.T("Organisation wird geladen …"));
    /// <summary>
    /// Reloads the members of the open organization, which requires selectedOrg to be set.
    /// </summary>
    private async Task LoadMembers() => members = await Cloud.Api.Get<CloudMember[]>($"organizations/{selectedOrg!.Id}/members");
    /// <summary>
    /// Creates a workspace in the open organization with the trimmed name, then clears and closes
    /// the form and reloads the session, so the new workspace appears in the filtered list.
    /// </summary>
    private Task CreateWorkspace() => Run(async () =>
    {
        await Cloud.Api.Change(HttpMethod.Post, $"organizations/{selectedOrg!.Id}/workspaces",
            new CreateNamed(workspaceName.Trim()));
        workspaceName = "";
        creatingWorkspace = false;
        await Load();
    }, UiText.T("Workspace wird erstellt …"), UiText.T("Workspace erstellt. Er kann oben in der Kopfzeile ausgewählt werden."));

    /// <summary>
    /// Checks the address again before sending, because the button state may be out of date. Only
    /// the member list is reloaded afterwards, not the whole session.
    /// </summary>
    private Task AddMember() => Run(async () =>
    {
        if (!ValidMemberEmail)
        {
            throw new InvalidOperationException(UiText.T("Bitte eine gültige E-Mail-Adresse angeben."));
        }
        await Cloud.Api.Change(HttpMethod.Post, $"organizations/{selectedOrg!.Id}/members",
            new AddOrganizationMember(memberEmail.Trim()));
        memberEmail = "";
        addingMember = false;
        await LoadMembers();
    }, UiText.T("Mitglied wird hinzugefügt …"), UiText.T("Mitglied hinzugefügt."));
    /// <summary>
    /// Sends the new role together with the member's current publisher flag, so only the role
    /// changes.
    /// </summary>
    private Task MemberRole(CloudMember m, string role) => Run(async () =>
    {
        await Cloud.Api.Change(HttpMethod.Put, $"organizations/{selectedOrg!.Id}/members/{m.Id}",
            new SetOrganizationMember(role, m.Publisher));
        await Load();
    }, UiText.T("Organisationsrolle wird gespeichert …"), UiText.T("Organisationsrolle aktualisiert."));

    /// <summary>
    /// The user's own owner row uses the organization's own publisher endpoint, the same one
    /// ToggleOwnPublisher uses. Every other row sends the member's unchanged role together with the
    /// new flag.
    /// </summary>
    private Task MemberPublisher(CloudMember member, bool enabled)
    {
        return Run(async () =>
        {
            if (member.Id == Cloud.Profile?.Id && member.Role == "Owner")
            {
                await Cloud.Api.Change(HttpMethod.Put, $"organizations/{selectedOrg!.Id}/publisher",
                    new SetHudGrant(enabled));
            }
            else
            {
                await Cloud.Api.Change(HttpMethod.Put, $"organizations/{selectedOrg!.Id}/members/{member.Id}",
                    new SetOrganizationMember(member.Role, enabled));
            }
            await Load();
        }, UiText.T("Publisher-Berechtigung wird gespeichert …"), UiText.T("Publisher-Berechtigung aktualisiert."));
    }

    /// <summary>
    /// Sends the inverse of the open organization's Publisher value, then reloads so that the label
    /// and the button text change.
    /// </summary>
    private Task ToggleOwnPublisher() => Run(async () =>
    {
        await Cloud.Api.Change(HttpMethod.Put, $"organizations/{selectedOrg!.Id}/publisher",
            new SetHudGrant(!selectedOrg.Publisher));
        await Load();
    }, UiText.T("Publisher-Berechtigung wird gespeichert …"), UiText.T("Publisher-Berechtigung aktualisiert."));

    /// <summary>
    /// Opens the member-rights view. The members are loaded inside Run, and focus is set
    /// afterwards, so the heading is focused once the loaded view renders.
    /// </summary>
    private Task OpenWorkspace(CloudWorkspace workspace) => Run(async () =>
    {
        managedWorkspace = workspace;
        await LoadWorkspaceMembers();
        focusTarget = "workspace";
    }, UiText.T("Workspace-Rechte werden geladen …"));

    /// <summary>
    /// Clears the previous result first, so a failed or refused load never shows stale members. It
    /// refuses locally when the user is not a Manager. Errors are stored in workspaceMembersError
    /// and not rethrown, so the calling Run counts as a success and the error appears inline.
    /// </summary>
    private async Task LoadWorkspaceMembers()
    {
        workspaceMembers = [];
        workspaceMembersLoaded = false;
        workspaceMembersError = null;
        if (managedWorkspace is null)
        {
            return;
        }
        if (managedWorkspace.Role != "Manager")
        {
            workspaceMembersError = UiText.T("Du kannst die Rechte dieses Workspaces nicht mehr verwalten.");
            return;
        }
        try
        {
            workspaceMembers = await Cloud.Api.Get<CloudWorkspaceMember[]>(
                $"workspaces/{managedWorkspace.Id}/members");
            workspaceMembersLoaded = true;
        }
        catch (CloudRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 from this endpoint is shown as a service needing an update, rather than as a
            // missing workspace.
            workspaceMembersError = UiText.T("Der Onlinedienst muss für die Rechteverwaltung aktualisiert werden.");
        }
        catch (Exception exception)
        {
            workspaceMembersError = exception.Message;
        }
    }

    /// <summary>
    /// Does nothing for inherited members or when no workspace is open. The workspace is captured
    /// before Load, because Load may replace or clear managedWorkspace and the message still needs
    /// its name.
    /// </summary>
    private Task WorkspaceRole(CloudWorkspaceMember member, string role) => Run(async () =>
    {
        if (managedWorkspace is null || member.Inherited)
        {
            return;
        }
        var workspace = managedWorkspace;
        await Cloud.Api.Change(HttpMethod.Put,
            $"workspaces/{workspace.Id}/members/{member.Id}",
            new SetWorkspaceRole(role));
        await Load();
        message = $"{member.Email}: {RoleName(role)} in {WorkspaceName(workspace)}.";
    }, UiText.T("Workspace-Rolle wird gespeichert …"));
    /// <summary>
    /// Locks or unlocks an account. Only locking asks for confirmation; unlocking is sent directly.
    /// </summary>
    private Task Account(CloudAccount user, bool suspended) => Run(async () =>
    {
        if (suspended && !await Confirm(UiText.T("Konto sperren?"), user.Email + UiText.T(" kann dorviDex nach der nächsten Berechtigungsprüfung nicht mehr verwenden."))) return;
        await Cloud.Api.Change(HttpMethod.Put, "staff/users/" + user.Id, new StaffDecision(true, suspended));
        await Load();
        message = suspended ? UiText.T("Konto gesperrt.") : UiText.T("Konto entsperrt.");
    });

    /// <summary>
    /// Flips the staff flag based on the user object captured when the row was rendered, after a
    /// confirmation whose text depends on the current flag.
    /// </summary>
    private Task StaffRole(CloudAccount user) => Run(async () =>
    {
        if (!await Confirm(UiText.T("Staff-Berechtigung ändern?"), user.Email + ": " + (user.Staff ?
            UiText.T("Staff-Recht entfernen?") : UiText.T("Konten und HUD-Uploads verwalten lassen?")))) return;
        await Cloud.Api.Change(HttpMethod.Put, "staff/users/" + user.Id + "/role", new SetStaffRole(!user.Staff));
        await Load();
    });

    /// <summary>
    /// Flips trusted-creator status after a confirmation explaining the effect. The final message
    /// reads TrustedCreator from the captured user, which still holds the value from before the
    /// change, so a formerly trusted account gets the "revoked" text.
    /// </summary>
    private Task CreatorTrust(CloudAccount user)
        => Run(async () =>
        {
            if (!await Confirm(
                user.TrustedCreator
                    ? UiText.T("Creator-Vertrauen entziehen?")
                    : UiText.T("Creator als vertrauenswürdig erklären?"), user.Email + ": " +
                (user.TrustedCreator
                    ? UiText.T("Neue HUD-Uploads benötigen wieder eine Staff-Prüfung. Bereits vorhandene Versionen behalten ihren Status.")
                    : UiText.T("Künftige HUD-Uploads dieses Kontos werden mit vorhandenen Publisher-Rechten direkt freigegeben, auch über Creator-Schlüssel. Bereits wartende Uploads werden dadurch nicht freigegeben."))))
            {
                return;
            }

            await Cloud.Api.Change(
                HttpMethod.Put,
                "staff/users/" + user.Id + "/creator-trust",
                new SetCreatorTrust(!user.TrustedCreator));
            await Load();
            message = user.TrustedCreator
                ? UiText.T("Creator-Vertrauen entzogen.")
                : UiText.T("Creator als vertrauenswürdig markiert.");
        }, "Änderung wird gespeichert …");

    /// <summary>
    /// Sends an approval or a rejection with the trimmed note, which must not be empty for a
    /// rejection. On success, the note is dropped and the release is removed from pending locally,
    /// without a reload.
    /// </summary>
    private Task Review(CloudRelease release, bool approved) => Run(async () =>
    {
        var note = ReviewNote(release.Id).Trim();
        if (!approved && note.Length == 0)
        {
            throw new InvalidOperationException(UiText.T("Bitte begründe, warum du den HUD-Upload ablehnst."));
        }
        await Cloud.Api.Change(HttpMethod.Put, $"staff/releases/{release.Id}",
            new ReviewHud(approved, note));
        reviewNotes.Remove(release.Id);
        pending = [.. pending.Where(r => r.Id != release.Id)];
        message = approved ? UiText.T("HUD-Version freigegeben.") : UiText.T("HUD-Version abgelehnt.");
    });

    /// <summary>
    /// Downloads a release package for review into a "review" folder under the default settings
    /// directory. It writes to a new file with a random name, checks its hash against the release,
    /// and only then moves it to the release-id name, replacing an older copy. The 30-minute
    /// timeout and the cancel button both cancel the same token.
    /// </summary>
    private Task ReviewDownload(CloudRelease release) => Run(async () =>
    {
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        // Publishing the source makes the cancel button appear and lets CancelDownload and Dispose
        // stop this transfer.
        downloadCancellation = cancellation;
        var directory = Path.Combine(LocalSettings.DefaultDirectory, "review");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, release.Id + ".souhud");
        var temporary = Path.Combine(directory, Guid.NewGuid() + ".download");
        try
        {
            // Progress updates are marshalled to the renderer. They are dropped once the operation
            // ended, once another download replaced this one, or after cancellation, so a late
            // report cannot overwrite the reset counters.
            var progress = new ThrottledProgress<TransferProgress>(value => _ = InvokeAsync(() =>
            {
                if (!busy || downloadCancellation != cancellation || cancellation.IsCancellationRequested)
                {
                    return;
                }
                downloaded = value.BytesTransferred;
                downloadSize = value.TotalBytes;
                StateHasChanged();
            }), value => value.BytesTransferred == 0 || value.BytesTransferred == value.TotalBytes);
            using var response = await Cloud.Api.SendTransfer(HttpMethod.Get,
                $"staff/releases/{release.Id}/package", null, cancellation.Token);
            await using var source = await response.Content.ReadAsStreamAsync(cancellation.Token);
            string hash;
            // CreateNew on a freshly generated name refuses to reuse an existing file. The using
            // block closes the file before it is compared and moved.
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                81920, true))
            {
                hash = await TransferStreams.CopyAndHashAsync(source, output,
                    response.Content.Headers.ContentLength, progress, cancellation.Token);
            }
            // The hash is compared ignoring case, so upper- and lower-case hex forms of the same
            // digest match.
            if (!hash.Equals(release.Hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(UiText.T("Die Paketprüfung ist fehlgeschlagen. Bitte erneut herunterladen."));
            }
            // A cancel that arrives after the copy finished still keeps the file from being saved.
            cancellation.Token.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
            reviewSavedPath = path;
            message = UiText.T("Paket geprüft und gespeichert: ") + path;
        }
        finally
        {
            // Clears the cancel source before the using block disposes it. Any leftover temporary
            // file is deleted; after a successful move no temporary file is left.
            downloadCancellation = null;
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }, UiText.T("HUD-Paket wird zur Prüfung heruntergeladen …"));
    /// <summary>
    /// Sets the flag before cancelling, so the exception filter in Run already sees it when the
    /// cancellation surfaces, and shows the cancelled-download text instead of a timeout.
    /// </summary>
    private void CancelDownload()
    {
        downloadCancelled = true;
        downloadCancellation?.Cancel();
    }

    /// <summary>
    /// Opens the folder of the last saved package through the shell. This runs outside Run, so on
    /// failure it sets the error state and bumps the revision itself, which makes the toast show
    /// the new message.
    /// </summary>
    private void OpenReviewFolder()
    {
        try
        {
            if (reviewSavedPath is { } path)
            {
                Process.Start(new ProcessStartInfo(Path.GetDirectoryName(path)!)
                {
                    UseShellExecute = true
                });
            }
        }
        catch
        {
            failed = true;
            message = UiText.T("Der Speicherordner konnte nicht geöffnet werden. Verwende den angezeigten Dateipfad.");
            permissionControlsRevision++;
        }
    }
}
