/*
 * Component that lists the cloud HUDs the current workspace can see and, in publishing mode, lets
 * members of publisher organizations create HUDs, edit listing texts and media, upload package
 * versions, configure Discord announcements and grant workspaces access. Every server action goes
 * through Run. Run turns on the busy flag, owns one CancellationTokenSource, refreshes the cloud
 * session and reports the outcome through message, failed and noticeKind. The workspace and
 * account captured at initialization are checked again by EnsureCurrent after each await, so
 * results that arrive after a workspace or account switch are discarded. BuildRenderTree draws
 * everything by hand, and each side panel (details, Discord, grants, versions) is open for at most
 * one HUD at a time.
 */
using System.Net.Http.Json;
using DORVIDEX.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Maui.Cloud;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ApiClient = DORVIDEX.ApiClient;
using HudPackageStore = DORVIDEX.Local.HudPackageStore;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Creator and Subscriber management for HUDs of the current cloud account.
/// </summary>
public class CloudHudManagement : DORVIDEX.Localization.LocalizedComponent, IDisposable
{
    /// <summary>
    /// Sync.Current and Cloud.Profile name the workspace and account in use right now.
    /// EnsureCurrent compares them with the values copied into workspaceId and accountId during
    /// OnInitializedAsync.
    /// </summary>
    [Inject] private LocalRuntime Runtime { get; set; } = default!;
    [Inject] private CloudHudAccess HudAccess { get; set; } = default!;
    [Inject] private WorkspaceSync Sync { get; set; } = default!;
    [Inject] private CloudSession Cloud { get; set; } = default!;
    /// <summary>
    /// Publishing chooses between the subscriber catalog and the creator view. Installed receives
    /// the completion text after a successful Install, or an empty string when the access refresh
    /// after installing failed. BusyChanged is raised with true when Run starts and with false when
    /// it ends, unless the component was disposed in between.
    /// </summary>
    [Parameter] public bool Publishing { get; set; }
    [Parameter] public EventCallback<string> Installed { get; set; }
    [Parameter] public EventCallback<bool> BusyChanged { get; set; }
    /// <summary>
    /// FocusHudId names a HUD the parent wants opened. OpenRequest acts as a counter: a focus
    /// request is carried out only when its value differs from lastOpenRequest.
    /// </summary>
    [Parameter] public Guid? FocusHudId { get; set; }
    [Parameter] public string? FocusVersion { get; set; }
    [Parameter] public long OpenRequest { get; set; }

    /// <summary>
    /// Starts at -1, so the first OpenRequest value, which defaults to 0, already counts as a new
    /// request.
    /// </summary>
    private long lastOpenRequest = -1;
    /// <summary>
    /// A focused HUD overrides the catalog mode and shows only that entry. Otherwise the mode
    /// filters huds. The fallback branch serves "discover" and any unknown mode: it keeps HUDs with
    /// no approved entitlement and no pending request from this workspace. Example: with three
    /// HUDs, one approved and one requested, "discover" shows only the third one.
    /// </summary>
    private IEnumerable<CloudHud> VisibleHuds
    {
        get
        {
            if (focusedHudId is { } id)
            {
                return huds.Where(h => h.Id == id);
            }
            return catalogMode switch
            {
                "available" => huds.Where(HasAccess),
                "requested" => huds.Where(Requested),
                "all" => huds,
                _ => huds.Where(h => !HasAccess(h) && !Requested(h))
            };
        }
    }

    /// <summary>
    /// The default is replaced once by Load's first run: "available" if any HUD already has access,
    /// otherwise "discover". listGeneration is used as the key of the catalog DataList, so raising
    /// it makes Blazor build a new list instance instead of reusing the old one.
    /// </summary>
    private string catalogMode = "available";
    private Guid? focusedHudId;
    private int listGeneration;
    private bool catalogInitialized;

    /// <summary>
    /// Raises listGeneration together with the mode change, so the catalog list is rebuilt for the
    /// new section.
    /// </summary>
    private void SelectCatalog(string value)
    {
        catalogMode = value;
        listGeneration++;
    }

    /// <summary>
    /// The sort key puts HUDs that can be installed but are not installed yet first. Example: a
    /// ready HUD "Zeta" gets "0 Zeta", and an installed HUD "Alpha" gets "1 Alpha", so Zeta sorts
    /// ahead of Alpha because the comparison is a plain string comparison.
    /// </summary>
    private string CatalogSort(CloudHud hud) =>
        (HasAccess(hud) && !InstalledHud(hud) ? "0 " : "1 ") + hud.Name;

    /// <summary>
    /// Dropping the focus switches to "all" rather than back to the earlier mode, so the previously
    /// focused HUD is still listed whatever its access state.
    /// </summary>
    private void ClearFocus()
    {
        focusedHudId = null;
        catalogMode = "all";
        listGeneration++;
    }

    /// <summary>
    /// The details panel counts as dirty when the serialized drafts differ from the snapshot taken
    /// in SetDetails. With no open details it is never dirty.
    /// </summary>
    private bool DetailsDirty =>
        detailsHud is not null && DraftSnapshot() != detailsSnapshot;

    /// <summary>
    /// Serializes the Input() values of all drafts to one JSON string. Comparing these strings
    /// detects any edit, however the draft objects themselves compare.
    /// </summary>
    private string DraftSnapshot() => System.Text.Json.JsonSerializer.Serialize(
        editTranslations.Select(t => t.Input()).ToArray());

    /// <summary>
    /// Unsaved Discord changes are a typed webhook, a ticked remove box, or a community choice that
    /// differs from the server value. Without loaded settings nothing counts as dirty.
    /// </summary>
    private bool DiscordDirty => discordSettings is { } settings &&
        (discordWebhook.Length > 0 || discordRemove || discordCommunity != settings.Community);

    /// <summary>
    /// Builds a readable label for a granted workspace. It prefers the personal owner's email from
    /// the grant row, then a workspace known to the session, prefixed with its organization name
    /// when that is known. It falls back to the bare workspace id.
    /// </summary>
    private string GrantTarget(Guid workspace)
    {
        var grant = grants.FirstOrDefault(g => g.WorkspaceId == workspace);
        var owner = grant?.PersonalOwnerEmail;
        if (!string.IsNullOrWhiteSpace(owner))
        {
            return $"{owner} · Workspace {workspace}";
        }
        var known = Cloud.Workspaces.FirstOrDefault(w => w.Id == workspace);
        if (known is null)
        {
            return $"Workspace {workspace}";
        }
        var organization = Cloud.Organizations.FirstOrDefault(o => o.Id == known.OrganizationId);
        return organization is null ? known.Name : organization.Name + " - " + known.Name;
    }

    /// <summary>
    /// First step of a two-step revoke. It only records which HUD and workspace are pending;
    /// RenderGrants then shows the inline confirmation for that pair. It is ignored while an
    /// operation runs.
    /// </summary>
    private void RequestRevoke(CloudHud hud, Guid workspace)
    {
        if (busy)
        {
            return;
        }
        revokeHudId = hud.Id;
        revokeWorkspaceId = workspace;
    }

    /// <summary>
    /// Clears the pending revoke. Load, Grants and Grant call it as well, so a confirmation never
    /// survives a reload or a grant change.
    /// </summary>
    private void CancelRevoke()
    {
        revokeHudId = null;
        revokeWorkspaceId = null;
    }

    /// <summary>
    /// Revokes only if the HUD and workspace still match the pending pair; otherwise it completes
    /// at once. A confirmation button left over after the pending pair was cleared therefore does
    /// nothing.
    /// </summary>
    private Task ConfirmRevoke(CloudHud hud, Guid workspace) =>
        revokeHudId == hud.Id && revokeWorkspaceId == workspace
            ? Grant(hud, false, workspace)
            : Task.CompletedTask;

    /// <summary>
    /// Access means any approved entitlement row for this HUD, whichever workspace the row names.
    /// The rows come from this workspace's entitlement endpoint in Load.
    /// </summary>
    private bool HasAccess(CloudHud hud) =>
        entitlements.Any(g => g.HudId == hud.Id && g.Approved);

    /// <summary>
    /// A pending request must belong to the current workspace, must not be approved yet and must
    /// carry the Requested flag. An approved row counts as access instead, so the two states never
    /// overlap for one row.
    /// </summary>
    private bool Requested(CloudHud hud) =>
        entitlements.Any(g => g.HudId == hud.Id && g.WorkspaceId == Sync.Current?.Id && !g.Approved && g.Requested);

    /// <summary>
    /// Checks whether any locally installed package maps, through its manifest id, to this cloud
    /// HUD. This runs several times per catalog render.
    /// </summary>
    private bool InstalledHud(CloudHud hud)
    {
        try
        {
            return Runtime.HudPackages.ListLatest().Any(p =>
                HudAccess.FindCloudHud(p.Manifest.Id) == hud.Id);
        }
        catch (InvalidOperationException)
        {
            // If the runtime's package store throws InvalidOperationException, the HUD is treated
            // as not installed instead of failing the render.
            return false;
        }
    }

