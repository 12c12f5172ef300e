/*
 * Creates, copies and revokes one player-camera link per player in a workspace through the cloud
 * API, and keeps a cached listing of active cameras keyed by Steam id. Refresh and ReadListing
 * load that listing, and every command re-checks CanManage, Busy and the player's membership
 * before and after each await. Player, Creating, confirmation, draftLink, manual and unsaved
 * together form one UI selection, and Cancel resets them as a unit. Links are saved locally
 * through PlayercamLinkStore. If saving fails, the link is held only in memory.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security;
using DORVIDEX.Contracts;
using DORVIDEX.Localization;
using DORVIDEX.Local;

namespace DORVIDEX.Maui.Cloud;

/// <summary>Transactional player-camera commands on one workspace/player origin.</summary>
internal sealed class PlayercamPresetActions
{
    private WorkspacePlayercamPresets scope;
    private CloudSession cloud;
    private WorkspaceSync sync;
    private CastLibraryStore store;
    private Func<string, Task> clipboard;
    private readonly string linkScope;
    /// <summary>
    /// Latest listing keyed by Steam id; each successful read replaces it whole rather than
    /// merging.
    /// </summary>
    private Dictionary<string, CloudPlayercam> active = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-camera cache of whether a usable saved link exists; filled lazily by CanCopy and cleared
    /// after every listing read or failure.
    /// </summary>
    private readonly Dictionary<Guid, bool> copyable = [];
    /// <summary>
    /// Set only by InvalidateContext and never cleared here, so once set it disables CanManage for
    /// good.
    /// </summary>
    private volatile bool retired;
    private bool disposed;
    /// <summary>
    /// Request counter; ReadListing drops any result whose number is no longer the latest, so a
    /// slow older response cannot overwrite a newer one.
    /// </summary>
    private long query;
    private Task<bool>? pendingRefresh;
    /// <summary>
    /// Store revision of the in-flight read; a caller reuses pendingRefresh only while this still
    /// matches.
    /// </summary>
    private long pendingRevision;
    /// <summary>
    /// Camera awaiting revoke confirmation.
    /// </summary>
    private Guid? confirmation;
    /// <summary>
    /// Camera whose link was just created or copied; Manual and Saved are tied to it.
    /// </summary>
    private Guid? draftLink;
    /// <summary>
    /// manual is the link shown for hand copying; unsaved is a created link that could not be
    /// written to disk.
    /// </summary>
    private string? manual, unsaved;

    public PlayercamPresetActions(WorkspacePlayercamPresets scope, CloudSession cloud,
        WorkspaceSync sync, CastLibraryStore store, Func<string, Task> clipboard)
    {
        this.scope = scope;
        this.cloud = cloud;
        this.sync = sync;
        this.store = store;
        this.clipboard = clipboard;
        // Computed once; every read, save and remove in the link store uses this key.
        linkScope = PlayercamLinkStore.WorkspacePlayerScope(this.cloud, scope.Workspace);
    }

    public WorkspacePlayercamPresets Scope => scope;
    public string? Player { get; private set; }
    public bool Creating { get; private set; }
    public bool Busy { get; private set; }
    public bool Ready { get; private set; }
    public bool FailedListing { get; private set; }
    public string Days { get; set; } = "7";
    public bool ValidDays => DayCount(out _);
    public string? Message { get; private set; }
    public bool Warning { get; private set; }
    public bool CanManage => Ready && scope.CanManage && cloud.Online && !retired;
    private bool Current => !retired && scope.Current(cloud, sync, store);

    private bool IsPlayer(string steam) =>
        Current && scope.Player(store, steam) is not null;
    private bool StillHere(string steam) =>
        !disposed && Player == steam && IsPlayer(steam);
    /// <summary>
    /// A camera counts only after a listing has loaded and before it expires; one that expired a
    /// second ago yields null even while still in active.
    /// </summary>
    public CloudPlayercam? Active(string steam) =>
        Ready && active.GetValueOrDefault(steam) is { } camera
            && camera.ExpiresAt > DateTimeOffset.UtcNow
            ? camera : null;
    public bool Confirming(string steam, Guid id) =>
        Player == steam && confirmation == id;
    /// <summary>
    /// Hidden as soon as the player's active camera is no longer the drafted one, for example after
    /// a refresh shows a different id.
    /// </summary>
    public string? Manual(string steam) =>
        Player == steam && CanManage &&
        Active(steam)?.Id == draftLink ? manual : null;

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators: "7" is valid, while " 7", "+7", "0"
    /// and "181" are not.
    /// </summary>
    private bool DayCount(out int count) =>
        int.TryParse(Days, NumberStyles.None,
            CultureInfo.InvariantCulture, out count) && count is >= 1 and <= 180;

    private string? Saved(CloudPlayercam camera)
    {
        // The in-memory unsaved link is preferred for the drafted camera because it never reached
        // disk.
        string? value = draftLink == camera.Id && unsaved is not null
            ? unsaved
            : PlayercamLinkStore.Read(scope.Directory, linkScope, camera.Id,
                camera.ExpiresAt);
        // Returns null unless SenderLink accepts the value for this camera id, and CanCopy then
        // treats the camera as not copyable.
        return PlayercamRosterSession.SenderLink(value, camera.Id)
            ? value
            : null;
    }

    public bool CanCopy(CloudPlayercam camera)
    {
        if (!CanManage) return false;
        if (!copyable.TryGetValue(camera.Id, out var copy))
            copyable[camera.Id] = copy = Saved(camera) is not null;
        return copy;
    }

    public void InvalidateContext()
    {
        // Retires the instance when the context has changed or the selected player has left the
        // workspace; nothing here undoes this.
        if (!Current || (Player is not null && !IsPlayer(Player))) retired = true;
    }

    public bool Usable => !retired;

    public void Dispose()
    {
        disposed = true;
        manual = unsaved = null;
    }

    public void Removed(Guid id)
    {
        // active is keyed by Steam id, so the entry is found by camera id and then removed by its
        // SteamId.
        if (active.Values.FirstOrDefault(camera => camera.Id == id) is { } stale)
            active.Remove(stale.SteamId);
        copyable.Remove(id);
        if (draftLink == id || confirmation == id) Cancel();
    }

    public Task<bool> Refresh(CancellationToken cancel, bool revalidate = false)
    {
        long revision = store.PlayercamListingRevision;
        // A concurrent caller shares the in-flight read unless revalidating or the store revision
        // moved; a new read also supersedes the old one through ++query.
        if (!revalidate && pendingRefresh is { IsCompleted: false } inflight &&
            pendingRevision == revision)
            return pendingRefresh;
        pendingRevision = revision;
        return pendingRefresh = ReadListing(++query, cancel);
    }

    private async Task<bool> ReadListing(long request, CancellationToken cancel)
    {
        if (!Current || disposed) return false;
        try
        {
            // If the store revision changes during the await, the listing may be stale and is read
            // once more; if it changes both times, state stays untouched and false is returned.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                long revision = store.PlayercamListingRevision;
                var listed = await scope.ListAsync(cloud, cancel);
                if (disposed || request != query || !Current) return false;
                if (revision != store.PlayercamListingRevision) continue;
                active = listed;
                Ready = true;
                FailedListing = false;
                copyable.Clear();
                // After a new listing, the selection is dropped if the drafted or confirmed camera
                // is no longer the player's active one, or if an idle create form finds the player
                // already has a camera.
                Guid? seen = Player is null ? null : Active(Player)?.Id;
                if ((draftLink is not null && draftLink != seen) ||
                    (confirmation is not null && confirmation != seen) ||
                    (Creating && !Busy && seen is not null)) Cancel();
                return true;
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failure marks the listing failed only if this request is still the latest and the
            // context still holds.
            if (!disposed && request == query && Current)
            {
                Ready = false;
                FailedListing = true;
                manual = null; confirmation = null;
                copyable.Clear();
            }
        }
        return false;
    }

    public void Cancel()
    {
        Player = null; Creating = false; confirmation = null; draftLink = null;
        Days = "7"; Message = null; Warning = false;
        manual = unsaved = null;
    }

    public void BeginCreate(string steam)
    {
        // Creation starts only for a player with no active camera.
        if (!CanManage || Busy || !IsPlayer(steam) || Active(steam) is not null) return;
        Cancel(); Player = steam; Creating = true;
    }

    public void BeginRevoke(string steam, Guid id)
    {
        if (!CanManage || Busy || !IsPlayer(steam) ||
            Active(steam) is not { } camera || camera.Id != id) return;
        // Switching players clears the previous selection; staying on the same player keeps Days
        // and other fields.
        if (Player != steam) Cancel();
        Player = steam; confirmation = id; Creating = false; manual = null; Message = null;
    }

    public async Task Create(string steam, CancellationToken cancel)
    {
        if (!CanManage || Busy || !StillHere(steam) || !Creating || Active(steam) is not null ||
            !DayCount(out int expiresInDays)) return;
        Busy = true; Message = null; Warning = false;
        try
        {
            var result = await cloud.Api.Write<CreatedPlayercam>(HttpMethod.Post, scope.Path,
                new CreatePlayercamPreset(steam, expiresInDays));
            // Any response that is not a player preset with a non-empty id, the same Steam id, a
            // future expiry and a valid sender link is rejected, and the failure is reported
            // through Error.
            if (result?.Camera is not { IsPlayerPreset: true } camera ||
                camera.Id == Guid.Empty || camera.SteamId != steam ||
                camera.ExpiresAt <= DateTimeOffset.UtcNow ||
                !PlayercamRosterSession.SenderLink(result.InviteUrl, camera.Id))
                throw new InvalidDataException();
            bool persisted = false;
            // Saving runs inside InCurrentWorkspace. The link is copied only if that returns true
            // and the player is still selected.
            if (store.InCurrentWorkspace(() =>
            {
                if (!IsPlayer(steam)) return false;
                try
                {
                    PlayercamLinkStore.Save(scope.Directory, linkScope, camera.Id,
                        result.InviteUrl, camera.ExpiresAt);
                    persisted = true;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException
                    or CryptographicException or PlatformNotSupportedException) { }
                if (!disposed && Player == steam)
                {
                    Creating = false;
                    draftLink = camera.Id;
                    active[steam] = camera;
                    if (!persisted) unsaved = result.InviteUrl;
                }
                // Notifies even when the panel was closed meanwhile, because the camera now exists
                // remotely.
                store.NotifyPlayercamPresetsChanged(scope.Directory);
                return true;
            }) && StillHere(steam)) await CopyVerified(steam, camera.Id, cancel, true, persisted);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            await Error(steam, error, cancel);
        }
        finally { Busy = false; }
    }

    public async Task Copy(string steam, Guid id, CancellationToken cancel)
    {
        if (!CanManage || Busy || !IsPlayer(steam) ||
            Active(steam) is not { } camera || camera.Id != id) return;
        if (Player != steam) Cancel();
        Player = steam; confirmation = null; manual = null; Message = null; Warning = false;
        Busy = true;
        try { await CopyVerified(steam, id, cancel, created: false, persisted: true); }
        finally { Busy = false; }
    }

    private async Task CopyVerified(string steam, Guid id, CancellationToken cancel,
        bool created, bool persisted)
    {
        // Tries a forced refresh first, then an ordinary one if still relevant, and gives up only
        // when both fail.
        if (!await Refresh(cancel, true) && StillHere(steam) && CanManage &&
            !await Refresh(cancel))
            return;
        if (!StillHere(steam) || !CanManage) return;
        if (Active(steam) is not { } camera || camera.Id != id)
        {
            Message = UiText.T("Dieser Spielerlink ist nicht mehr gültig."); Warning = true;
            return;
        }
        draftLink = id;
        string? value = Saved(camera);
        // Without a saved link, the camera is marked not copyable and nothing is shown.
        if (value is null) { copyable[id] = false; return; }
        try
        {
            await clipboard(value);
            // After the clipboard await, success is reported only if the same camera is still
            // active for the same player.
            if (StillHere(steam) && Active(steam) is { } copied && copied.Id == id)
                Message = created
                    ? UiText.T("Spielerlink erstellt und kopiert.")
                    : UiText.T("Link kopiert.");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // When the clipboard fails, the link is shown for copying by hand instead.
            if (StillHere(steam) && Active(steam) is { } shown && shown.Id == id)
            {
                manual = value; Warning = true;
                Message = UiText.T("Bitte den angezeigten Link manuell kopieren.");
            }
        }
        // For an unsaved link, this warning replaces the success message and keeps the link
        // visible so the user can store it.
        if (!persisted && StillHere(steam) && Active(steam) is { } visible && visible.Id == id)
        {
            manual = value; Warning = true;
            Message = UiText.T("Der Spielerlink ist aktiv. Sichere ihn jetzt, da er auf diesem Rechner nicht gespeichert werden konnte.");
        }
    }

    public async Task Revoke(string steam, Guid id, CancellationToken cancel)
    {
        if (!CanManage || Busy || !IsPlayer(steam) ||
            Active(steam) is not { } camera || camera.Id != id) return;
        if (Player != steam) Cancel();
        Player = steam; confirmation = id; manual = null; Message = null;
        Busy = true;
        try
        {
            var state = new RevokeState(this, steam, id);
            // If the first revoke returns false, the listing is revalidated and the revoke is
            // retried once while the player is still selected and manageable.
            if (!await scope.RevokeAsync(cloud, id, state.Commit, cancel) &&
                StillHere(steam) && await Refresh(cancel, true) &&
                StillHere(steam) && CanManage)
                await scope.RevokeAsync(cloud, id, state.Commit, cancel);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { await Error(steam, error, cancel); }
        finally { Busy = false; }
    }

    private async Task Error(string steam, Exception error, CancellationToken cancel)
    {
        // Refreshes first, then keeps the player selected and picks a message by HTTP status: 404
        // means not found, 409 means a link already exists, and anything else gets the generic
        // text.
        if (!StillHere(steam)) return;
        await Refresh(cancel);
        if (disposed || !IsPlayer(steam)) return;
        Player = steam; Warning = true;
        Message = error is HttpRequestException { StatusCode: HttpStatusCode.NotFound }
            ? UiText.T("Spieler oder Link im Kameradienst nicht gefunden. Prüfe die Workspace-Synchronisierung.")
        : error is HttpRequestException { StatusCode: HttpStatusCode.Conflict }
            ? UiText.T("Für diesen Spieler besteht bereits ein Spielerlink.")
            : UiText.T("Die Änderung am Spielerlink konnte nicht bestätigt werden.");
    }

    /// <summary>
    /// Commit callback for RevokeAsync. It does nothing and returns false once the player has left
    /// the workspace; otherwise it drops the camera from the cache, notifies the store with the id,
    /// deletes the stored link and, unless disposed, shows the revoked message.
    /// </summary>
    private sealed class RevokeState(PlayercamPresetActions owner, string steam, Guid id)
    {
        public bool Commit()
        {
            if (!owner.IsPlayer(steam)) return false;
            owner.Removed(id);
            owner.store.NotifyPlayercamPresetsChanged(owner.scope.Directory, id);
            PlayercamLinkStore.Remove(owner.scope.Directory, owner.linkScope, id);
            if (!owner.disposed)
            {
                owner.Player = steam;
                owner.Message = UiText.T("Spielerlink gesperrt.");
            }
            return true;
        }
    }
}