    /// <summary>
    /// Offers an update only for an approved release of this HUD when an installed package of the
    /// same HUD has a version that CompareVersions ranks below the release. Store errors count as
    /// no update.
    /// </summary>
    private bool UpdateAvailable(CloudHud hud, CloudRelease release)
    {
        try
        {
            return release.State == "approved" && release.HudId == hud.Id && Runtime.HudPackages.ListLatest().Any(p =>
                    HudAccess.FindCloudHud(p.Manifest.Id) == hud.Id &&
                    HudPackageStore.CompareVersions(release.Version, p.Manifest.Version) > 0);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Picks one of four states, in order: waiting for approval, no access yet, already installed,
    /// or ready to install.
    /// </summary>
    private string AccessLabel(CloudHud hud)
    {
        if (!HasAccess(hud))
        {
            return Requested(hud) ? DORVIDEX.Localization.UiText.T("Anfrage wartet auf Freigabe") : DORVIDEX.Localization.UiText.T("Noch kein Zugriff");
        }
        return InstalledHud(hud) ? DORVIDEX.Localization.UiText.T("Bereits installiert") : DORVIDEX.Localization.UiText.T("Bereit zur Installation");
    }

    /// <summary>
    /// A new dictionary is built on every read. The keys are the untranslated literals; AccessLabel
    /// and VisibilityName send the same texts through UiText.T for display. The "Frei abonnierbar"
    /// filter keeps only listed open HUDs with neither access nor a request.
    /// </summary>
    private IReadOnlyDictionary<string, Func<CloudHud, bool>> Filters => new Dictionary<string, Func<CloudHud, bool>>
    {
        ["Bereit zur Installation"] = h => HasAccess(h) && !InstalledHud(h),
        ["Bereits installiert"] = InstalledHud,
        ["Frei abonnierbar"] = h =>
            h.Visibility == "open" && h.Listed && !HasAccess(h) && !Requested(h)
    };

    /// <summary>
    /// Known visibility values get a localized name; any other value is shown as it is.
    /// </summary>
    private static string VisibilityName(string value) => value switch
    {
        "open" => DORVIDEX.Localization.UiText.T("Frei abonnierbar"),
        "approval" => DORVIDEX.Localization.UiText.T("Zugriff auf Anfrage"),
        "private" => DORVIDEX.Localization.UiText.T("Direkte Freigabe"),
        _ => value
    };

    /// <summary>
    /// Prefixes the workspace name with its organization's name when the session knows that
    /// organization. It yields an empty string when there is no current workspace.
    /// </summary>
    private string WorkspaceName =>
        Cloud.Organizations.FirstOrDefault(o => o.Id == Sync.Current?.OrganizationId) is { } o
            ? o.Name + " - " + Sync.Current?.Name
            : Sync.Current?.Name ?? "";

    /// <summary>
    /// State filled by Load and LoadVersions. huds is every HUD the API lists. releases holds at
    /// most the one latest release of selectedHud and is emptied when that HUD loses access.
    /// </summary>
    private CloudHud[] huds = Array.Empty<CloudHud>();
    private CloudRelease[] releases = Array.Empty<CloudRelease>();
    /// <summary>
    /// Ids of the loaded releases whose HUD and version are already installed. RenderCatalogHud
    /// uses it to label the current version.
    /// </summary>
    private HashSet<Guid> installedReleases = new();
    private CloudHud? selectedHud;
    /// <summary>
    /// Grant rows of grantHud. Grants loads them and Grant reloads them after every change.
    /// </summary>
    private CloudGrant[] grants = Array.Empty<CloudGrant>();
    private CloudGrant[] entitlements = Array.Empty<CloudGrant>();
    /// <summary>
    /// The HUDs whose Discord or details panel is open. Null closes the panel; OpenDiscord and
    /// OpenDetails toggle them.
    /// </summary>
    private CloudHud? discordHud;
    private CloudHud? detailsHud;
    private CloudHudDetails? details;
    /// <summary>
    /// The create form always starts with an English draft. CreateHud and EnsureCurrent recreate
    /// this one-entry list.
    /// </summary>
    private List<HudListingTextEditor.Draft> createTranslations = new() { new HudListingTextEditor.Draft("en") };
    private List<HudListingTextEditor.Draft> editTranslations = new();
    private HudListingTextEditor? createTextEditor;
    private HudListingTextEditor? editTextEditor;
    /// <summary>
    /// detailsLanguage selects which language's media the publisher panel shows and where uploads
    /// go. detailsSnapshot is the JSON that DetailsDirty compares against.
    /// </summary>
    private string detailsLanguage = "en";
    private string detailsSnapshot = "";
    /// <summary>
    /// Key of the edit HudListingTextEditor. SetDetails raises it, so each newly loaded or saved
    /// details object gets a new editor instance.
    /// </summary>
    private int detailsGeneration;
    /// <summary>
    /// mediaData is a data URI holding the medium currently shown. It is cleared whenever the
    /// language, the details or the component change.
    /// </summary>
    private CloudHudMedia? displayedMedia;
    private string? mediaData;
    /// <summary>
    /// discordWebhook holds a newly typed webhook only; an empty string means keep the stored one.
    /// Dispose clears it as well.
    /// </summary>
    private CloudHudDiscord? discordSettings;
    private string discordWebhook = "";
    private bool discordRemove;
    private bool discordCommunity;
    private bool disposed;
    /// <summary>
    /// Toast state. Run resets message and failed at the start of each operation; noticeKind goes
    /// back to "success" unless Install downgrades it to "warning".
    /// </summary>
    private string? message;
    private bool failed;
    /// <summary>
    /// busy blocks new operations. canCancel allows CancelTransfer, and cancelling marks a cancel
    /// the user asked for. uploadStarted selects the message shown when an upload is cancelled.
    /// </summary>
    private bool busy;
    private bool canCancel;
    private bool cancelling;
    private bool uploadStarted;
    private string progress = DORVIDEX.Localization.UiText.T("HUD-Verzeichnis wird geladen …");
    private string? progressDetail;
    private string noticeKind = "success";
    /// <summary>
    /// Counters that progress reporters capture when they are created. Reports from an earlier
    /// operation or phase are ignored once either counter has moved on.
    /// </summary>
    private int operation;
    private int phaseNumber;
    private long transferred;
    private long? totalBytes;
    /// <summary>
    /// Exists only while Run executes. Run creates it with a timeout and disposes it in its finally
    /// block.
    /// </summary>
    private CancellationTokenSource? transferCancel;
    /// <summary>
    /// Create form fields; a new HUD defaults to private visibility.
    /// </summary>
    private string hudName = "";
    private string visibility = "private";
    /// <summary>
    /// Raw text of the workspace code input. The grant button stays disabled until it parses as a
    /// Guid.
    /// </summary>
    private string grantWorkspace = "";
    private CloudHud? grantHud;
    /// <summary>
    /// Guid.Empty means no organization is chosen yet, which keeps the create button disabled.
    /// </summary>
    private Guid publisherOrg;
    private Guid? revokeHudId;
    private Guid? revokeWorkspaceId;
    /// <summary>
    /// Copy of the session's organizations taken at the last successful Load. The publishing view
    /// uses it to decide who may publish.
    /// </summary>
    private CloudOrganization[] orgs = Array.Empty<CloudOrganization>();
    private bool loaded;
    /// <summary>
    /// Workspace and account at initialization. Every request URL uses workspaceId, and
    /// EnsureCurrent cancels work once the live session no longer matches these values.
    /// </summary>
    private Guid workspaceId;
    private string? accountId;

    /// <summary>
    /// Assumes a current workspace exists when the component starts; its id and the profile id are
    /// fixed for the component's lifetime.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        workspaceId = Sync.Current!.Id;
        accountId = Cloud.Profile?.Id;
        return Reload();
    }

    /// <summary>
    /// A null FocusHudId ends any existing focus. A focus request is handled only in catalog mode,
    /// while idle, after the first load, and for a new OpenRequest value. Because lastOpenRequest
    /// is set only when a request is carried out, a request that arrives while busy or unloaded is
    /// tried again on the next parameter update.
    /// </summary>
    protected override Task OnParametersSetAsync()
    {
        if (FocusHudId is null)
        {
            if (focusedHudId is not null)
            {
                ClearFocus();
            }
            return Task.CompletedTask;
        }
        if (Publishing || busy || !loaded || FocusHudId is not { } id || lastOpenRequest == OpenRequest)
        {
            return Task.CompletedTask;
        }
        lastOpenRequest = OpenRequest;
        return FocusLinkedHud(id);
    }

    /// <summary>
    /// Opens a linked HUD. Unsaved details or Discord edits must be flushed or discarded first; if
    /// the user keeps them, nothing happens. The catalog is reloaded before the HUD is looked up,
    /// so a HUD granted a moment ago can still be found.
    /// </summary>
    private async Task FocusLinkedHud(Guid id)
    {
        if (!await DiscardDetails() || !await DiscardDiscord())
        {
            return;
        }
        ResetDetails();
        ResetDiscord();
        focusedHudId = null;
        await Run(async cancel =>
        {
            await Load(cancel);
            // A HUD the catalog does not list ends the operation through Run, which shows this
            // exception's text as the error.
            if (huds.FirstOrDefault(h => h.Id == id) is not { } hud)
            {
                throw new InvalidOperationException(DORVIDEX.Localization.UiText.T("Dieses HUD ist für den aktuellen Workspace nicht im Verzeichnis verfügbar."));
            }
            // The focus is set only after the HUD is found. The list key is raised so the list
            // shows just that entry.
            focusedHudId = id;
            listGeneration++;
            // Versions are loaded only with access. The details are loaded in any case, so a HUD
            // without access can still be inspected.
            if (HasAccess(hud))
            {
                await LoadVersions(hud, cancel);
            }
            var loadedDetails = await Cloud.Api.Get<CloudHudDetails>($"huds/{hud.Id}/details", cancel);
            EnsureCurrent();
            SetDetails(hud, loadedDetails);
        }, DORVIDEX.Localization.UiText.T("Aktuelles HUD wird geladen …"));
    }

    /// <summary>
    /// Ensures uploads and transfers still use the account and workspace that are currently loaded.
    /// </summary>
    private void EnsureCurrent()
    {
        // Cancels when the component is gone or when the workspace or account changed. Open
        // details and the create drafts are discarded so edits do not carry over into the other
        // workspace. Run catches this exception and shows its own generic failure text, not this
        // message.
        if (disposed || Sync.Current?.Id != workspaceId || Cloud.Profile?.Id != accountId)
        {
            ResetDetails();
            createTranslations = new List<HudListingTextEditor.Draft> { new("en") };
            throw new OperationCanceledException(DORVIDEX.Localization.UiText.T("Workspace wurde gewechselt. Bitte im aktuellen Workspace erneut starten."));
        }
    }

    /// <summary>
    /// Marks the component as disposed so that reporters and EnsureCurrent stop, drops the held
    /// webhook text and media data, and cancels any running transfer.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        discordWebhook = "";
        mediaData = null;
        transferCancel?.Cancel();
    }

    /// <summary>
    /// Works only while the current step allows cancelling. cancelling makes Run report a user
    /// cancel rather than a failure.
    /// </summary>
    private void CancelTransfer()
    {
        if (!canCancel)
        {
            return;
        }
        cancelling = true;
        transferCancel?.Cancel();
    }

    /// <summary>
    /// Starts a new visible step. Raising phaseNumber silences reporters created for earlier steps,
    /// and the byte counters reset so the bar starts empty.
    /// </summary>
    private void Phase(string label, string? detail = null)
    {
        phaseNumber++;
        progress = label;
        progressDetail = detail;
        transferred = 0;
        totalBytes = null;
        StateHasChanged();
    }

    /// <summary>
    /// Reporters capture the operation and phase at creation and apply updates on the render thread
    /// through InvokeAsync. The second lambda passed to ThrottledProgress is true only for the
    /// first report (0 bytes) and the final one (bytes equal to total).
    /// </summary>
    private IProgress<ApiClient.TransferProgress> TransferReporter(string label, bool uploading = false)
    {
        var current = operation;
        var phase = phaseNumber;
        return new ThrottledProgress<ApiClient.TransferProgress>(value => InvokeAsync(() =>
        {
            // Drops late reports: after Run ended, after disposal, after a newer operation or
            // phase began, or once the user cancelled.
            if (!busy || disposed || operation != current || phase != phaseNumber || cancelling)
            {
                return;
            }
            progress = label;
            transferred = value.BytesTransferred;
            totalBytes = value.TotalBytes;
            // When an upload has sent every byte, the bar is replaced by a waiting text, because
            // the server still has to check the file before it answers. Example: 4,000,000 of
            // 4,000,000 bytes clears totalBytes and transferred.
            if (uploading && value.TotalBytes is { } total && value.BytesTransferred == total)
            {
                progress = DORVIDEX.Localization.UiText.T("Server prüft den Upload …");
                progressDetail = DORVIDEX.Localization.UiText.T("Die Datei wurde übertragen. Bitte die Bestätigung abwarten.");
                totalBytes = null;
                transferred = 0;
            }
            StateHasChanged();
        }), value => value.BytesTransferred == 0 || value.BytesTransferred == value.TotalBytes);
    }

    /// <summary>
    /// Same guard as TransferReporter, fed by the installer's phases. The phase name is localized
    /// and shown with an ellipsis. Its predicate also passes reports that have no known total.
    /// </summary>
    private IProgress<HudPackageInstallProgress> InstallReporter()
    {
        var current = operation;
        var phase = phaseNumber;
        return new ThrottledProgress<HudPackageInstallProgress>(value => InvokeAsync(() =>
        {
            if (!busy || disposed || operation != current || phase != phaseNumber || cancelling)
            {
                return;
            }
            progress = DORVIDEX.Localization.UiText.T(value.Phase) + " …";
            transferred = value.BytesWritten;
            totalBytes = value.TotalBytes;
            progressDetail = DORVIDEX.Localization.UiText.T("Bereits geöffnete HUD-Ausgaben laufen weiter.");
            // Once the install reaches its final phase, the cancel button disappears, so an
            // installation is not interrupted halfway.
            if (value.Phase == "Installation abschließen")
            {
                canCancel = false;
            }
            StateHasChanged();
        }), value => value.TotalBytes is null || value.BytesWritten == 0 || value.BytesWritten == value.TotalBytes);
    }

    /// <summary>
    /// Single entry point for server work. It resets the toast and progress state, raises
    /// operation, creates a token source that times out after 30 minutes for cancellable actions
    /// and 2 minutes otherwise, refreshes the cloud session, checks the workspace and then runs the
    /// action.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action, string status = "Wird bearbeitet …", bool cancellable = false)
    {
        // A second call while busy returns at once. Actions therefore call Load or LoadVersions
        // directly instead of going through Run again.
        if (busy)
        {
            return;
        }
        busy = true;
        failed = false;
        cancelling = false;
        uploadStarted = false;
        message = null;
        noticeKind = "success";
        operation++;
        progress = status;
        progressDetail = null;
        transferred = 0;
        totalBytes = null;
        canCancel = cancellable;
        transferCancel = new CancellationTokenSource(TimeSpan.FromMinutes(cancellable ? 30 : 2));
        await BusyChanged.InvokeAsync(true);
        try
        {
            // The session refresh runs before EnsureCurrent, so a workspace or account change
            // picked up by the refresh stops the action before it starts.
            await Cloud.Refresh(transferCancel.Token);
            EnsureCurrent();
            await action(transferCancel.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancel the user asked for shows an informational text, with a warning wording once
            // an upload had begun. Any other cancellation, such as the timeout or EnsureCurrent,
            // counts as a failure with a generic text.
            message = cancelling
                ? (uploadStarted
                    ? DORVIDEX.Localization.UiText.T("Upload abgebrochen. Falls die Datei bereits vollständig übertragen war, kann sie beim Server dennoch zur Prüfung vorliegen.")
                    : DORVIDEX.Localization.UiText.T("Vorgang abgebrochen. Es wurde kein unvollständiges HUD installiert."))
                : DORVIDEX.Localization.UiText.T("Der Vorgang konnte nicht abgeschlossen werden. Bitte die Verbindung und den aktuellen Workspace prüfen und erneut versuchen.");
            // A user cancel is not marked as failed; the toast kind in BuildRenderTree then
            // follows cancelling and uploadStarted.
            failed = !cancelling;
        }
        catch (Exception error)
        {
            // Any other exception shows its own message as the error text.
            failed = true;
            message = error.Message;
        }
        finally
        {
            // Runs for success, failure and cancel alike, so busy never stays set and the token
            // source is always disposed.
            busy = false;
            canCancel = false;
            transferCancel.Dispose();
            transferCancel = null;
            // BusyChanged is not raised after disposal, because the parent may already have
            // removed this component.
            if (!disposed)
            {
                await BusyChanged.InvokeAsync(false);
            }
        }
    }

    /// <summary>
    /// Returns true at once when nothing is dirty. Otherwise it asks through a MAUI alert on the
    /// first window's page, and only the discard button returns true.
    /// </summary>
    private async Task<bool> DiscardDiscord() => !DiscordDirty ||
        await Application.Current!.Windows[0].Page!.DisplayAlertAsync(
            DORVIDEX.Localization.UiText.T("Änderungen verwerfen?"), DORVIDEX.Localization.UiText.T("Ungespeicherte Discord-Einstellungen verwerfen?"), DORVIDEX.Localization.UiText.T("Verwerfen"), DORVIDEX.Localization.UiText.T("Abbrechen"));

    /// <summary>
    /// Closes the Discord panel and drops every unsaved Discord input.
    /// </summary>
    private void ResetDiscord()
    {
        discordWebhook = "";
        discordRemove = false;
        discordCommunity = false;
        discordHud = null;
        discordSettings = null;
    }

    private async Task CloseDiscord()
    {
        if (busy || !await DiscardDiscord())
        {
            return;
        }
        ResetDiscord();
    }

    /// <summary>
    /// Clicking the button of the HUD whose panel is open closes it, after the same discard check.
    /// Opening a panel loads the server settings and copies the community flag into the editable
    /// field.
    /// </summary>
    private async Task OpenDiscord(CloudHud hud)
    {
        if (busy || !await DiscardDiscord())
        {
            return;
        }
        if (discordHud?.Id == hud.Id)
        {
            ResetDiscord();
            return;
        }
        ResetDiscord();
        await Run(async cancel =>
        {
            var settings = await Cloud.Api.Get<CloudHudDiscord>($"huds/{hud.Id}/discord", cancel);
            EnsureCurrent();
            discordHud = hud;
            discordSettings = settings;
            discordCommunity = settings.Community;
        }, DORVIDEX.Localization.UiText.T("Discord-Einstellungen werden geladen …"));
    }

    /// <summary>
    /// Sends the settings together with the revision from the last load. Removing sends a null
    /// webhook; otherwise the typed text goes out, which may be empty to keep the stored one. After
    /// saving, the settings are fetched again so the panel shows the server state.
    /// </summary>
    private Task SaveDiscord() => Run(async cancel =>
    {
        if (discordHud is not { } hud || discordSettings is not { } settings)
        {
            return;
        }
        await Cloud.Api.Change(HttpMethod.Put, $"huds/{hud.Id}/discord",
            new SetHudDiscord(discordRemove ? null : discordWebhook, discordRemove, discordCommunity, settings.Revision), cancel);
        EnsureCurrent();
        // The inputs are reset before the reload, so the typed webhook is not kept in memory after
        // a successful save.
        ResetDiscord();
        message = DORVIDEX.Localization.UiText.T("Discord-Einstellungen gespeichert.");
        var loaded = await Cloud.Api.Get<CloudHudDiscord>($"huds/{hud.Id}/discord", cancel);
        EnsureCurrent();
        discordHud = hud;
        discordSettings = loaded;
        discordCommunity = loaded.Community;
    }, DORVIDEX.Localization.UiText.T("Discord-Einstellungen werden gespeichert …"));

    /// <summary>
    /// Refresh button: leaves edits alone if the user keeps them, otherwise clears both panels and
    /// loads the catalog in Run.
    /// </summary>
    private async Task Reload()
    {
        if (busy || !await DiscardDiscord() || !await DiscardDetails())
        {
            return;
        }
        ResetDiscord();
        ResetDetails();
        await Run(Load, DORVIDEX.Localization.UiText.T("HUD-Verzeichnis wird geladen …"));
    }

    /// <summary>
    /// Fetches every HUD and this workspace's entitlements. EnsureCurrent runs before any field is
    /// assigned, so data from a switched workspace never replaces the current lists.
    /// </summary>
    private async Task Load(CancellationToken cancel)
    {
        var entries = await Cloud.Api.Get<CloudHud[]>("huds", cancel);
        // This local shadows the field, which is why the assignment below needs this.entitlements.
        var entitlements = await Cloud.Api.Get<CloudGrant[]>($"workspaces/{workspaceId}/hud-entitlements", cancel);
        EnsureCurrent();
        orgs = Cloud.Organizations;
        huds = entries;
        this.entitlements = entitlements;
        loaded = true;
        // A pending revoke never survives a reload.
        CancelRevoke();
        // The starting section is chosen only on the first successful load; later reloads keep the
        // user's choice.
        if (!catalogInitialized)
        {
            catalogMode = huds.Any(HasAccess) ? "available" : "discover";
            catalogInitialized = true;
        }
        // If the HUD whose version is shown lost its access, its version panel is closed and
        // emptied.
        if (selectedHud is not null && !HasAccess(selectedHud))
        {
            selectedHud = null;
            releases = Array.Empty<CloudRelease>();
        }
    }

    /// <summary>
    /// Subscribes this workspace. The returned grant decides what follows: an approved grant moves
    /// the list to "available" and loads the latest version, a pending one moves it to "requested".
    /// The catalog is reloaded first so that the section counts include the new grant.
    /// </summary>
    private Task Subscribe(CloudHud hud) => Run(async cancel =>
    {
        using var response = await Cloud.Api.Send(HttpMethod.Post, $"workspaces/{workspaceId}/huds/{hud.Id}/subscribe", null, cancel);
        var grant = await response.Content.ReadFromJsonAsync<CloudGrant>(cancel);
        await Load(cancel);
        catalogMode = grant.Approved ? "available" : "requested";
        listGeneration++;
        message = grant.Approved
            ? DORVIDEX.Localization.UiText.F("{0} abonniert. Installieren lädt automatisch das neueste freigegebene Paket.", hud.Name)
            : DORVIDEX.Localization.UiText.T("Zugriff angefragt. Nach der Freigabe kannst du das HUD installieren.");
        if (grant.Approved)
        {
            await LoadVersions(hud, cancel);
        }
    }, DORVIDEX.Localization.UiText.T("Zugriff wird eingerichtet …"));

    /// <summary>
    /// Fetches only the latest release and makes this HUD the one whose version panel is open.
    /// installedReleases then contains that release's id only if exactly that version is installed.
    /// </summary>
    private async Task LoadVersions(CloudHud hud, CancellationToken cancel)
    {
        var latest = await HudAccess.Latest(hud.Id, cancel);
        EnsureCurrent();
        releases = new[] { latest };
        selectedHud = hud;
        installedReleases = releases
            .Where(r => HudAccess.IsInstalled(r.HudId, r.Version))
            .Select(r => r.Id)
            .ToHashSet();
    }

    /// <summary>
    /// Installs the latest release the cloud offers. The local runtime is started first, and both
    /// the download reporter and the install reporter are tied to this phase.
    /// </summary>
    private Task Install(CloudHud hud) => Run(async cancel =>
    {
        await Runtime.StartAsync();
        Phase(DORVIDEX.Localization.UiText.T("Aktuelles HUD wird geprüft …"), hud.Name);
        EnsureCurrent();
        var installed = await HudAccess.InstallLatest(hud.Id,
            TransferReporter(DORVIDEX.Localization.UiText.T("HUD wird heruntergeladen …")), InstallReporter(), cancel);
        // After the package is in place, cancelling is no longer offered during the access
        // refresh.
        canCancel = false;
        Phase(DORVIDEX.Localization.UiText.T("Installation abgeschlossen · Zugriff wird aktualisiert …"));
        var complete = DORVIDEX.Localization.UiText.F("{0} · {1} installiert. Du kannst das HUD jetzt konfigurieren oder ausgeben.", installed.Manifest.Name, installed.Manifest.Version);
        try
        {
            // The refresh uses CancellationToken.None, so neither a cancel nor Run's timeout stops
            // it. A failure does not undo the installation; it only turns the notice into a
            // warning that asks the user to reload.
            await HudAccess.Refresh(CancellationToken.None);
        }
        catch (Exception)
        {
            noticeKind = "warning";
            message = DORVIDEX.Localization.UiText.F("{0} · {1} installiert. Die Zugriffsrechte konnten noch nicht aktualisiert werden; bitte das Verzeichnis erneut laden.", installed.Manifest.Name, installed.Manifest.Version);
        }
        // The parent hears about the install only while this component is alive and the workspace
        // is unchanged. On success the parent receives the completion text while this toast stays
        // empty, because message is still null. On a warning it receives an empty string and the
        // toast shows the warning.
        if (!disposed && Sync.Current?.Id == workspaceId)
        {
            await Installed.InvokeAsync(noticeKind == "warning" ? "" : complete);
        }
    }, DORVIDEX.Localization.UiText.T("Download wird vorbereitet …"), cancellable: true);

    /// <summary>
    /// Creates a HUD from the create form, then opens its details so media can be added right away.
    /// </summary>
    private async Task CreateHud()
    {
        if (busy || !await DiscardDetails())
        {
            return;
        }
        await Run(async cancel =>
        {
            // If the text editor cannot flush its pending input, creation stops without a message.
            if (createTextEditor is not null && !await createTextEditor.FlushAsync())
            {
                return;
            }
            // The translations sent are the Input() of each draft; the name, organization and
            // visibility come from the form fields.
            var created = await Cloud.Api.Write<CloudHud>(HttpMethod.Post, "huds",
                new CreateHud(publisherOrg, hudName, visibility, createTranslations.Select(t => t.Input()).ToArray()), cancel);
            EnsureCurrent();
            hudName = "";
            createTranslations = new List<HudListingTextEditor.Draft> { new("en") };
            // The catalog is reloaded so the new HUD shows up in the publisher list before its
            // details open.
            await Load(cancel);
            var loadedDetails = await Cloud.Api.Get<CloudHudDetails>($"huds/{created.Id}/details", cancel);
            EnsureCurrent();
            SetDetails(created, loadedDetails);
            message = DORVIDEX.Localization.UiText.T("HUD angelegt. Du kannst jetzt Medien ergänzen oder die erste Paketversion hochladen.");
        }, "Wird bearbeitet …");
    }

    /// <summary>
    /// Accepts only absolute http or https URLs without user info and returns the normalized
    /// AbsoluteUri. Anything else yields null, which RenderLink skips. Example: a relative value, a
    /// mailto: value or an https URL carrying a user name all give null.
    /// </summary>
    private static string? SafeUrl(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http") ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Returns the selected language only if that translation has non-blank text in the chosen
    /// field; otherwise it returns "en". The result drives the lang attribute and the English
    /// fallback badge.
    /// </summary>
    private static string TextLanguage(CloudHudDetails value, string selected, Func<HudTranslation, string?> text)
    {
        var translation = value.Translations.FirstOrDefault(t => t.Language == selected);
        return translation is not null && !string.IsNullOrWhiteSpace(text(translation)) ? translation.Language : "en";
    }

    /// <summary>Fills empty localized fields and media with the English ones.</summary>
    private static HudTranslation? ContentFor(CloudHudDetails value)
    {
        // The selected translation follows the UI language and falls back to English. With no
        // English entry, or when the selected entry is the English one, that entry is returned as
        // it is; it is null when neither exists.
        var english = value.Translations.FirstOrDefault(t => t.Language == "en");
        var selected = value.Translations.FirstOrDefault(t => t.Language == DORVIDEX.Localization.UiText.Language) ?? english;
        if (selected is null || english is null || selected == english)
        {
            return selected;
        }
        return new HudTranslation(
            selected.Language,
            Prefer(selected.Description, english.Description),
            Prefer(selected.Author, english.Author),
            Prefer(selected.AuthorUrl, english.AuthorUrl),
            Prefer(selected.ImprintUrl, english.ImprintUrl),
            Prefer(selected.PrivacyUrl, english.PrivacyUrl),
            selected.Preview ?? english.Preview,
            selected.Gallery.Length > 0 ? selected.Gallery : english.Gallery,
            selected.Demo ?? english.Demo,
            Prefer(selected.Terms, english.Terms),
            Prefer(selected.License, english.License));

        // A blank localized value, including whitespace only, counts as missing.
        static string? Prefer(string? localized, string? fallback) =>
            string.IsNullOrWhiteSpace(localized) ? fallback : localized;
    }

    /// <summary>Localized media wins per slot; missing slots fall back to English.</summary>
    private static IEnumerable<CloudHudMedia> MediaFor(CloudHudDetails value, string language)
    {
        var selected = value.Translations.FirstOrDefault(t => t.Language == language);
        var english = value.Translations.FirstOrDefault(t => t.Language == "en");
        var preview = selected?.Preview ?? english?.Preview;
        // The gallery is taken as a whole: a selected language with at least one gallery image
        // hides every English gallery image. The result lists preview, then gallery, then demo.
        var gallery = selected is { Gallery.Length: > 0 } ? selected.Gallery : english?.Gallery ?? Array.Empty<CloudHudMedia>();
        var demo = selected?.Demo ?? english?.Demo;
        return (preview is null ? Enumerable.Empty<CloudHudMedia>() : new[] { preview })
            .Concat(gallery).Concat(demo is null ? Enumerable.Empty<CloudHudMedia>() : new[] { demo });
    }

    private static string MediaKindLabel(string kind) => kind switch
    {
        "preview" => DORVIDEX.Localization.UiText.T("Preview"),
        "gallery" => DORVIDEX.Localization.UiText.T("Galerie"),
        _ => DORVIDEX.Localization.UiText.T("Demo (optional)")
    };

    /// <summary>
    /// UploadMedia and ShowMedia enforce 5,000,000 bytes for a preview, 10,000,000 per gallery
    /// image and 50,000,000 for a demo.
    /// </summary>
    private static string MediaLimits(string kind) => kind switch
    {
        "preview" => DORVIDEX.Localization.UiText.T("PNG, JPEG oder WebP · mindestens 1920 × 900 px · maximal 5 MB"),
        "gallery" => DORVIDEX.Localization.UiText.T("Mehrere PNG-, JPEG- oder WebP-Bilder · mindestens 1920 × 900 px · maximal 10 MB je Bild"),
        _ => DORVIDEX.Localization.UiText.T("MP4 · maximal 50 MB")
    };

    private static string MediaUploadLabel(string kind) => kind switch
    {
        "preview" => DORVIDEX.Localization.UiText.T("Preview auswählen"),
        "gallery" => DORVIDEX.Localization.UiText.T("Galeriebilder auswählen"),
        _ => DORVIDEX.Localization.UiText.T("Demo auswählen")
    };

    /// <summary>
    /// Gallery positions count from zero, so position 0 is shown as gallery image 1.
    /// </summary>
    private static string MediaLabel(CloudHudMedia medium) => medium.Kind switch
    {
        "preview" => DORVIDEX.Localization.UiText.T("Preview"),
        "gallery" => DORVIDEX.Localization.UiText.F("Galeriebild {0}", medium.Position + 1),
        _ => DORVIDEX.Localization.UiText.T("Demo")
    };

    /// <summary>
    /// Loads details into the editor state. The editor reference is dropped until the new keyed
    /// editor captures itself again. An English draft is inserted at the front if the server
    /// returned none. The snapshot is taken after that insertion, so the added empty draft alone
    /// does not make the panel dirty.
    /// </summary>
    private void SetDetails(CloudHud hud, CloudHudDetails value)
    {
        editTextEditor = null;
        detailsHud = hud;
        details = value;
        editTranslations = value.Translations.Select(HudListingTextEditor.Draft.From).ToList();
        if (!editTranslations.Any(t => t.Language == "en"))
        {
            editTranslations.Insert(0, new HudListingTextEditor.Draft("en"));
        }
        detailsLanguage = "en";
        detailsSnapshot = DraftSnapshot();
        detailsGeneration++;
        mediaData = null;
        displayedMedia = null;
    }

    /// <summary>
    /// Closes the details panel and drops all drafts, the snapshot and any shown medium.
    /// </summary>
    private void ResetDetails()
    {
        editTextEditor = null;
        detailsHud = null;
        details = null;
        editTranslations = new List<HudListingTextEditor.Draft>();
        detailsSnapshot = "";
        mediaData = null;
        displayedMedia = null;
        detailsLanguage = "en";
    }

    /// <summary>Flushes the live editor, then gives the administrator one chance before leaving unsent edits.</summary>
    private async Task<bool> DiscardDetails()
    {
        // A failed flush blocks whatever action asked, because false tells the caller to stop.
        if (editTextEditor is not null && !await editTextEditor.FlushAsync())
        {
            return false;
        }
        return !DetailsDirty || await Application.Current!.Windows[0].Page!.DisplayAlertAsync(
            DORVIDEX.Localization.UiText.T("Änderungen verwerfen?"), DORVIDEX.Localization.UiText.T("Ungespeicherte HUD-Angaben verwerfen?"), DORVIDEX.Localization.UiText.T("Verwerfen"), DORVIDEX.Localization.UiText.T("Abbrechen"));
    }

    /// <summary>
    /// Closes the panel after the discard check; nothing happens while an operation is running.
    /// </summary>
    private async Task CloseDetails()
    {
        if (busy || !await DiscardDetails())
        {
            return;
        }
        ResetDetails();
    }

    /// <summary>
    /// Clicking the button of the HUD whose details are open closes them. Otherwise the details are
    /// loaded and shown in whichever view rendered the button.
    /// </summary>
    private async Task OpenDetails(CloudHud hud, bool editing)
    {
        if (busy || !await DiscardDetails())
        {
            return;
        }
        if (detailsHud?.Id == hud.Id)
        {
            ResetDetails();
            return;
        }
        await Run(async cancel =>
        {
            var value = await Cloud.Api.Get<CloudHudDetails>($"huds/{hud.Id}/details", cancel);
            EnsureCurrent();
            SetDetails(hud, value);
        }, DORVIDEX.Localization.UiText.T("HUD-Details werden geladen …"));
    }

    /// <summary>
    /// Switching the language hides the shown medium, because it may belong to the previous
    /// language.
    /// </summary>
    private void DetailsLanguageChanged(string value)
    {
        detailsLanguage = value;
        mediaData = null;
        displayedMedia = null;
    }

    /// <summary>
    /// Flushes the live editor and sends every draft together with the revision the details were
    /// loaded with. SetDetails with the saved result takes a new snapshot, so the panel is clean
    /// afterwards.
    /// </summary>
    private Task SaveDetails() => Run(async cancel =>
    {
        if (editTextEditor is not null && !await editTextEditor.FlushAsync())
        {
            return;
        }
        if (detailsHud is not { } hud || details is not { } expected)
        {
            return;
        }
        var saved = await Cloud.Api.Write<CloudHudDetails>(HttpMethod.Put, $"huds/{hud.Id}/details",
            new SetHudDetails(expected.Revision, editTranslations.Select(t => t.Input()).ToArray()), cancel);
        EnsureCurrent();
        SetDetails(hud, saved);
        message = DORVIDEX.Localization.UiText.T("HUD-Angaben gespeichert.");
    }, DORVIDEX.Localization.UiText.T("HUD-Angaben werden gespeichert …"));

    /// <summary>
    /// Downloads one medium into memory and shows it as a data URI. The limit depends on the kind:
    /// 50,000,000 bytes for a demo, 5,000,000 for a preview and 10,000,000 for anything else.
    /// </summary>
    private Task ShowMedia(CloudHudMedia medium) => Run(async cancel =>
    {
        if (detailsHud is not { } hud)
        {
            return;
        }
        using var response = await Cloud.Api.SendTransfer(HttpMethod.Get, $"huds/{hud.Id}/media/{medium.Id}", null, cancel);
        var maximum = medium.Kind == "demo" ? 50_000_000 : medium.Kind == "preview" ? 5_000_000 : 10_000_000;
        // The declared content type must be one of the four allowed types. When the server states
        // a Content-Length, a length above the limit is rejected before anything is read. A
        // missing length compares as false here and is caught by the loop below.
        if (medium.ContentType is not ("image/png" or "image/jpeg" or "image/webp" or "video/mp4") ||
            response.Content.Headers.ContentLength > maximum)
        {
            throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Die Mediendatei konnte nicht geladen werden."));
        }
        var reporter = TransferReporter(DORVIDEX.Localization.UiText.T("HUD-Medium wird geladen …"));
        var length = response.Content.Headers.ContentLength;
        // The initial report with 0 bytes shows the bar at once; length may be null when the
        // server gives no size.
        reporter.Report(new ApiClient.TransferProgress(0, length));
        var input = await response.Content.ReadAsStreamAsync(cancel);
        await using (input)
        using (var output = new MemoryStream())
        {
            // Copies in 81,920-byte chunks and stops as soon as the next chunk would pass the
            // limit. Example: for a preview with 4,950,000 bytes buffered, a further 81,920-byte
            // chunk gives 5,031,920 and fails.
            var buffer = new byte[81_920];
            int read;
            while ((read = await input.ReadAsync(buffer, cancel)) > 0)
            {
                if (output.Length + read > maximum)
                {
                    throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Die Mediendatei konnte nicht geladen werden."));
                }
                await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                reporter.Report(new ApiClient.TransferProgress(output.Length, length));
            }
            EnsureCurrent();
            // GetBuffer with an explicit length encodes only the written bytes, without first
            // copying the stream to an array. The workspace is checked once more before the result
            // is shown.
            mediaData = "data:" + medium.ContentType + ";base64," +
                Convert.ToBase64String(output.GetBuffer(), 0, (int)output.Length);
            displayedMedia = medium;
        }
    }, DORVIDEX.Localization.UiText.T("HUD-Medium wird geladen …"), cancellable: true);

    /// <summary>
    /// Uploads one or more files as media of one kind for the language selected when the upload
    /// started. The picker step cannot be cancelled; the upload steps can.
    /// </summary>
    private Task UploadMedia(string kind) => Run(async cancel =>
    {
        if (detailsHud is not { } hud || details is null)
        {
            return;
        }
        // The language is read before the picker opens, so every file goes to the same language.
        var targetLanguage = detailsLanguage;
        canCancel = false;
        Phase(DORVIDEX.Localization.UiText.T("HUD-Medium auswählen …"));
        // Only the gallery allows several files. A single pick that returns null becomes a
        // one-element array holding null, which the loop skips, so closing the picker ends without
        // an upload.
        var files = kind == "gallery"
            ? (await FilePicker.Default.PickMultipleAsync(new PickOptions
            {
                PickerTitle = DORVIDEX.Localization.UiText.T("HUD-Bilder auswählen (PNG, JPEG oder WebP)")
            }))?.ToArray() ?? Array.Empty<FileResult>()
            : new[]
            {
                await FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = kind == "demo" ? DORVIDEX.Localization.UiText.T("MP4-Demo auswählen") : DORVIDEX.Localization.UiText.T("HUD-Bilder auswählen (PNG, JPEG oder WebP)")
                })
            };
        EnsureCurrent();
        // A cancel that arrived while the picker was open is honoured before any file is read.
        cancel.ThrowIfCancellationRequested();
        canCancel = true;
        foreach (var file in files)
        {
            if (file is null || string.IsNullOrWhiteSpace(file.FileName))
            {
                continue;
            }
            var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
            var contentType = extension switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                ".mp4" => "video/mp4",
                _ => ""
            };
            // The content type comes from the file extension alone. A demo must be MP4, and other
            // kinds must not be MP4. Example: "clip.MP4" becomes ".mp4", which is accepted only
            // for a demo; ".gif" is rejected for every kind.
            if (contentType.Length == 0 || (kind == "demo" && contentType != "video/mp4") || (kind != "demo" && contentType == "video/mp4"))
            {
                throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Bitte eine passende Bilddatei oder für die Demo eine MP4-Datei auswählen."));
            }
            await using var stream = await file.OpenReadAsync();
            var maximum = kind == "preview" ? 5_000_000 : kind == "gallery" ? 10_000_000 : 50_000_000;
            // The size is checked before uploading only when the stream can report its length;
            // otherwise the file is sent without this check.
            if (stream.CanSeek && stream.Length > maximum)
            {
                throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Die Datei ist zu groß für den Upload."));
            }
            // Each file gets its own phase, so the bar restarts at zero and shows that file's
            // name.
            Phase(DORVIDEX.Localization.UiText.T("HUD-Medium wird hochgeladen …"), file.FileName);
            using var content = new ApiClient.ProgressStreamContent(
                stream, TransferReporter(DORVIDEX.Localization.UiText.T("HUD-Medium wird hochgeladen …"), uploading: true), cancel);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            // The file name is sent percent-escaped in a custom header and also as the RFC 5987
            // filename* parameter of Content-Disposition.
            content.Headers.TryAddWithoutValidation("X-File-Name", Uri.EscapeDataString(file.FileName));
            content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
            {
                FileNameStar = file.FileName
            };
            // Set before sending, so a cancel from now on warns that the server may already hold
            // the file.
            uploadStarted = true;
            // The expected revision is read from details for each file. Because each response
            // replaces details, the next file in a gallery batch uses the revision the previous
            // upload returned.
            using var response = await Cloud.Api.SendTransfer(HttpMethod.Post,
                $"huds/{hud.Id}/media/{Uri.EscapeDataString(targetLanguage)}/{kind}?expectedRevision={details!.Revision}", content, cancel);
            var value = await response.Content.ReadFromJsonAsync<CloudHudDetails>(cancel);
            EnsureCurrent();
            details = value;
            mediaData = null;
            displayedMedia = null;
            message = DORVIDEX.Localization.UiText.T("HUD-Medien gespeichert.");
        }
    }, DORVIDEX.Localization.UiText.T("HUD-Medium auswählen …"), cancellable: true);

    /// <summary>
    /// Deletes only media of the language being edited; English fallback media shown under another
    /// language cannot be removed from there. The returned details replace the local copy, and the
    /// shown medium is hidden if it was the one removed.
    /// </summary>
    private Task DeleteMedia(CloudHudMedia medium) => Run(async cancel =>
    {
        if (detailsHud is not { } hud || details is not { } expected || medium.Language != detailsLanguage)
        {
            return;
        }
        using var response = await Cloud.Api.Send(HttpMethod.Delete, $"huds/{hud.Id}/media/{medium.Id}?expectedRevision={expected.Revision}", null, cancel);
        var value = await response.Content.ReadFromJsonAsync<CloudHudDetails>(cancel);
        EnsureCurrent();
        details = value;
        if (displayedMedia?.Id == medium.Id)
        {
            mediaData = null;
            displayedMedia = null;
        }
        message = DORVIDEX.Localization.UiText.T("HUD-Medium entfernt.");
    }, DORVIDEX.Localization.UiText.T("HUD-Medium wird entfernt …"));

    /// <summary>
    /// Flips the listing flag. The message uses the hud object captured before the reload, so
    /// hud.Listed still holds the old state and the wording matches the change just made.
    /// </summary>
    private Task Listing(CloudHud hud) => Run(async cancel =>
    {
        await Cloud.Api.Change(HttpMethod.Put, $"huds/{hud.Id}/listing", new SetHudVisibility(!hud.Listed), cancel);
        await Load(cancel);
        message = hud.Listed
            ? DORVIDEX.Localization.UiText.T("HUD aus dem Verzeichnis genommen. Bestehende Freigaben bleiben erhalten.")
            : DORVIDEX.Localization.UiText.T("HUD im Verzeichnis sichtbar, sobald eine Version freigegeben ist.");
    });

    /// <summary>
    /// Toggles the grants panel; opening it loads the grant rows of that HUD. A pending revoke is
    /// always cleared.
    /// </summary>
    private Task Grants(CloudHud hud)
    {
        CancelRevoke();
        if (grantHud?.Id == hud.Id)
        {
            grantHud = null;
            return Task.CompletedTask;
        }
        return Run(async cancel =>
        {
            var value = await Cloud.Api.Get<CloudGrant[]>($"huds/{hud.Id}/grants", cancel);
            EnsureCurrent();
            grantHud = hud;
            grants = value;
        });
    }

    /// <summary>
    /// Approves or revokes access for one workspace. Without an explicit workspace, the typed code
    /// is parsed, and a parse error ends up as Run's error message. The grant list is reloaded and
    /// the code field and pending revoke are cleared.
    /// </summary>
    private Task Grant(CloudHud hud, bool approved, Guid? workspace = null) => Run(async cancel =>
    {
        var target = workspace ?? Guid.Parse(grantWorkspace);
        await Cloud.Api.Change(HttpMethod.Put, $"huds/{hud.Id}/grants/{target}", new SetHudGrant(approved), cancel);
        var updated = await Cloud.Api.Get<CloudGrant[]>($"huds/{hud.Id}/grants", cancel);
        grants = updated;
        message = approved
            ? DORVIDEX.Localization.UiText.F("{0} freigegeben.", GrantTarget(target))
            : DORVIDEX.Localization.UiText.F("Zugriff für {0} entzogen. Bereits laufende Ausgaben dürfen enden.", GrantTarget(target));
        grantWorkspace = "";
        CancelRevoke();
    });

    /// <summary>
    /// Uploads a package file as a new release. Closing the picker ends quietly. The reply decides
    /// between the immediately approved wording and the waiting-for-review wording, with the
    /// version left out when the reply is empty.
    /// </summary>
    private Task Upload(CloudHud hud) => Run(async cancel =>
    {
        canCancel = false;
        Phase(DORVIDEX.Localization.UiText.T("HUD-Paket auswählen …"));
        var file = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = DORVIDEX.Localization.UiText.T("HUD-Paket auswählen (.souhud oder .zip)")
        });
        if (file is null)
        {
            return;
        }
        EnsureCurrent();
        cancel.ThrowIfCancellationRequested();
        // Only after a file is chosen and the workspace checked does the operation become
        // cancellable.
        canCancel = true;
        Phase(DORVIDEX.Localization.UiText.T("Upload wird vorbereitet …"), file.FileName);
        await using var stream = await file.OpenReadAsync();
        using var content = new ApiClient.ProgressStreamContent(stream, TransferReporter(DORVIDEX.Localization.UiText.T("HUD wird hochgeladen …"), uploading: true), cancel);
        uploadStarted = true;
        using var response = await Cloud.Api.SendTransfer(HttpMethod.Post, $"huds/{hud.Id}/releases", content, cancel);
        var version = await response.Content.ReadFromJsonAsync<CloudRelease>(cancel);
        message = version?.State == "approved"
            ? DORVIDEX.Localization.UiText.F("{0}{1} erfolgreich hochgeladen und durch Creator-Vertrauen direkt freigegeben.", hud.Name, " · " + version.Version)
            : DORVIDEX.Localization.UiText.F("{0}{1} erfolgreich hochgeladen. Die Version wartet jetzt auf Staff-Prüfung.", hud.Name, version is null ? "" : " · " + version.Version);
    }, DORVIDEX.Localization.UiText.T("HUD-Paket auswählen …"), cancellable: true);

    /// <summary>
    /// Sequence numbers are fixed per call site, as Blazor's diffing requires; the helper methods
    /// open regions so their numbers can restart at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cast-management cloud-management cloud-hud-management");
        builder.AddAttribute(2, "aria-busy", busy ? "true" : "false");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cloud-section-heading");
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "h2");
        builder.AddContent(7, Publishing ? DORVIDEX.Localization.UiText.T("Eigene Veröffentlichungen") : DORVIDEX.Localization.UiText.T("HUD-Verzeichnis"));
        builder.CloseElement();
        builder.OpenElement(8, "p");
        builder.AddContent(9, DORVIDEX.Localization.UiText.T("Für"));
        builder.AddContent(10, " ");
        builder.AddContent(11, WorkspaceName);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "disabled", busy);
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
        RenderIcon(builder, 15, "refresh");
        builder.AddContent(16, DORVIDEX.Localization.UiText.T("Aktualisieren"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<ToastMessage>(17);
        // The toast stays empty while busy and shows the last message afterwards. Revision follows
        // operation, so each new operation counts as a new notice.
        builder.AddComponentParameter(18, "Text", busy ? null : message);
        // Failure wins, then a user cancel (a warning if an upload had started, otherwise
        // informational), then noticeKind.
        builder.AddComponentParameter(19, "Kind", failed ? "error" : cancelling ? (uploadStarted ? "warning" : "info") : noticeKind);
        builder.AddComponentParameter(20, "Title", DORVIDEX.Localization.UiText.T("HUD-Verzeichnis"));
        builder.AddComponentParameter(21, "Revision", (long)operation);
        builder.CloseComponent();

        // The progress panel exists only while busy. The cancel callback is passed only while
        // canCancel holds.
        if (busy)
        {
            builder.OpenComponent<OperationProgress>(22);
            builder.AddComponentParameter(23, "Label", progress);
            builder.AddComponentParameter(24, "Detail", progressDetail);
            builder.AddComponentParameter(25, "BytesTransferred", transferred);
            builder.AddComponentParameter(26, "TotalBytes", totalBytes);
            builder.AddComponentParameter(27, "Cancel", canCancel ? EventCallback.Factory.Create(this, CancelTransfer) : default(EventCallback));
            builder.AddComponentParameter(28, "Cancelling", cancelling);
            builder.CloseComponent();
        }

        // Disabling the fieldset during an operation disables every input and button inside it.
        // The publishing view waits for the first load, while the catalog renders its own empty
        // state.
        builder.OpenElement(29, "fieldset");
        builder.AddAttribute(30, "class", "cloud-content cloud-hud-content");
        builder.AddAttribute(31, "disabled", busy);
        if (!Publishing)
        {
            RenderCatalog(builder, 32);
        }
        else if (loaded)
        {
            RenderPublishing(builder, 33);
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The region gives the icon its own sequence numbering, so the helper can be called from any
    /// position.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DorvidexIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderFallbackBadge(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "hud-listing-fallback-badge");
        builder.AddContent(2, DORVIDEX.Localization.UiText.T("Englische Fassung (en)"));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders nothing for a null URL, which is what SafeUrl returns for rejected values. Links
    /// open in a new window without an opener or referrer.
    /// </summary>
    private static void RenderLink(RenderTreeBuilder builder, int sequence, string? url, string label)
    {
        if (url is null)
        {
            return;
        }
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "href", url);
        builder.AddAttribute(2, "target", "_blank");
        builder.AddAttribute(3, "rel", "noopener noreferrer");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows terms or license as a collapsible block of rendered Markdown. Nothing renders for
    /// blank text. The badge appears when the text comes from English while the UI uses another
    /// language.
    /// </summary>
    private static void RenderLegalText(RenderTreeBuilder builder, int sequence, CloudHudDetails value, HudTranslation content,
        string? text, Func<HudTranslation, string?> select, string title)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        var language = TextLanguage(value, content.Language, select);
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "hud-listing-legal-text");
        builder.OpenElement(2, "summary");
        builder.AddContent(3, title);
        if (language == "en" && DORVIDEX.Localization.UiText.Language != "en")
        {
            RenderFallbackBadge(builder, 4);
        }
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "hud-listing-markdown-text hud-markdown");
        builder.AddAttribute(7, "lang", language);
        // HudMarkdown.Render output is inserted as raw markup via MarkupString.
        builder.AddContent(8, (MarkupString)DORVIDEX.Localization.HudMarkdown.Render(text));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The thumbnail's open callback is ShowMedia, so clicking it downloads the full medium into
    /// the shared media view.
    /// </summary>
    private void RenderThumbnail(RenderTreeBuilder builder, int sequence, CloudHud hud, CloudHudMedia medium)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<HudMediaThumbnail>(0);
        builder.AddComponentParameter(1, "HudId", hud.Id);
        builder.AddComponentParameter(2, "Media", medium);
        builder.AddComponentParameter(3, "Label", MediaLabel(medium));
        builder.AddComponentParameter(4, "Open", EventCallback.Factory.Create<CloudHudMedia>(this, ShowMedia));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows the medium held in mediaData: a demo as a video element, every other kind as an image.
    /// Nothing renders until both the data and the medium are set.
    /// </summary>
    private void RenderDisplayedMedia(RenderTreeBuilder builder, int sequence, CloudHud hud)
    {
        if (mediaData is null || displayedMedia is not { } shown)
        {
            return;
        }
        builder.OpenRegion(sequence);
        if (shown.Kind == "demo")
        {
            builder.OpenElement(0, "video");
            builder.AddAttribute(1, "class", "hud-listing-media");
            builder.AddAttribute(2, "src", mediaData);
            builder.AddAttribute(3, "controls");
            builder.AddAttribute(4, "preload", "metadata");
            builder.AddAttribute(5, "aria-label", DORVIDEX.Localization.UiText.T("HUD-Demo"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "class", "hud-listing-media");
            builder.AddAttribute(8, "src", mediaData);
            builder.AddAttribute(9, "alt", DORVIDEX.Localization.UiText.F("{0} im Einsatz", hud.Name));
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// One section tab. The active tab is marked with a class and aria-pressed, and clicking
    /// switches the mode and rebuilds the list.
    /// </summary>
    private void RenderCatalogButton(RenderTreeBuilder builder, int sequence, string mode, string label, int count)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", catalogMode == mode ? "active" : "");
        builder.AddAttribute(2, "aria-pressed", catalogMode == mode ? "true" : "false");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCatalog(mode)));
        builder.AddContent(4, label);
        builder.AddContent(5, " ");
        builder.OpenElement(6, "span");
        builder.AddContent(7, count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws the subscriber catalog: a back button while a HUD is focused, otherwise the section
    /// tabs; then the HUD list and the workspace code other creators need for a direct grant.
    /// </summary>
    private void RenderCatalog(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "support");
        builder.AddContent(2, DORVIDEX.Localization.UiText.T("Abos gelten für diesen Workspace. HUDs deines persönlichen Workspaces stehen dir auch hier zur Verfügung."));
        builder.CloseElement();
        if (loaded)
        {
            if (focusedHudId is not null)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "actions");
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFocus));
                RenderIcon(builder, 7, "arrow-back-up");
                builder.AddContent(8, DORVIDEX.Localization.UiText.T("Alle HUDs anzeigen"));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(9, "nav");
                builder.AddAttribute(10, "class", "hud-catalog-sections");
                builder.AddAttribute(11, "aria-label", DORVIDEX.Localization.UiText.T("HUD-Auswahl"));
                // The counts use the same predicates as VisibleHuds, so each tab's number equals
                // the entries it shows.
                RenderCatalogButton(builder, 12, "available", DORVIDEX.Localization.UiText.T("Meine verfügbaren HUDs"), huds.Count(HasAccess));
                RenderCatalogButton(builder, 13, "discover", DORVIDEX.Localization.UiText.T("Weitere HUDs entdecken"), huds.Count(h => !HasAccess(h) && !Requested(h)));
                RenderCatalogButton(builder, 14, "requested", DORVIDEX.Localization.UiText.T("Zugriff angefragt"), huds.Count(Requested));
                RenderCatalogButton(builder, 15, "all", DORVIDEX.Localization.UiText.T("Alle HUDs"), huds.Length);
                builder.CloseElement();
                builder.OpenElement(16, "p");
                builder.AddAttribute(17, "class", "support");
                builder.AddContent(18, catalogMode == "available"
                    ? DORVIDEX.Localization.UiText.T("Abonnierte und direkt freigegebene HUDs stehen hier zur Installation bereit. Bereits installierte HUDs findest du darunter.")
                    : catalogMode == "requested"
                        ? DORVIDEX.Localization.UiText.T("Diese HUDs warten auf die Freigabe des Erstellers.")
                        : DORVIDEX.Localization.UiText.T("Entdecke weitere HUDs und abonniere sie oder frage den Zugriff für deinen Workspace an."));
                builder.CloseElement();
            }
            builder.OpenComponent<DataList<CloudHud>>(19);
            builder.AddComponentParameter(20, "HudListing", true);
            builder.AddComponentParameter(21, "Items", VisibleHuds);
            builder.AddComponentParameter(22, "ItemKey", (Func<CloudHud, object>)(h => h.Id));
            builder.AddComponentParameter(23, "SearchText", (Func<CloudHud, string>)(h => h.Name));
            builder.AddComponentParameter(24, "SortText", (Func<CloudHud, string>)CatalogSort);
            builder.AddComponentParameter(25, "AlwaysShowSearch", true);
            builder.AddComponentParameter(26, "Filters", Filters);
            builder.AddComponentParameter(27, "Label", DORVIDEX.Localization.UiText.T("Online-HUDs"));
            builder.AddComponentParameter(28, "EmptyText", DORVIDEX.Localization.UiText.T("In diesem Bereich sind derzeit keine HUDs vorhanden."));
            // Each list row is drawn by RenderCatalogHud.
            builder.AddAttribute(29, "ChildContent", (RenderFragment<CloudHud>)(hud => content => RenderCatalogHud(content, hud)));
            // The key is listGeneration, so changing the section or the focus creates a new list
            // instance.
            builder.SetKey(listGeneration);
            builder.CloseComponent();
        }
        else if (!busy)
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "empty-state");
            builder.AddContent(32, DORVIDEX.Localization.UiText.T("Das Online-Verzeichnis konnte nicht geladen werden. Deine installierten HUDs bleiben unter „Installiert“ verfügbar."));
            builder.CloseElement();
        }
        builder.OpenElement(33, "details");
        builder.AddAttribute(34, "class", "cloud-disclosure cloud-hud-access");
        builder.OpenElement(35, "summary");
        builder.AddContent(36, DORVIDEX.Localization.UiText.T("Direkte Freigabe erhalten"));
        builder.CloseElement();
        builder.OpenElement(37, "p");
        builder.AddContent(38, DORVIDEX.Localization.UiText.T("Gib diesen Workspace-Code an den HUD-Ersteller weiter, damit er deinen Workspace freischalten kann."));
        builder.CloseElement();
        builder.OpenElement(39, "label");
        builder.AddContent(40, DORVIDEX.Localization.UiText.T("Workspace-Code"));
        builder.OpenElement(41, "input");
        builder.AddAttribute(42, "readonly");
        // The code is the current workspace id, shown read-only.
        builder.AddAttribute(43, "value", Sync.Current?.Id);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws one catalog row with its access state, one action and, when open, the details and
    /// version panels.
    /// </summary>
    private void RenderCatalogHud(RenderTreeBuilder builder, CloudHud hud)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "cloud-hud-entry");
        builder.AddAttribute(2, "aria-labelledby", $"catalog-hud-{hud.Id}");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cast-list-heading");
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "h2");
        builder.AddAttribute(7, "id", $"catalog-hud-{hud.Id}");
        builder.AddContent(8, hud.Name);
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddContent(10, VisibilityName(hud.Visibility));
        builder.AddContent(11, " · ");
        builder.AddContent(12, AccessLabel(hud));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "row-actions");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "aria-expanded", detailsHud?.Id == hud.Id ? "true" : "false");
        builder.AddAttribute(17, "aria-controls", $"catalog-details-{hud.Id}");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetails(hud, false)));
        builder.AddContent(19, DORVIDEX.Localization.UiText.T("HUD-Details"));
        builder.CloseElement();
        // Access with an installed package offers a version check; access without one offers
        // Install. A pending request shows a note. A listed, non-private HUD offers subscribing
        // only to a user with the Manager role; everyone else sees a hint.
        if (HasAccess(hud))
        {
            if (InstalledHud(hud))
            {
                builder.OpenElement(20, "button");
                // The version check goes through Run with LoadVersions alone, which opens the
                // version panel below this row.
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(cancel => LoadVersions(hud, cancel))));
                RenderIcon(builder, 22, "search");
                builder.AddContent(23, DORVIDEX.Localization.UiText.T("Version prüfen"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "class", "primary");
                builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Install(hud)));
                RenderIcon(builder, 27, "download");
                builder.AddContent(28, DORVIDEX.Localization.UiText.T("Installieren"));
                builder.CloseElement();
            }
        }
        else if (Requested(hud))
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "support");
            builder.AddContent(31, DORVIDEX.Localization.UiText.T("Anfrage wartet auf Freigabe"));
            builder.CloseElement();
        }
        else if (hud.Listed && hud.Visibility != "private" && Sync.Current?.Role == "Manager")
        {
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "class", "primary");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Subscribe(hud)));
            RenderIcon(builder, 35, "plus");
            // Open HUDs are subscribed at once; other visibilities send an access request that
            // waits for approval.
            builder.AddContent(36, hud.Visibility == "open" ? DORVIDEX.Localization.UiText.T("Abonnieren") : DORVIDEX.Localization.UiText.T("Zugriff anfragen"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "support");
            builder.AddContent(39, hud.Visibility == "private"
                ? DORVIDEX.Localization.UiText.T("Direkte Freigabe erforderlich")
                : DORVIDEX.Localization.UiText.T("Ein Workspace-Verwalter kann Zugriff anfordern"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (detailsHud?.Id == hud.Id && details is { } value)
        {
            RenderCatalogDetails(builder, 40, hud, value);
        }

        builder.OpenElement(41, "section");
        builder.AddAttribute(42, "id", $"catalog-versions-{hud.Id}");
        builder.AddAttribute(43, "class", "cloud-hud-versions");
        builder.AddAttribute(44, "aria-label", DORVIDEX.Localization.UiText.F("Aktuelles Paket von {0}", hud.Name));
        // The versions section is always rendered but hidden unless this HUD is selectedHud.
        builder.AddAttribute(45, "hidden", selectedHud?.Id != hud.Id);
        if (selectedHud?.Id == hud.Id)
        {
            if (releases.Length == 0)
            {
                builder.OpenElement(46, "p");
                builder.AddAttribute(47, "class", "support");
                builder.AddContent(48, DORVIDEX.Localization.UiText.T("Noch keine freigegebene Version verfügbar."));
                builder.CloseElement();
            }
            // Sorts with HudPackageStore.CompareVersions descending and shows only the first
            // release. The update button appears only when UpdateAvailable finds an older
            // installed version.
            foreach (var release in releases.OrderByDescending(r => r.Version, Comparer<string>.Create(HudPackageStore.CompareVersions)).Take(1))
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "cast-list-heading cloud-hud-version");
                builder.SetKey(release.Id);
                builder.OpenElement(51, "div");
                builder.OpenElement(52, "h3");
                builder.AddContent(53, DORVIDEX.Localization.UiText.T("Aktuell: Version"));
                builder.AddContent(54, " ");
                builder.AddContent(55, release.Version);
                builder.CloseElement();
                builder.OpenElement(56, "p");
                builder.AddAttribute(57, "class", "support");
                builder.AddContent(58, installedReleases.Contains(release.Id)
                    ? DORVIDEX.Localization.UiText.T("Auf diesem Rechner installiert")
                    : DORVIDEX.Localization.UiText.T("Wird beim Installieren oder Aktualisieren verwendet"));
                builder.CloseElement();
                builder.CloseElement();
                if (HasAccess(hud) && UpdateAvailable(hud, release))
                {
                    builder.OpenElement(59, "button");
                    builder.AddAttribute(60, "class", "primary");
                    builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Install(hud)));
                    RenderIcon(builder, 62, "refresh");
                    builder.AddContent(63, DORVIDEX.Localization.UiText.T("HUD aktualisieren"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Read-only listing details in the UI language with English fallbacks, as merged by
    /// ContentFor. It covers description, author, links, legal texts, image thumbnails and a demo
    /// button, followed by the shared media view.
    /// </summary>
    private void RenderCatalogDetails(RenderTreeBuilder builder, int sequence, CloudHud hud, CloudHudDetails value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", $"catalog-details-{hud.Id}");
        builder.AddAttribute(2, "class", "hud-listing-details");
        builder.AddAttribute(3, "aria-label", DORVIDEX.Localization.UiText.T("HUD-Details"));
        var content = ContentFor(value);
        if (content is not null)
        {
            if (!string.IsNullOrWhiteSpace(content.Description))
            {
                // The badge depends on where the description actually came from, not on
                // ContentFor's language, because single fields may fall back to English.
                var language = TextLanguage(value, content.Language, t => t.Description);
                if (language == "en" && DORVIDEX.Localization.UiText.Language != "en")
                {
                    RenderFallbackBadge(builder, 4);
                }
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "hud-listing-markdown-text hud-markdown");
                builder.AddAttribute(7, "lang", language);
                builder.AddContent(8, (MarkupString)DORVIDEX.Localization.HudMarkdown.Render(content.Description));
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(content.Author))
            {
                builder.OpenElement(9, "p");
                builder.OpenElement(10, "strong");
                builder.AddContent(11, DORVIDEX.Localization.UiText.T("Autor"));
                builder.AddContent(12, ":");
                builder.CloseElement();
                builder.AddContent(13, " ");
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "lang", TextLanguage(value, content.Language, t => t.Author));
                builder.AddContent(16, content.Author);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "actions hud-listing-links");
            RenderLink(builder, 19, SafeUrl(content.AuthorUrl), DORVIDEX.Localization.UiText.T("Autor-URL"));
            RenderLink(builder, 20, SafeUrl(content.ImprintUrl), DORVIDEX.Localization.UiText.T("Impressum-URL"));
            RenderLink(builder, 21, SafeUrl(content.PrivacyUrl), DORVIDEX.Localization.UiText.T("Datenschutz-URL"));
            builder.CloseElement();
            RenderLegalText(builder, 22, value, content, content.Terms, t => t.Terms, DORVIDEX.Localization.UiText.T("Nutzungsbedingungen"));
            RenderLegalText(builder, 23, value, content, content.License, t => t.License, DORVIDEX.Localization.UiText.T("Lizenz"));

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "hud-listing-media-grid hud-listing-catalog-media");
            // The preview comes first, then the gallery. The demo has no thumbnail here and is
            // opened by its own button.
            var images = (content.Preview is { } preview ? new[] { preview } : Array.Empty<CloudHudMedia>()).Concat(content.Gallery);
            foreach (var medium in images)
            {
                builder.OpenElement(26, "article");
                builder.AddAttribute(27, "class", "hud-listing-media-card");
                builder.SetKey(medium.Id);
                RenderThumbnail(builder, 28, hud, medium);
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "hud-listing-media-card-info");
                builder.OpenElement(31, "strong");
                builder.AddContent(32, MediaLabel(medium));
                builder.CloseElement();
                // A medium whose language is English, shown under another UI language, is marked
                // as a fallback.
                if (medium.Language == "en" && DORVIDEX.Localization.UiText.Language != "en")
                {
                    RenderFallbackBadge(builder, 33);
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (content.Demo is { } demo)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "actions");
                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowMedia(demo)));
                builder.AddContent(38, DORVIDEX.Localization.UiText.T("Demo abspielen"));
                builder.CloseElement();
                builder.CloseElement();
            }
            // The "nothing yet" note appears only when all these fields are null. Empty strings do
            // not count as missing in this check.
            if (content.Description is null && content.Author is null && content.Terms is null && content.License is null &&
                content.Preview is null && content.Gallery.Length == 0 && content.Demo is null)
            {
                builder.OpenElement(39, "p");
                builder.AddAttribute(40, "class", "support");
                builder.AddContent(41, DORVIDEX.Localization.UiText.T("Noch keine zusätzlichen Angaben hinterlegt."));
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(42, "p");
            builder.AddAttribute(43, "class", "support");
            builder.AddContent(44, DORVIDEX.Localization.UiText.T("Noch keine zusätzlichen Angaben hinterlegt."));
            builder.CloseElement();
        }
        RenderDisplayedMedia(builder, 45, hud);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Creator view. Without a publisher organization it shows a note instead of the create form.
    /// The list below still renders and contains only HUDs of publisher organizations.
    /// </summary>
    private void RenderPublishing(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        if (!orgs.Any(o => o.Publisher))
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "empty-state");
            builder.AddContent(2, DORVIDEX.Localization.UiText.T("Zum Veröffentlichen benötigst du eine Organisation mit Publisher-Berechtigung. Beides verwaltest du unter „Konto & Workspaces → Organisationen“."));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(3, "details");
            builder.AddAttribute(4, "class", "cloud-disclosure cloud-hud-create");
            builder.OpenElement(5, "summary");
            RenderIcon(builder, 6, "plus");
            builder.AddContent(7, DORVIDEX.Localization.UiText.T("Neues HUD anlegen"));
            builder.CloseElement();
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "cloud-form");

            builder.OpenElement(10, "label");
            builder.AddContent(11, DORVIDEX.Localization.UiText.T("Organisation"));
            builder.OpenElement(12, "select");
            // The select is bound to a Guid through BindConverter. The first option carries
            // Guid.Empty, which stands for no choice.
            builder.AddAttribute(13, "value", BindConverter.FormatValue(publisherOrg));
            builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder<Guid>(this, value => publisherOrg = value, publisherOrg));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(15, "option");
            builder.AddAttribute(16, "value", Guid.Empty);
            builder.AddContent(17, DORVIDEX.Localization.UiText.T("Bitte wählen"));
            builder.CloseElement();
            foreach (var organization in orgs.Where(o => o.Publisher))
            {
                builder.OpenElement(18, "option");
                builder.AddAttribute(19, "value", organization.Id);
                builder.AddContent(20, organization.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(21, "label");
            builder.AddContent(22, DORVIDEX.Localization.UiText.T("HUD-Name"));
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "maxlength", "100");
            builder.AddAttribute(25, "value", BindConverter.FormatValue(hudName));
            builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, value => hudName = value, hudName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(27, "label");
            builder.AddContent(28, DORVIDEX.Localization.UiText.T("Zugang"));
            builder.OpenElement(29, "select");
            builder.AddAttribute(30, "value", BindConverter.FormatValue(visibility));
            builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, value => visibility = value, visibility));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(32, "option");
            builder.AddAttribute(33, "value", "private");
            builder.AddContent(34, DORVIDEX.Localization.UiText.T("Nur direkte Freigaben"));
            builder.CloseElement();
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", "open");
            builder.AddContent(37, DORVIDEX.Localization.UiText.T("Frei abonnierbar"));
            builder.CloseElement();
            builder.OpenElement(38, "option");
            builder.AddAttribute(39, "value", "approval");
            builder.AddContent(40, DORVIDEX.Localization.UiText.T("Verzeichnis mit Freigabe"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<HudListingTextEditor>(41);
            builder.AddComponentParameter(42, "Translations", createTranslations);
            // The reference capture lets CreateHud flush this editor before sending.
            builder.AddComponentReferenceCapture(43, value => createTextEditor = (HudListingTextEditor)value);
            builder.CloseComponent();
            builder.OpenElement(44, "p");
            builder.AddAttribute(45, "class", "support");
            builder.AddContent(46, DORVIDEX.Localization.UiText.T("Preview, Galerie und Demo kannst du direkt nach dem Anlegen hinzufügen. Die Angaben und Medien gehören zum HUD, nicht zum Paket."));
            builder.CloseElement();
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "actions");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "primary");
            // Creating requires a chosen organization and a non-blank name.
            builder.AddAttribute(51, "disabled", publisherOrg == Guid.Empty || string.IsNullOrWhiteSpace(hudName));
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateHud));
            RenderIcon(builder, 53, "plus");
            builder.AddContent(54, DORVIDEX.Localization.UiText.T("HUD anlegen"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenComponent<DataList<CloudHud>>(55);
        builder.AddComponentParameter(56, "HudListing", true);
        // HUDs whose organization is not among the publisher organizations in orgs are left out.
        builder.AddComponentParameter(57, "Items", huds.Where(h => orgs.Any(o => o.Id == h.OrganizationId && o.Publisher)));
        builder.AddComponentParameter(58, "ItemKey", (Func<CloudHud, object>)(h => h.Id));
        builder.AddComponentParameter(59, "SearchText", (Func<CloudHud, string>)(h => h.Name));
        builder.AddComponentParameter(60, "Label", DORVIDEX.Localization.UiText.T("Eigene HUDs"));
        builder.AddComponentParameter(61, "EmptyText", DORVIDEX.Localization.UiText.T("Noch keine eigenen HUDs angelegt."));
        builder.AddAttribute(62, "ChildContent", (RenderFragment<CloudHud>)(hud => content => RenderPublisherHud(content, hud)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws one row of the creator list with upload, details, Discord and grant buttons. The open
    /// panels of this HUD follow the buttons, and the listing toggle comes last.
    /// </summary>
    private void RenderPublisherHud(RenderTreeBuilder builder, CloudHud hud)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "cloud-hud-entry");
        builder.AddAttribute(2, "aria-labelledby", $"publisher-hud-{hud.Id}");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cast-list-heading");
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "h2");
        builder.AddAttribute(7, "id", $"publisher-hud-{hud.Id}");
        builder.AddContent(8, hud.Name);
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddContent(10, orgs.FirstOrDefault(o => o.Id == hud.OrganizationId)?.Name);
        builder.AddContent(11, " · ");
        builder.AddContent(12, VisibilityName(hud.Visibility));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "row-actions");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "primary");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Upload(hud)));
        RenderIcon(builder, 18, "upload");
        builder.AddContent(19, DORVIDEX.Localization.UiText.T("Version hochladen"));
        builder.CloseElement();
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "aria-expanded", detailsHud?.Id == hud.Id ? "true" : "false");
        builder.AddAttribute(22, "aria-controls", $"publisher-details-{hud.Id}");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetails(hud, true)));
        builder.AddContent(24, DORVIDEX.Localization.UiText.T("Angaben und Medien"));
        builder.CloseElement();
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "aria-expanded", discordHud?.Id == hud.Id ? "true" : "false");
        builder.AddAttribute(27, "aria-controls", $"publisher-discord-{hud.Id}");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDiscord(hud)));
        builder.AddContent(29, DORVIDEX.Localization.UiText.T("Discord-Updates"));
        builder.CloseElement();
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "aria-expanded", grantHud?.Id == hud.Id ? "true" : "false");
        builder.AddAttribute(32, "aria-controls", $"publisher-grants-{hud.Id}");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Grants(hud)));
        RenderIcon(builder, 34, "users");
        builder.AddContent(35, DORVIDEX.Localization.UiText.T("Freigaben"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Each panel appears only when its HUD matches and its data has loaded.
        if (detailsHud?.Id == hud.Id && details is { } value)
        {
            RenderPublisherDetails(builder, 36, hud, value);
        }
        if (discordHud?.Id == hud.Id && discordSettings is { } settings)
        {
            RenderDiscordSettings(builder, 37, hud, settings);
        }

        builder.OpenElement(38, "p");
        builder.AddAttribute(39, "class", "support");
        builder.AddContent(40, DORVIDEX.Localization.UiText.T("Neue Uploads werden von Staff geprüft. Hat Staff deinem Konto Creator-Vertrauen erteilt, werden sie nach erfolgreicher Paketprüfung direkt freigegeben."));
        builder.CloseElement();

        RenderGrants(builder, 41, hud);

        // Private HUDs have no listing toggle.
        if (hud.Visibility != "private")
        {
            builder.OpenElement(42, "details");
            builder.AddAttribute(43, "class", "cloud-disclosure");
            builder.OpenElement(44, "summary");
            builder.AddContent(45, DORVIDEX.Localization.UiText.T("Sichtbarkeit im Verzeichnis"));
            builder.CloseElement();
            builder.OpenElement(46, "p");
            builder.AddContent(47, hud.Listed
                ? DORVIDEX.Localization.UiText.T("Das HUD ist im Verzeichnis sichtbar, sobald eine Version freigegeben ist.")
                : DORVIDEX.Localization.UiText.T("Das HUD ist derzeit nicht im Verzeichnis sichtbar."));
            builder.CloseElement();
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Listing(hud)));
            RenderIcon(builder, 50, "eye");
            builder.AddContent(51, hud.Listed ? DORVIDEX.Localization.UiText.T("Aus Verzeichnis nehmen") : DORVIDEX.Localization.UiText.T("Im Verzeichnis anzeigen"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Editor for listing texts and media. Texts are saved through the save button. Media changes
    /// take effect immediately per upload or delete and are not part of the text drafts.
    /// </summary>
    private void RenderPublisherDetails(RenderTreeBuilder builder, int sequence, CloudHud hud, CloudHudDetails value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", $"publisher-details-{hud.Id}");
        builder.AddAttribute(2, "class", "hud-listing-details");
        builder.AddAttribute(3, "aria-label", DORVIDEX.Localization.UiText.T("Angaben und Medien"));
        builder.OpenElement(4, "h3");
        builder.AddContent(5, DORVIDEX.Localization.UiText.T("Angaben und Medien"));
        builder.CloseElement();
        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "support");
        builder.AddContent(8, DORVIDEX.Localization.UiText.T("Beschreibung, Autor und Preview werden künftig Pflicht; für die Galerie sind künftig mindestens drei Bilder vorgesehen. Die Demo bleibt optional."));
        builder.CloseElement();
        builder.OpenComponent<HudListingTextEditor>(9);
        builder.AddComponentParameter(10, "Translations", editTranslations);
        builder.AddComponentParameter(11, "LanguageChanged", EventCallback.Factory.Create<string>(this, DetailsLanguageChanged));
        // Keyed by detailsGeneration, so each SetDetails creates a new editor from the new drafts;
        // the capture then replaces editTextEditor.
        builder.SetKey(detailsGeneration);
        builder.AddComponentReferenceCapture(12, editor => editTextEditor = (HudListingTextEditor)editor);
        builder.CloseComponent();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "actions");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "primary");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDetails));
        builder.AddContent(18, DORVIDEX.Localization.UiText.T("Angaben speichern"));
        builder.CloseElement();
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDetails));
        builder.AddContent(21, DORVIDEX.Localization.UiText.T("Schließen"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "hud-listing-media-editor");
        builder.OpenElement(24, "h4");
        builder.AddContent(25, DORVIDEX.Localization.UiText.F("Medien für {0}", detailsLanguage));
        builder.CloseElement();
        builder.OpenElement(26, "p");
        builder.AddAttribute(27, "class", "support");
        builder.AddContent(28, DORVIDEX.Localization.UiText.T("Englische Medien zuerst hinzufügen. Andere Sprachfassungen sind zusätzlich möglich. Medien werden unabhängig von den Textangaben sofort gespeichert."));
        builder.CloseElement();
        foreach (var kind in new[] { "preview", "gallery", "demo" })
        {
            // Media come from MediaFor, so a language without its own media shows the English
            // ones.
            var media = MediaFor(value, detailsLanguage).Where(m => m.Kind == kind).ToArray();
            builder.OpenElement(29, "section");
            builder.AddAttribute(30, "class", "hud-listing-media-kind");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "hud-listing-media-group");
            builder.OpenElement(33, "div");
            builder.OpenElement(34, "h5");
            builder.AddContent(35, MediaKindLabel(kind));
            builder.CloseElement();
            builder.OpenElement(36, "p");
            builder.AddAttribute(37, "class", "support");
            builder.AddContent(38, MediaLimits(kind));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UploadMedia(kind)));
            builder.AddContent(41, MediaUploadLabel(kind));
            builder.CloseElement();
            builder.CloseElement();
            // When any shown medium belongs to another language, a hint explains that uploads add
            // media only to the selected language.
            if (media.Any(m => m.Language != detailsLanguage))
            {
                builder.OpenElement(42, "p");
                builder.AddAttribute(43, "class", "support hud-listing-fallback-hint");
                RenderFallbackBadge(builder, 44);
                builder.AddContent(45, " ");
                builder.AddContent(46, DORVIDEX.Localization.UiText.T("Für diese Sprache wird die englische Fassung angezeigt. Uploads ergänzen nur die gewählte Sprache."));
                builder.CloseElement();
            }
            if (media.Length == 0)
            {
                builder.OpenElement(47, "p");
                builder.AddAttribute(48, "class", "support");
                builder.AddContent(49, DORVIDEX.Localization.UiText.T("Noch keine Medien für diese Sprache hinterlegt."));
                builder.CloseElement();
            }
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "hud-listing-media-grid");
            foreach (var medium in media)
            {
                builder.OpenElement(52, "article");
                builder.AddAttribute(53, "class", "hud-listing-media-card");
                builder.SetKey(medium.Id);
                if (kind != "demo")
                {
                    RenderThumbnail(builder, 54, hud, medium);
                }
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "hud-listing-media-card-info");
                builder.OpenElement(57, "strong");
                builder.AddContent(58, MediaLabel(medium));
                builder.CloseElement();
                builder.OpenElement(59, "p");
                builder.AddAttribute(60, "class", "support");
                // The size is shown in decimal megabytes with up to two decimals, formatted for
                // the UI culture. Example: 2,345,678 bytes shows as 2.35.
                builder.AddContent(61, (medium.Length / 1e6).ToString("0.##", DORVIDEX.Localization.UiText.Culture));
                builder.AddContent(62, " MB ");
                if (medium.Width is { } width)
                {
                    builder.OpenElement(63, "span");
                    builder.AddContent(64, "· ");
                    builder.AddContent(65, width);
                    builder.AddContent(66, " × ");
                    builder.AddContent(67, medium.Height);
                    builder.AddContent(68, " px");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "actions");
                builder.OpenElement(71, "button");
                builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowMedia(medium)));
                builder.AddContent(73, medium.Kind == "demo" ? DORVIDEX.Localization.UiText.T("Abspielen") : DORVIDEX.Localization.UiText.T("Anzeigen"));
                builder.CloseElement();
                // Removing is offered only for media of the language being edited, matching the
                // check in DeleteMedia.
                if (medium.Language == detailsLanguage)
                {
                    builder.OpenElement(74, "button");
                    builder.AddAttribute(75, "class", "button-danger");
                    builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteMedia(medium)));
                    builder.AddContent(77, DORVIDEX.Localization.UiText.T("Entfernen"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        RenderDisplayedMedia(builder, 78, hud);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Discord panel. The stored webhook itself is never shown; only HasWebhook is. Saving is
    /// possible only with changes and only if the community choice is allowed.
    /// </summary>
    private void RenderDiscordSettings(RenderTreeBuilder builder, int sequence, CloudHud hud, CloudHudDiscord settings)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", $"publisher-discord-{hud.Id}");
        builder.AddAttribute(2, "class", "cloud-hud-discord");
        builder.AddAttribute(3, "aria-label", DORVIDEX.Localization.UiText.F("Discord-Updates für {0}", hud.Name));
        builder.OpenElement(4, "h3");
        builder.AddContent(5, DORVIDEX.Localization.UiText.T("Discord-Updates"));
        builder.CloseElement();
        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "support");
        builder.AddContent(8, settings.HasWebhook
            ? DORVIDEX.Localization.UiText.T("Eigene Webhook gespeichert")
            : DORVIDEX.Localization.UiText.T("Keine eigene Webhook gespeichert"));
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "cloud-form");
        builder.OpenElement(11, "label");
        builder.AddContent(12, DORVIDEX.Localization.UiText.T("Eigene Discord-Webhook (leer lassen zum Beibehalten)"));
        builder.OpenElement(13, "input");
        // A password-type field keeps the typed webhook out of view and out of autofill.
        builder.AddAttribute(14, "type", "password");
        builder.AddAttribute(15, "autocomplete", "new-password");
        builder.AddAttribute(16, "spellcheck", "false");
        builder.AddAttribute(17, "maxlength", "300");
        // Ticking remove disables the webhook field. SaveDiscord then sends a null webhook
        // whatever the field holds.
        builder.AddAttribute(18, "disabled", discordRemove);
        builder.AddAttribute(19, "value", BindConverter.FormatValue(discordWebhook));
        builder.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this, value => discordWebhook = value, discordWebhook));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        if (settings.HasWebhook)
        {
            builder.OpenElement(21, "label");
            builder.AddAttribute(22, "class", "cloud-discord-choice");
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "type", "checkbox");
            builder.AddAttribute(25, "checked", BindConverter.FormatValue(discordRemove));
            builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value => discordRemove = value, discordRemove));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(27, DORVIDEX.Localization.UiText.T("Gespeicherte Webhook entfernen"));
            builder.CloseElement();
        }
        builder.OpenElement(28, "label");
        builder.AddAttribute(29, "class", "cloud-discord-choice");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "type", "checkbox");
        // The community box is disabled when community posts are not allowed, unless it is already
        // on, so it can still be switched off.
        builder.AddAttribute(32, "disabled", !settings.CommunityAllowed && !settings.Community);
        builder.AddAttribute(33, "checked", BindConverter.FormatValue(discordCommunity));
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, value => discordCommunity = value, discordCommunity));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(35, DORVIDEX.Localization.UiText.T("Im dorviDex-Community-HUDs-Kanal ankündigen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(36, "p");
        builder.AddAttribute(37, "class", "support");
        builder.AddContent(38, DORVIDEX.Localization.UiText.T("Die zentrale Webhook bleibt verborgen. Community-Ankündigungen sind nur für öffentlich gelistete HUDs möglich. Änderungen gelten für künftige Freigaben; noch wartende ältere Ankündigungen werden verworfen."));
        builder.CloseElement();
        if (!settings.CommunityAvailable)
        {
            builder.OpenElement(39, "p");
            builder.AddAttribute(40, "class", "support");
            builder.AddContent(41, DORVIDEX.Localization.UiText.T("Der Community-Kanal ist noch nicht verbunden. Deine Auswahl wird gespeichert; der Versand wartet auf die Einrichtung."));
            builder.CloseElement();
        }
        // A warning appears when any delivery state is failed or uncertain.
        if (settings.DeliveryStates.Any(s => s is "failed" or "uncertain"))
        {
            builder.OpenElement(42, "p");
            builder.AddAttribute(43, "class", "support");
            builder.AddContent(44, DORVIDEX.Localization.UiText.T("Mindestens eine Ankündigung ist fehlgeschlagen oder ihr Empfang ist unklar. Bitte den Discord-Kanal und die Webhook prüfen. Unklare Sendungen werden nicht automatisch wiederholt."));
            builder.CloseElement();
        }
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "actions");
        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "class", "primary");
        builder.AddAttribute(49, "disabled", !DiscordDirty || (discordCommunity && !settings.CommunityAllowed));
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDiscord));
        builder.AddContent(51, DORVIDEX.Localization.UiText.T("Speichern"));
        builder.CloseElement();
        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDiscord));
        builder.AddContent(54, DORVIDEX.Localization.UiText.T("Schließen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Grant panel of one HUD. It is always rendered but hidden unless this HUD is grantHud. It
    /// offers a form for a new workspace code and lists existing grants with approve or revoke
    /// actions.
    /// </summary>
    private void RenderGrants(RenderTreeBuilder builder, int sequence, CloudHud hud)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", $"publisher-grants-{hud.Id}");
        builder.AddAttribute(2, "class", "cloud-hud-grants");
        builder.AddAttribute(3, "aria-label", DORVIDEX.Localization.UiText.F("Freigaben für {0}", hud.Name));
        builder.AddAttribute(4, "hidden", grantHud?.Id != hud.Id);
        if (grantHud?.Id == hud.Id)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "cloud-hud-grant-form");
            builder.OpenElement(7, "h3");
            builder.AddContent(8, DORVIDEX.Localization.UiText.T("Workspace freigeben"));
            builder.CloseElement();
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "support");
            builder.AddContent(11, DORVIDEX.Localization.UiText.T("Den Code erhältst du vom Empfänger unter „HUDs → HUDs entdecken → Direkte Freigabe erhalten“."));
            builder.CloseElement();
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "cloud-form");
            builder.OpenElement(14, "label");
            builder.AddContent(15, DORVIDEX.Localization.UiText.T("Workspace-Code"));
            builder.OpenElement(16, "input");
            builder.AddAttribute(17, "value", BindConverter.FormatValue(grantWorkspace));
            builder.AddAttribute(18, "oninput", EventCallback.Factory.CreateBinder(this, value => grantWorkspace = value, grantWorkspace));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "primary");
            // Approval stays disabled until the typed code parses as a Guid, the same parse Grant
            // performs.
            builder.AddAttribute(21, "disabled", !Guid.TryParse(grantWorkspace, out _));
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Grant(hud, true)));
            RenderIcon(builder, 23, "check");
            builder.AddContent(24, DORVIDEX.Localization.UiText.T("Freigeben"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "cloud-hud-grant-list");
            builder.OpenElement(27, "h3");
            builder.AddContent(28, DORVIDEX.Localization.UiText.T("Vorhandene Freigaben"));
            builder.CloseElement();
            if (grants.Length == 0)
            {
                builder.OpenElement(29, "p");
                builder.AddAttribute(30, "class", "support");
                builder.AddContent(31, DORVIDEX.Localization.UiText.T("Noch keine Workspaces freigegeben."));
                builder.CloseElement();
            }
            foreach (var grant in grants)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "cast-list-heading");
                builder.SetKey(grant.WorkspaceId);
                builder.OpenElement(34, "div");
                builder.OpenElement(35, "p");
                builder.OpenElement(36, "strong");
                builder.AddContent(37, GrantTarget(grant.WorkspaceId));
                builder.CloseElement();
                builder.AddContent(38, " · ");
                builder.AddContent(39, grant.Approved ? DORVIDEX.Localization.UiText.T("Freigegeben") : DORVIDEX.Localization.UiText.T("Nicht freigegeben"));
                builder.CloseElement();
                builder.CloseElement();
                // Approved rows offer the two-step revoke; unapproved rows can be approved
                // directly for that workspace.
                if (grant.Approved)
                {
                    builder.OpenElement(40, "button");
                    builder.AddAttribute(41, "class", "button-danger");
                    builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RequestRevoke(hud, grant.WorkspaceId)));
                    RenderIcon(builder, 43, "ban");
                    builder.AddContent(44, DORVIDEX.Localization.UiText.T("Zugriff entziehen"));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(45, "button");
                    builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Grant(hud, true, grant.WorkspaceId)));
                    RenderIcon(builder, 47, "check");
                    builder.AddContent(48, DORVIDEX.Localization.UiText.T("Freigeben"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The confirmation appears only under the row whose HUD and workspace match the
                // pending revoke, and its confirm button goes through ConfirmRevoke.
                if (revokeHudId == hud.Id && revokeWorkspaceId == grant.WorkspaceId)
                {
                    builder.OpenElement(49, "div");
                    builder.AddAttribute(50, "class", "inline-confirmation");
                    builder.AddAttribute(51, "role", "group");
                    builder.AddAttribute(52, "aria-label", DORVIDEX.Localization.UiText.T("Zugriff entziehen bestätigen"));
                    builder.OpenElement(53, "p");
                    builder.AddContent(54, DORVIDEX.Localization.UiText.T("Zugriff auf"));
                    builder.AddContent(55, " ");
                    builder.OpenElement(56, "strong");
                    builder.AddContent(57, hud.Name);
                    builder.CloseElement();
                    builder.AddContent(58, " ");
                    builder.AddContent(59, DORVIDEX.Localization.UiText.T("für"));
                    builder.AddContent(60, " ");
                    builder.OpenElement(61, "strong");
                    builder.AddContent(62, GrantTarget(grant.WorkspaceId));
                    builder.CloseElement();
                    builder.AddContent(63, " ");
                    builder.AddContent(64, DORVIDEX.Localization.UiText.T("entziehen?"));
                    builder.CloseElement();
                    builder.OpenElement(65, "p");
                    builder.AddContent(66, DORVIDEX.Localization.UiText.T("Nach dem nächsten Cloud-Abgleich sind neue Ausgaben in diesem Workspace gesperrt, sofern kein anderer gültiger Zugriff greift. Laufende Ausgaben dürfen enden. Danach entfernt dorviDex die lokalen Paketdateien, wenn kein anderer Workspace mehr Zugriff hat."));
                    builder.CloseElement();
                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "class", "actions");
                    builder.OpenElement(69, "button");
                    builder.AddAttribute(70, "class", "button-danger");
                    builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmRevoke(hud, grant.WorkspaceId)));
                    RenderIcon(builder, 72, "ban");
                    builder.AddContent(73, DORVIDEX.Localization.UiText.T("Zugriff jetzt entziehen"));
                    builder.CloseElement();
                    builder.OpenElement(74, "button");
                    builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRevoke));
                    RenderIcon(builder, 76, "x");
                    builder.AddContent(77, DORVIDEX.Localization.UiText.T("Zugriff behalten"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }
}
