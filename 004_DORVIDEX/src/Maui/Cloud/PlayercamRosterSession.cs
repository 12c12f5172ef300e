/*
 * Manages per-player camera links for the current match roster. It tracks which server, account,
 * workspace, match and roster are in scope; loads, creates and revokes cameras through the server
 * API; and keeps invite links in memory and in a per-directory link store. It also selects local
 * camera sources and hands out loopback viewer and slot addresses for the panel. Each server
 * action starts in Begin, which captures an Operation snapshot, and after every await Current,
 * MutateCurrent or InCurrentStore compare that snapshot with freshly read state before anything is
 * written, so results for a superseded scope are dropped. A scope, roster or preset change
 * replaces the cancellation source and bumps the generation, which makes every running operation
 * stale. Shared fields are guarded by the gate lock, and Changed is raised outside it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DORVIDEX.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Cloud;

// Playercam administration for a match roster: every roster member except coaches can receive a
// camera of their own. Every action is a request to the server; locally only the resulting cameras
// and links are kept on this computer.
public sealed partial class PlayercamRosterSession : IDisposable
{
    /// <summary>
    /// Snapshot taken by Begin. CurrentCore compares Generation, Scope, LinkScope, MatchId and
    /// Membership with live state, and Token carries cancellation. Directory and Workspace only
    /// address storage and the API path. Membership holds the full roster identity (players and
    /// teams), not just the player fingerprint.
    /// </summary>
    private sealed record Operation(
        long Generation, string Scope, string LinkScope, string Directory,
        string MatchId, Guid Workspace, string Membership, CancellationToken Token);

    private readonly CloudSession session;
    private readonly WorkspaceSync sync;
    private readonly CastLibraryStore store;
    private readonly LocalRuntime runtime;
    private readonly Func<string, Task> copyText;
    /// <summary>
    /// Camera id to invite URL. Entries are served by Link only while the camera is listed and
    /// active and the URL still passes SenderLink for that id.
    /// </summary>
    private readonly Dictionary<Guid, string> links = [];
    /// <summary>
    /// One-shot timer: both due time and period start as Infinite, and ScheduleRefresh re-arms it
    /// after each run or visibility change.
    /// </summary>
    private readonly Timer refreshTimer;
    private readonly object @gate = new();
    /// <summary>
    /// Identity is the serialized scope that RefreshIdentity compares against scope. Available is
    /// true only when the library still matches the match and roster this session was given.
    /// </summary>
    private sealed record TargetScope(string Identity, bool Available);

    /// <summary>
    /// Replaced together with each generation bump; operations hold its token, so cancelling it
    /// aborts their pending requests.
    /// </summary>
    private CancellationTokenSource cts = new();
    private PlayercamLocalService? local;
    /// <summary>
    /// Holds the last saved-source catalog so WithCatalog can hand out the same array reference
    /// while the content is unchanged.
    /// </summary>
    private LocalCameraSelection[] rosterOptions = [];
    private LocalCameraSourceService? inputs;
    /// <summary>
    /// True while SelectSourceAsync awaits a selection write; blocks a second selection and the
    /// local copy actions.
    /// </summary>
    private bool sourceBusy;
    /// <summary>
    /// Snapshot of the local context: data directory, active match, and the playback and input
    /// services. CurrentLocal compares the services by reference.
    /// </summary>
    private sealed record LocalOperation(
        string Directory, string Match, PlayercamLocalService Service, LocalCameraSourceService? Inputs);
    /// <summary>
    /// Preparation target: the workspace directory and revision the prepared roster belongs to.
    /// ScopeIdentity rejects the scope once either changes.
    /// </summary>
    private string? preparationDirectory;
    private long preparationRevision;
    private bool preparation;

    private CastPlayer[] players = [];
    private CastTeam[] teams = [];
    private CloudPlayercam[] cameras = [];
    private string matchId = "";
    private string scope = "";
    private string rosterIdentity = "";
    private string message = "";
    private string messageKind = "info";
    private string manualCopyLabel = "Spielerlinks zum Kopieren";
    /// <summary>
    /// Local playback status; kept null while preparing, because that match is not running locally.
    /// </summary>
    private PlayercamLocalStatus? playback;
    /// <summary>
    /// Revocation the user is asked to confirm. It is cleared on any scope change, on hiding the
    /// panel and after the confirmation finishes.
    /// </summary>
    private PlayercamRevocation? pending;
    private bool targetAvailable;
    private bool visible;
    private bool disposed;
    private bool loaded;
    /// <summary>
    /// Bumped by scope changes, preset changes and Dispose. Operations and confirmations carry the
    /// value they started with and become stale once it moves.
    /// </summary>
    private long generation;
    /// <summary>
    /// Incremented on every message set, so the panel can notice a repeated identical text.
    /// </summary>
    private long messageRevision;
    /// <summary>
    /// Generation of the operation currently running. Busy is true only while it equals generation,
    /// so a generation bump releases the panel even while an old request is still finishing.
    /// </summary>
    private long? busyGeneration;
    private string? manualCopyText;

    /// <summary>
    /// Takes the shared cloud, sync, library and runtime services plus a clipboard writer. It
    /// subscribes to their change events, which Dispose detaches again.
    /// </summary>
    public PlayercamRosterSession(
        CloudSession session, WorkspaceSync sync, CastLibraryStore store, LocalRuntime runtime,
        Func<string, Task> copyText)
    {
        this.session = session;
        this.sync = sync;
        this.store = store;
        this.runtime = runtime;
        this.copyText = copyText;
        // The callback discards the task; RefreshOnTimerAsync reschedules itself in its own
        // finally block.
        refreshTimer = new Timer(_ => _ = RefreshOnTimerAsync(),
            null, Timeout.Infinite, Timeout.Infinite);
        session.MetadataChanged += ScopeChanged;
        sync.Changed += ScopeChanged;
        store.Changed += ScopeChanged;
        store.PlayercamPresetsChanged += PresetsChanged;
        runtime.Changed += RuntimeChanged;
        // Attaches to whichever local playback and input services the runtime holds at
        // construction.
        BindPlayback();
    }

    public event Action? Changed;
    /// <summary>
    /// True only while an operation of the current generation is running; compare busyGeneration.
    /// </summary>
    public bool Busy { get { lock (@gate) return busyGeneration == generation; } }
    public bool Loaded { get { lock (@gate) return loaded; } }
    /// <summary>
    /// Both the workspace metadata role and the role in the session's workspace list must be Editor
    /// or Manager, on top of read access and a writable workspace.
    /// </summary>
    public bool CanManage => CanRead && !store.WorkspaceReadOnly
        && sync.CurrentMetadata?.Role is "Editor" or "Manager"
        && session.Workspaces.Any(value => value.Id == sync.Current?.Id
            && value.Role is "Editor" or "Manager");
    /// <summary>
    /// Requires an admitted session with a profile, a current workspace listed with at least Reader
    /// role, a non-empty match id, and a target scope that ScopeIdentity last found available.
    /// </summary>
    public bool CanRead => !disposed && session.Admitted && session.Profile is not null
        && sync.Current is { } workspace
        && session.Workspaces.Any(value => value.Id == workspace.Id
            && value.Role is "Reader" or "Editor" or "Manager")
        && !string.IsNullOrWhiteSpace(matchId) && targetAvailable;
    /// <summary>
    /// Returns a copy, so callers never see the array that later refreshes replace.
    /// </summary>
    public CloudPlayercam[] Cameras { get { lock (@gate) return [.. cameras]; } }
    public PlayercamLocalStatus? Playback { get { lock (@gate) return playback; } }
    public string Message { get { lock (@gate) return message; } }
    public string MessageKind { get { lock (@gate) return messageKind; } }
    public long MessageRevision { get { lock (@gate) return messageRevision; } }
    public string? ManualCopyText { get { lock (@gate) return manualCopyText; } }
    public string ManualCopyLabel { get { lock (@gate) return manualCopyLabel; } }
    /// <summary>
    /// Needs the active match in the local context and a slot service in the runtime.
    /// </summary>
    public bool ObsSlotsAvailable => LocalContext() is not null && runtime.PlayercamObs is not null;
    public bool SourceBusy { get { lock (@gate) return sourceBusy || inputs?.Busy == true; } }
    public IReadOnlyList<NetworkCameraSource> NetworkSources =>
        runtime.CameraInputs?.NetworkSources ?? Array.Empty<NetworkCameraSource>();
    /// <summary>
    /// Falls back to a browser selection when no camera input service exists.
    /// </summary>
    public LocalCameraSelection PlayerPreset(string steam) =>
        runtime.CameraInputs?.ReadPlayerPreset(steam) ?? new("browser", null, null);
    /// <summary>
    /// During preparation the overrides come from the prepared match; otherwise the input service
    /// is asked about the active match.
    /// </summary>
    public bool HasMatchOverride(string steam) => preparation
        ? ReadRosterSources().PreparedOverrides?.Contains(steam) == true
        : runtime.CameraInputs?.HasMatchOverride(steam) == true;
    public PlayercamRevocation? PendingRevocation { get { lock (@gate) return pending; } }

    // The listed links are bound to server, account, workspace and match, so that changing any of
    // them yields a different scope.
    private string LinkScope => System.Text.Json.JsonSerializer.Serialize(new
    {
        Backends = session.Authority,
        Address = session.ApiAddress,
        User = session.Profile?.Id,
        Workspace = sync.Current?.Id,
        Match = matchId
    });

    /// <summary>
    /// Computes the scope identity inside the store's current-workspace section. Outside
    /// preparation the target is available only when matchId is the library's active match. While
    /// preparing, several things must hold: the match exists and is not active, the workspace
    /// revision and directory still equal the captured ones, the roster's team set equals the
    /// match's non-empty team ids, and the library's membership for those teams equals the held
    /// players. The identity serializes link scope, directory, roles, admission, read-only state,
    /// active match, start time and membership, so any of them changing makes a new scope.
    /// </summary>
    private TargetScope ScopeIdentity() => store.InCurrentWorkspace(() =>
    {
        var library = store.Load();
        lock (@gate)
        {
            // Team ids of the held roster; library players outside these teams are left out of the
            // membership.
            var rosterTeams = teams.Select(value => value.Id).ToHashSet(StringComparer.Ordinal);
            var match = library.Matches.FirstOrDefault(value => value.Id == matchId);
            // Fingerprint of the library's current players of the roster teams, compared below
            // with the held players.
            string membership = Membership(library.Players.Where(value =>
                value.TeamId is not null && rosterTeams.Contains(value.TeamId)));
            bool matches;
            // Example while preparing: TeamA "a" and an empty TeamB give the set {"a"}, so the
            // held roster must consist of team "a" alone.
            if (!preparation) matches = library.ActiveMatchId == matchId;
            else if (match is not null && library.ActiveMatchId != matchId
                && preparationRevision == store.WorkspaceRevision
                && string.Equals(store.DataDirectory, preparationDirectory, StringComparison.OrdinalIgnoreCase)
                && rosterTeams.SetEquals(new[] { match.TeamA, match.TeamB }
                    .Where(id => !string.IsNullOrEmpty(id))))
                matches = membership == Membership(players);
            else matches = false;
            // ActiveMatch is left out while preparing, so switching the active match does not
            // change a preparation scope; during normal use it does.
            return new TargetScope(System.Text.Json.JsonSerializer.Serialize(new
            {
                LinkScope,
                Data = store.DataDirectory,
                Preparation = preparation,
                Current = matches,
                session.Admitted,
                ReadOnly = store.WorkspaceReadOnly,
                Role = sync.CurrentMetadata?.Role,
                Server = session.Workspaces.FirstOrDefault(value => value.Id == sync.Current?.Id)?.Role,
                ActiveMatch = preparation ? null : library.ActiveMatchId,
                match?.StartsAt,
                Membership = membership
            }), matches);
        }
    });

    // An order-independent fingerprint of the roster members.
    private static string Membership(IEnumerable<CastPlayer> roster) => System.Text.Json.JsonSerializer.Serialize(
        roster.Select(value => new { value.TeamId, value.SteamId, value.Name, value.IsCoach })
            .OrderBy(value => value.TeamId, StringComparer.Ordinal)
            .ThenBy(value => value.SteamId, StringComparer.Ordinal)
            .ThenBy(value => value.Name, StringComparer.Ordinal)
            .ThenBy(value => value.IsCoach));

    // The identity covers the teams as well, so a renamed or removed team changes it too.
    private string RosterIdentity() => System.Text.Json.JsonSerializer.Serialize(new
    {
        Membership = Membership(players),
        Teams = teams.Select(value => new { value.Id, value.Name }).OrderBy(value => value.Id, StringComparer.Ordinal)
    });

    /// <summary>
    /// Copies the five fields into new instances, so the held roster shares no objects with the
    /// caller's arrays.
    /// </summary>
    private static CastPlayer Clone(CastPlayer value) => new()
    {
        SteamId = value.SteamId, Name = value.Name, TeamId = value.TeamId, IsCoach = value.IsCoach,
        Avatar = value.Avatar
    };

    // A Steam ID is only accepted in the 17-digit form of a 64-bit SteamID.
    private static bool Steam(string? value) => value is { Length: 17 }
        && value.All(char.IsAsciiDigit);

    /// <summary>
    /// Splits on any whitespace, joins with single spaces and drops control characters. Example: "
    /// Ann\t Lee\n" becomes "Ann Lee".
    /// </summary>
    private static string OneLine(string? value) => new(string.Join(' ',
        (value ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Where(a => !char.IsControl(a)).ToArray());

    /// <summary>
    /// Strict comparison: a camera expiring at this instant already counts as inactive.
    /// </summary>
    private static bool Active(CloudPlayercam value) => value.ExpiresAt > DateTimeOffset.UtcNow;

    // A sender link is an https Matchcenter URL on the default port, without userinfo or query,
    // whose fragment holds the camera id and a 64-digit hexadecimal secret.
    internal static bool SenderLink(string? value, Guid camera) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https"
        && uri.IsDefaultPort
        && uri.Host is "matchcenter.example" or "www.matchcenter.example"
        && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.AbsolutePath == "/playercams/send"
        && uri.Fragment.AsSpan() is { Length: 98 } fragment && fragment[0] == '#' && fragment[33] == ':'
        && Guid.TryParseExact(fragment[1..33], "N", out var id) && id == camera
        && fragment[34..].ToArray().All(char.IsAsciiHexDigit);

    /// <summary>
    /// Called by the panel with the match, roster and visibility it shows. It stores clones,
    /// recomputes the scope, and loads when the panel is visible and the scope or roster changed or
    /// the panel just became visible. workspaceRevision defaults to the store's current revision.
    /// </summary>
    public async Task SetContextAsync(
        string matchId, CastPlayer[] players, CastTeam[] teams, bool visible, bool preparation = false,
        string? workspaceDirectory = null, long? workspaceRevision = null)
    {
        // Read outside the lock; used only when preparation starts or its match or directory
        // changes.
        long revision = workspaceRevision ?? store.WorkspaceRevision;
        bool wasVisible;
        lock (@gate)
        {
            if (disposed) return;
            // Remembered so the load below also runs when the panel turns visible with an
            // unchanged scope.
            wasVisible = this.visible;
            if (preparation)
            {
                // Entering preparation or changing its match or directory captures the workspace
                // revision the prepared snapshot belongs to.
                if (!this.preparation || this.matchId != matchId || preparationDirectory != workspaceDirectory)
                    preparationRevision = revision;
            }
            // Assigned before ScopeIdentity runs, because the identity depends on preparation,
            // match and roster.
            this.preparation = preparation;
            preparationDirectory = workspaceDirectory;
            this.matchId = matchId;
            this.players = [.. players.Select(Clone)];
            this.teams = [.. teams.Select(value => new CastTeam { Id = value.Id, Name = value.Name })];
            this.visible = visible;
            // Toggling visibility re-arms or stops the timer; ScheduleRefresh sets it to Infinite
            // while hidden.
            if (visible != wasVisible) ScheduleRefresh();
        }
        // A changed scope or roster reloads the cameras as soon as the panel is visible.
        var target = ScopeIdentity();
        bool newScope;
        lock (@gate)
        {
            if (disposed) return;
            // RefreshIdentity needs the gate held, like at all its call sites.
            var changed = RefreshIdentity(target);
            // Hiding the panel drops a pending confirmation, so it cannot be confirmed unseen
            // later.
            if (!visible) pending = null;
            newScope = visible && (changed || !wasVisible);
        }
        // Rebinds outside the lock; during preparation this clears the playback status.
        BindPlayback();
        // During preparation the load runs without the success message.
        if (newScope) await LoadAsync(!preparation);
    }

    /// <summary>
    /// Compares the new scope and roster identity with the stored ones and returns false when both
    /// are equal. On any change it cancels the running token, bumps generation and drops the
    /// pending confirmation and manual copy text. Cameras, links, loaded state and message are
    /// reset only when the scope itself changed; a roster-only change keeps the listing until the
    /// next load.
    /// </summary>
    private bool RefreshIdentity(TargetScope target)
    {
        targetAvailable = target.Available;
        string nextScope = target.Identity, nextRoster = RosterIdentity();
        if (scope == nextScope && rosterIdentity == nextRoster) return false;
        // The scope string includes roles, active match and membership as well as the account, so
        // any of these changes takes this path.
        bool account = scope != nextScope;
        // Cancelled before disposal so awaiting requests observe cancellation; the new source
        // serves later operations.
        cts.Cancel();
        cts.Dispose();
        cts = new CancellationTokenSource();
        generation++;
        scope = nextScope;
        rosterIdentity = nextRoster;
        pending = null;
        manualCopyText = null;
        manualCopyLabel = "Spielerlinks zum Kopieren";
        if (account)
        {
            // A different account or server shows its own cameras; links from the previous one are
            // never reused or displayed again.
            cameras = [];
            links.Clear();
            loaded = false;
            message = "";
            messageRevision++;
        }
        return true;
    }

    /// <summary>
    /// Handler for session, sync and library changes. ScopeIdentity loads the library, so it runs
    /// before the lock is taken, and disposed is checked again afterwards.
    /// </summary>
    private void ScopeChanged()
    {
        if (disposed) return;
        var target = ScopeIdentity();
        bool load;
        lock (@gate)
        {
            if (disposed) return;
            // Reloads only on a real change while visible and readable; RefreshIdentity still runs
            // when it is not.
            load = RefreshIdentity(target) && visible && CanRead;
        }
        RaiseChanged();
        // The load runs unobserved; its outcome reaches the panel through messages and Changed.
        if (load) _ = LoadAsync(!preparation);
    }

    // Reloads quietly while the panel is visible, e.g. when a camera expires.
    private Task RefreshVisibleAsync()
    {
        // A passive load keeps any manual copy text and reports no connection failure.
        lock (@gate) if (disposed || !visible) return Task.CompletedTask;
        return LoadAsync(false, true);
    }

    /// <summary>
    /// Callers hold the gate. The delay is the time until the earliest player-preset camera
    /// expires, capped at 30 seconds and at least 1 ms. Example: a preset expiring in 4.2 s arms
    /// the timer for 4200 ms, an already expired one for 1 ms, and no presets for 30000 ms. While
    /// hidden the timer is stopped.
    /// </summary>
    private void ScheduleRefresh()
    {
        // Also keeps Change from being called on the timer that Dispose has disposed.
        if (disposed) return;
        var now = DateTimeOffset.UtcNow;
        double next = cameras.Where(value => value.IsPlayerPreset)
            .Select(value => (value.ExpiresAt - now).TotalMilliseconds)
            .Append(30_000)
            .Min();
        refreshTimer.Change(visible
            ? (int)Math.Clamp(Math.Ceiling(next), 1, 30_000)
            : Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Drops expired cameras at once, then reloads passively, and re-arms the timer in any case.
    /// </summary>
    private async Task RefreshOnTimerAsync()
    {
        lock (@gate)
        {
            if (!visible || disposed) return;
            // The next refresh is scheduled at a camera expiry; until its answer arrives, expired
            // cameras are dropped locally.
            if (cameras.Any(value => !Active(value)))
            {
                cameras = [.. cameras.Where(Active)];
                // Links of dropped cameras go too, so Link cannot hand out a URL for a camera no
                // longer shown.
                foreach (var id in links.Keys.Except(cameras.Select(value => value.Id)).ToArray())
                    links.Remove(id);
                // The manual copy text may contain links of the dropped cameras.
                manualCopyText = null;
            }
        }
        RaiseChanged();
        try { await RefreshVisibleAsync(); }
        finally { lock (@gate) ScheduleRefresh(); }
    }

    private void PresetsChanged(string directory, Guid? removedId)
    {
        // Player presets of this data directory changed: running operations are cancelled and a
        // removed camera disappears at once.
        if (!string.Equals(store.DataDirectory, directory, StringComparison.OrdinalIgnoreCase)) return;
        // Only preset changes in this session's data directory reach here; other directories
        // return earlier.
        lock (@gate)
        {
            if (disposed) return;
            cts.Cancel();
            cts.Dispose();
            cts = new CancellationTokenSource();
            // Every running operation becomes stale, although the scope string stays the same and
            // cameras are not cleared.
            generation++;
            if (removedId is { } id)
            {
                cameras = [.. cameras.Where(value => value.Id != id)];
                links.Remove(id);
            }
            manualCopyText = null;
            pending = null;
        }
        RaiseChanged();
        // Passive reload so the listing reflects the changed presets.
        _ = RefreshVisibleAsync();
    }

    // The local services may be replaced at runtime; the session rebinds to the current ones.
    private void RuntimeChanged()
    {
        // Runtime service replacement: rebinds to the new playback and input services and redraws.
        if (disposed) return;
        BindPlayback();
        RaiseChanged();
    }

    /// <summary>
    /// Moves the Changed subscriptions from the old playback and input services to the runtime's
    /// current ones, so events of a replaced service no longer arrive. It then takes a fresh
    /// playback status.
    /// </summary>
    private void BindPlayback()
    {
        var service = runtime.Playercams;
        if (local != service)
        {
            if (local is not null) local.Changed -= PlaybackChanged;
            local = service;
            if (local is not null) local.Changed += PlaybackChanged;
        }
        // Status read outside the lock; while preparing it is discarded.
        var snapshot = local?.GetStatus();
        lock (@gate) playback = preparation ? null : snapshot;
        var nextInputs = runtime.CameraInputs;
        if (!ReferenceEquals(inputs, nextInputs))
        {
            if (inputs is not null) inputs.Changed -= InputsChanged;
            inputs = nextInputs;
            if (inputs is not null) inputs.Changed += InputsChanged;
        }
    }

    // A completed device scan or a started/stopped local capture changes what the panel reflects.
    private void InputsChanged()
    {
        // Redraws only; no state is stored here.
        if (!disposed) RaiseChanged();
    }

    private void PlaybackChanged()
    {
        // While preparing, playback status stays null.
        if (disposed || preparation) return;
        var snapshot = local?.GetStatus();
        lock (@gate) playback = snapshot;
        RaiseChanged();
    }

    /// <summary>
    /// Invokes each subscriber separately and swallows its exceptions, so one failing handler
    /// neither skips the others nor breaks the calling operation.
    /// </summary>
    private void RaiseChanged()
    {
        foreach (Action callback in Changed?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { callback(); }
            catch { }
        }
    }

    /// <summary>
    /// Unconditional message for local actions that have no Operation snapshot.
    /// </summary>
    private void SetMessage(string text, string kind = "info")
    {
        lock (@gate)
        {
            message = text;
            messageKind = kind;
            messageRevision++;
        }
        RaiseChanged();
    }

    /// <summary>
    /// Shows the message only while the operation is still current, so answers for a superseded
    /// scope leave no text. clearConfirmation also drops the pending revocation.
    /// </summary>
    private void SetMessage(Operation operation, string text, string kind = "info",
        bool clearConfirmation = false)
    {
        if (!MutateCurrent(operation, () =>
        {
            message = text;
            messageKind = kind;
            messageRevision++;
            if (clearConfirmation) pending = null;
        })) return;
        RaiseChanged();
    }

    /// <summary>
    /// Checks currency and runs the action under one gate hold inside the store's workspace
    /// section, so no scope change can slip in between. It returns false without running the action
    /// when the operation is stale; write additionally requires CanManage.
    /// </summary>
    private bool MutateCurrent(Operation operation, Action action, bool write = false) =>
        store.InCurrentWorkspace(() =>
        {
            var identity = ScopeIdentity();
            lock (@gate)
            {
                if (!CurrentCore(operation, identity, write)) return false;
                action();
                return true;
            }
        });

    /// <summary>
    /// Like MutateCurrent, but the action runs outside the gate. It is used for store and
    /// link-store I/O, which stays within the workspace section.
    /// </summary>
    private bool InCurrentStore(Operation operation, Action action, bool write = false) =>
        store.InCurrentWorkspace(() =>
        {
            var identity = ScopeIdentity();
            lock (@gate)
            {
                if (!CurrentCore(operation, identity, write)) return false;
            }
            action();
            return true;
        });

    // Roster members for the panel and for creation: the team's players without coaches, only
    // those with a valid Steam ID, each once.
    public CastPlayer[] Roster(string teamId)
    {
        lock (@gate)
        {
            // Keeps members with a 17-digit Steam ID; of duplicate IDs only the first survives,
            // and each is returned as a clone.
            return [.. RawRoster(teamId).Where(value => Steam(value.SteamId))
                .DistinctBy(value => value.SteamId, StringComparer.Ordinal).Select(Clone)];
        }
    }

    // The roster as the cast library has it, unfiltered; `Roster` cleans it up for the panel. A
    // team-wide action reports a member without an identity the server could accept and sends none.
    private CastPlayer[] RawRoster(string teamId)
    {
        // An unknown team yields an empty roster.
        if (!teams.Any(value => value.Id == teamId)) return [];
        return [.. players.Where(value => value.TeamId == teamId && !value.IsCoach)];
    }

    /// <summary>
    /// Counts every non-coach member with a malformed Steam ID, duplicates included. Team actions
    /// report this count as skipped.
    /// </summary>
    private int InvalidRoster(string teamId) => RawRoster(teamId).Count(value => !Steam(value.SteamId));

    public CloudPlayercam? Camera(string steamId)
    {
        // First active camera of that player; expired entries are ignored even before the timer
        // drops them.
        lock (@gate) return cameras.FirstOrDefault(value => value.SteamId == steamId && Active(value));
    }

    public string? Link(Guid id)
    {
        lock (@gate)
        {
            // Returns the link only when the camera is listed and active and the stored URL passes
            // SenderLink for that exact id; otherwise null.
            return cameras.Any(value => value.Id == id && Active(value))
                && links.TryGetValue(id, out var link) && SenderLink(link, id) ? link : null;
        }
    }

    // The panel text of a camera the local service knows, or none.
    public string? PlaybackState(Guid id)
    {
        // Reads the status once through the locked property, so camera and delay come from the
        // same snapshot.
        var status = Playback;
        var camera = status?.Cameras.FirstOrDefault(value => value.Id == id);
        return camera is not null ? FormatPlayback(runtime.CameraInputs, camera, status!.DelaySeconds) : null;
    }

    // The panel text for one local camera: kind of source, connection path and buffer state.
    internal static string? FormatPlayback(LocalCameraSourceService? inputs,
        PlayercamLocalCameraStatus camera, int delaySeconds)
    {
        // Chooses the source kind in this order: network, NDI, USB, then browser. For the three
        // local kinds a failure shows the input service's reason. A browser camera shows a generic
        // failure text, then relay, direct or pending connection. While receiving, the buffer or
        // delay state is appended.
        bool receiving = camera.State == "receiving";
        string suffix;
        if (inputs?.IsNetworkSource(camera.Id) == true)
            suffix = receiving ? UiText.T("Netzwerkkamera aktiv")
                : UiText.T("Netzwerkkamera wird verbunden");
        else if (inputs?.IsNdiSource(camera.Id) == true)
            suffix = receiving ? UiText.T("NDI-Quelle aktiv") : UiText.T("NDI-Quelle wird verbunden");
        else if (inputs?.IsUsbSource(camera.Id) == true)
            suffix = receiving ? UiText.T("Lokale Kamera aktiv") : UiText.T("Lokale Kamera wird gestartet");
        else
        {
            // For browser cameras a failure ends here, before the candidate type is looked at.
            if (camera.State == "failed") return UiText.T("Kamera nicht verbunden.");
            // A relay candidate is shown as the TURN fallback; any other non-null candidate type
            // counts as direct.
            suffix = camera.CandidateType == "relay" ? UiText.T("TURN-Fallback")
                : camera.CandidateType is not null ? UiText.T("Direkt verbunden")
                : UiText.T("Verbindung wird aufgebaut");
        }
        // Only local source kinds still reach this line with a failed state.
        if (camera.State == "failed") return CameraSourceMessages.CameraInputMessage(camera.Reason);
        if (!receiving) return suffix;
        // Example: 3.7 buffered seconds with a 5-second delay shows the filling text with 3 of 5;
        // at 5 or more it shows the delay alone.
        return suffix + " · " + (camera.BufferedSeconds < delaySeconds
            ? UiText.F("Puffer wird gefüllt: {0} von {1} Sekunden",
                Math.Floor(camera.BufferedSeconds), delaySeconds)
            : UiText.F("Verzögerung: {0} Sekunden", delaySeconds));
    }

    /// <summary>
    /// Snapshots the local context only for the active match with its local playback service
    /// present. It returns null when the match is gone or not active, the service was replaced
    /// during the read, or a given Steam ID is not a valid non-coach player of either match team.
    /// </summary>
    private LocalOperation? LocalContext(string? steam = null)
    {
        string expectedMatch;
        lock (@gate) expectedMatch = matchId;
        var target = runtime.Playercams;
        if (target is null) return null;
        return store.InCurrentWorkspace(() =>
        {
            var library = store.Load();
            var match = library.Matches.FirstOrDefault(value => value.Id == expectedMatch);
            if (match is null || library.ActiveMatchId != expectedMatch || !ReferenceEquals(target, runtime.Playercams))
                return null;
            if (steam is not null && (!Steam(steam)
                || !library.Players.Any(value => value.SteamId == steam && !value.IsCoach
                    && (value.TeamId == match.TeamA || value.TeamId == match.TeamB))))
                return null;
            return new LocalOperation(store.DataDirectory, expectedMatch, target, runtime.CameraInputs);
        });
    }

    /// <summary>
    /// Rebuilds the context and requires the same directory, match and identical service instances.
    /// A restarted service therefore makes an earlier snapshot stale.
    /// </summary>
    private bool CurrentLocal(LocalOperation operation, string? steam = null) =>
        LocalContext(steam) is { } current && current.Directory == operation.Directory
        && current.Match == operation.Match && ReferenceEquals(current.Service, operation.Service)
        && ReferenceEquals(current.Inputs, operation.Inputs);

    /// <summary>
    /// Preparation reads the prepared match's choices; otherwise the input service decides, with
    /// browser as the fallback.
    /// </summary>
    public LocalCameraSelection SourceSelection(string steam) =>
        preparation
            ? ReadRosterSources().Selection(steam)
            : runtime.CameraInputs?.Selection(steam) ?? new("browser", null, null);

    /// <summary>
    /// Null unless preparing with an input service and an available scope. SelectSourceAsync
    /// compares its result before and after a write to detect a context change.
    /// </summary>
    private (CameraSettingsContext Service, string Match)? PreparationContext() =>
        store.InCurrentWorkspace(() => !disposed && preparation && runtime.CameraInputs is { } service
            && ScopeIdentity().Available
                ? (service.GetSettingsContext(), matchId)
                : (ValueTuple<CameraSettingsContext, string>?)null);

    /// <summary>
    /// Returns the source choices for the roster menus. Preparation reads the prepared match, and a
    /// configuration error gives the empty set. Otherwise it reads saved selections and sources
    /// from the local services and discards the result if the local context changed while reading.
    /// </summary>
    public PlayercamRosterSources ReadRosterSources()
    {
        if (preparation)
        {
            var context = PreparationContext();
            if (context is null) return PlayercamRosterSources.Empty;
            try
            {
                // The settings context carries the service that reads the prepared match.
                var service = context.Value.Service.Service;
                var prepared = service.ReadPreparedMatch(context.Value.Service, context.Value.Match);
                return WithCatalog(new PlayercamRosterSources(prepared.Choices,
                    new LocalCameraSelection("browser", null, null), [], true)
                { PreparedOverrides = prepared.Overrides }, service);
            }
            catch (LocalCameraConfigurationException) { return PlayercamRosterSources.Empty; }
        }
        var operation = LocalContext();
        if (operation is null) return PlayercamRosterSources.Empty;
        var defaults = PlayercamRosterSources.Empty;
        // Without an input service the empty defaults stand in for choices and fallback.
        var (choices, fallback) = operation.Inputs?.ReadSelections() ?? (defaults.Choices, defaults.Default);
        var sources = operation.Service.GetSources();
        PlayercamRosterSources snapshot = new(choices, fallback, sources, operation.Inputs is not null);
        if (operation.Inputs is not null) snapshot = WithCatalog(snapshot, operation.Inputs);
        // The context is checked again after the reads, so a snapshot taken across a service swap
        // or match change is not shown.
        return CurrentLocal(operation) ? snapshot : defaults;
    }

    // The roster menus offer the saved player camera sources; a saved USB or NDI source that a
    // completed scan no longer finds is marked as missing.
    private PlayercamRosterSources WithCatalog(PlayercamRosterSources snapshot, LocalCameraSourceService inputs)
    {
        // USB and NDI ids found by the last scans; the saved catalog is checked against them
        // below.
        var usbIds = inputs.Devices.Select(device => device.Id).ToHashSet(StringComparer.Ordinal);
        var ndiIds = inputs.NdiSources.Select(device => device.Id).ToHashSet(StringComparer.Ordinal);
        // A kind counts as checked once a scan finished or failed. Before that no saved source of
        // that kind is marked missing.
        bool usbChecked = inputs.UsbScanned || inputs.UsbDiscoveryError is not null;
        bool ndiChecked = inputs.NdiScanned || inputs.NdiError is not null;
        var options = SavedChoices(inputs);
        // The same array is kept while the saved catalog is unchanged, so the panel sees a stable
        // reference.
        lock (@gate)
        {
            // The stored array is replaced only when the sequence differs, so an unchanged catalog
            // keeps its reference.
            if (!rosterOptions.AsSpan().SequenceEqual(options)) rosterOptions = options;
            options = rosterOptions;
        }
        // Saved USB or NDI sources whose key is absent from a checked scan; the result holds their
        // source ids. These kinds are read with non-null key and id.
        var vanished = options.Where(selection => selection.Kind switch
        {
            "usb" => usbChecked && !usbIds.Contains(selection.SourceKey!),
            "ndi" => ndiChecked && !ndiIds.Contains(selection.SourceKey!),
            _ => false
        }).Select(selection => selection.SourceId!.Value).ToHashSet();
        return snapshot with { AvailableChoices = options, MissingDevices = vanished };
    }

    // The saved player sources, sorted by name.
    internal static LocalCameraSelection[] SavedChoices(LocalCameraSourceService inputs) =>
        inputs.SavedPlayerSources.OrderBy(value => value.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    // 'browser' and 'none' pass through; any other selection must be in the catalog, otherwise it
    // shows as 'none'.
    internal static LocalCameraSelection DisplaySelection(LocalCameraSelection selected,
        IReadOnlyList<LocalCameraSelection> catalog) => selected.Kind is "browser" or "none" ? selected
        : catalog.FirstOrDefault(value => value.Kind == selected.Kind && value.SourceKey == selected.SourceKey)
            ?? new("none", null, null);

    // The stable value the panel compares and the local service accepts.
    public string SourceChoice(string steam) => SourceChoice(SourceSelection(steam));

    /// <summary>
    /// Maps a selection to its menu value: usb, ndi and network become "kind:key". A keyless entry
    /// of these kinds, any unknown kind and null all become "browser". Example: usb with key "k"
    /// gives "usb:k".
    /// </summary>
    public static string SourceChoice(LocalCameraSelection selection) => selection is not null
        ? selection.Kind switch
        {
            "usb" when selection.SourceKey is not null => "usb:" + selection.SourceKey,
            "ndi" when selection.SourceKey is not null => "ndi:" + selection.SourceKey,
            "network" when selection.SourceKey is not null => "network:" + selection.SourceKey,
            "none" => "none",
            _ => "browser"
        }
        : "browser";

    // The selected local source of a player, as long as the service grants viewer access to it.
    public Guid? SelectedSourceId(string steam)
    {
        // Resolves the player's selected source through the input service, or without one through
        // the single playback source of that Steam ID. It returns it only when the playback
        // service grants viewer access and the local context did not change meanwhile.
        var operation = LocalContext();
        if (operation is null || !Steam(steam)) return null;
        var source = operation.Inputs is { } inputs
            ? inputs.SelectedSourceId(steam)
            : operation.Service.GetSources().SingleOrDefault(value => value.SteamId == steam)?.Id;
        return source is { } selected && operation.Service.HasViewerAccess(selected)
            && CurrentLocal(operation)
            ? selected : null;
    }

    // The state of the player's selected local source, or why it is unavailable.
    public string? SourceState(string steam)
    {
        // Without a selected source the text explains why the selected kind is unavailable.
        if (SelectedSourceId(steam) is not { } source)
            return UnavailableSourceState(SourceSelection(steam).Kind);
        return PlaybackState(source);
    }

    /// <summary>
    /// Browser, none and unknown kinds have no unavailable text.
    /// </summary>
    public string? UnavailableSourceState(string kind) => kind switch
    {
        "usb" => UiText.T("Lokale Kamera nicht verfügbar."),
        "ndi" => runtime.CameraInputs?.NdiError is "ndi-runtime-missing" or "ndi-runtime-incompatible"
            ? UiText.T("NDI-Laufzeit nicht verfügbar.")
            : UiText.T("NDI-Quelle nicht verfügbar."),
        "network" => UiText.T("Netzwerkkamera nicht verfügbar."),
        _ => null
    };

    public async Task SelectSourceAsync(CastPlayer player, string value)
    {
        // During preparation the selection binds to the prepared workspace it was rendered for;
        // otherwise the active match is the target.
        var prepared = !preparation ? null : PreparationContext();
        // Resolved for the active match even while preparing; only its absence matters then,
        // because the prepared context takes precedence below.
        var operation = LocalContext(player.SteamId);
        var service = prepared?.Service.Service ?? operation?.Inputs;
        // A missing service or a selection already in flight ignores the request.
        if (service is null || SourceBusy) return;
        LocalCameraSelection choice;
        // These three values pass without a catalog lookup; any other value must match a catalog
        // entry's SourceChoice exactly or the request is dropped.
        if (value is "browser" or "none" or "preset")
            choice = new(value, null, null);
        else if (ReadRosterSources().AvailableChoices.FirstOrDefault(option => SourceChoice(option) == value)
            is { } source)
            choice = source;
        else return;
        // Set under the lock and shown before the await, so the menus are disabled during the
        // write.
        lock (@gate) sourceBusy = true;
        RaiseChanged();
        try
        {
            if (prepared is not null)
                await service.SetPreparedMatchSelectionAsync(
                    prepared.Value.Service, prepared.Value.Match, player.SteamId, choice);
            else await service.SetSelectionAsync(operation!.Directory, operation.Match, player.SteamId, choice);
            // The outcome is reported only when the prepared context, or the local context for
            // this player, is still the one written to.
            bool changed = prepared is not null
                ? PreparationContext() == prepared
                : CurrentLocal(operation!, player.SteamId);
            if (changed) SetMessage(UiText.T("Kameraquelle übernommen."), "success");
        }
        catch (LocalCameraConfigurationException error)
        {
            bool changed = prepared is not null
                ? PreparationContext() == prepared
                : CurrentLocal(operation!, player.SteamId);
            if (changed) SetMessage(CameraSourceMessages.CameraInputMessage(error.Reason), "error");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            bool changed = prepared is not null
                ? PreparationContext() == prepared
                : CurrentLocal(operation!, player.SteamId);
            if (changed) SetMessage(UiText.T("Kameraquelle konnte nicht übernommen werden."), "error");
        }
        finally
        {
            // Cleared in every case, including exceptions the handlers above do not catch.
            lock (@gate) sourceBusy = false;
            RaiseChanged();
        }
    }

    // Starts an operation for the workspace, match and server target that is current right now; a
    // double click or another user action during a call is ignored rather than queued.
    private Operation? Begin(bool write, bool preserveManualCopy = false)
    {
        // Returns null for every rejected start; callers then do nothing.
        if (disposed) return null;
        try
        {
            // Read before the lock because it loads the library; RefreshIdentity then applies it.
            var target = ScopeIdentity();
            string directory = store.DataDirectory;
            lock (@gate)
            {
                if (disposed) return null;
                // Folds in any unseen scope change first, so the snapshot belongs to the newest
                // generation.
                RefreshIdentity(target);
                // One operation per generation: a second start while busy is rejected rather than
                // queued, and write actions also need CanManage.
                if (busyGeneration == generation || !CanRead || write && !CanManage
                    || sync.Current is not { } workspace) return null;
                // Marks the panel busy; finally blocks clear it only for this same generation.
                busyGeneration = generation;
                // Passive refreshes keep a manual copy text the user may still be selecting.
                if (!preserveManualCopy)
                {
                    manualCopyText = null;
                    manualCopyLabel = "Spielerlinks zum Kopieren";
                }
                // The token is taken from the current source, so a later scope change cancels this
                // operation.
                return new Operation(generation, scope, LinkScope, directory, matchId,
                    workspace.Id, rosterIdentity, cts.Token);
            }
        }
        // Reading the local workspace can fail; the panel reports it instead of throwing.
        catch (Exception error) when (Operational(error))
        {
            SetMessage(UiText.T("Die lokale Verwaltung konnte nicht gelesen werden."), "error");
            return null;
        }
    }

    /// <summary>
    /// Fresh currency check; a failure while reading the workspace counts as not current.
    /// </summary>
    private bool Current(Operation operation, bool write = false)
    {
        if (disposed || operation.Token.IsCancellationRequested) return false;
        try
        {
            var identity = ScopeIdentity();
            lock (@gate) return CurrentCore(operation, identity, write);
        }
        catch (Exception error) when (Operational(error)) { return false; }
    }

    /// <summary>
    /// Stale when disposed or cancelled, or when generation, scope, match, link scope or roster
    /// identity moved since Begin, or the target became unavailable. It also requires read access,
    /// or manage access for writes. RosterIdentity is recomputed from the held players and teams
    /// here.
    /// </summary>
    private bool CurrentCore(Operation operation, TargetScope identity, bool write = false) =>
        !disposed && !operation.Token.IsCancellationRequested
        && operation.Generation == generation && identity.Available
        && operation.Scope == scope && scope == identity.Identity && operation.MatchId == matchId
        && operation.LinkScope == LinkScope && operation.Membership == RosterIdentity()
        && (!write ? CanRead : CanManage);

    // Refreshes the session, then runs the action against the match's Playercam path.
    private async Task Run(bool write, Func<Operation, string, Task> action, bool passive = false)
    {
        // A passive run is started without clearing the manual copy text.
        var operation = Begin(write, passive);
        if (operation is null) return;
        RaiseChanged();
        try
        {
            // The session is refreshed first, so roles and admission are checked again before the
            // request.
            await session.Refresh(operation.Token, false);
            if (!Current(operation, write)) return;
            // The match id is escaped as one path segment; for example "a b" becomes "a%20b".
            string path = $"workspaces/{operation.Workspace}/matches/{Uri.EscapeDataString(operation.MatchId)}/playercams";
            await action(operation, path);
        }
        catch (OperationCanceledException) when (!Current(operation)) { }
        // Network, server and data failures keep the panel operable; programming errors stay visible.
        catch (Exception error) when (Operational(error))
        {
            // Passive runs stay silent on operational failures so background reloads do not cover
            // user messages.
            if (!passive) SetMessage(operation, UiText.T("Playercams nicht erreichbar. Bitte Anmeldung, Verbindung und Servereinrichtung prüfen."), "error");
        }
        finally
        {
            // Released only if no later generation took over; a newer operation's busy mark is
            // left alone.
            lock (@gate)
                if (busyGeneration == operation.Generation)
                    busyGeneration = null;
            RaiseChanged();
        }
    }

    // Unexpected exception types are bugs that must stay visible; these are the operational ones.
    private static bool Operational(Exception error) => error
        is HttpRequestException or IOException or InvalidOperationException or OperationCanceledException
            or JsonException
            or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException
            or PlatformNotSupportedException;

    /// <summary>
    /// Counters for one create or copy action; Describe builds the message from them and
    /// HasWarnings picks the message kind.
    /// </summary>
    private sealed class Summary
    {
        public int Created, Reused, Copied, Missing, Failed, Invalid, Unsaved;
        public string? FailureReason;
    }

    /// <summary>
    /// Rejects the whole listing on null, a null entry, an empty id or malformed Steam ID, more
    /// than ten non-preset cameras, or a duplicate id or Steam ID, by throwing
    /// InvalidDataException.
    /// </summary>
    internal static void ValidateListing(CloudPlayercam[]? result)
    {
        if (result is null || result.Any(value => value is null || value.Id == Guid.Empty
            || !Steam(value.SteamId)) || result.Count(value => !value.IsPlayerPreset) > 10
            || result.Select(value => value.Id).Distinct().Count() != result.Length
            || result.Select(value => value.SteamId).Distinct(StringComparer.Ordinal).Count() != result.Length)
            throw new InvalidDataException("Invalid camera list.");
    }

    /// <summary>
    /// The public reload announces success with a message.
    /// </summary>
    public Task LoadAsync() => LoadAsync(true);

    /// <summary>
    /// Reads the match's listing; it replaces the cameras and the stored per-match binding only
    /// while the operation is current. Links come back from this computer's link store; a link
    /// held only in memory stays while its camera is listed.
    /// </summary>
    private async Task<bool> Fetch(Operation operation, string path)
    {
        // The listing is validated before anything is kept; only active cameras are used
        // afterwards.
        var listed = await session.Api.Get<CloudPlayercam[]>(path, operation.Token);
        ValidateListing(listed);
        var active = listed.Where(Active).ToArray();
        var saved = new Dictionary<Guid, string>();
        // Stored links are read and the per-match camera list is written outside the gate; a stale
        // operation writes nothing and leaves memory unchanged.
        if (!InCurrentStore(operation, () =>
        {
            foreach (var camera in active)
                if (PlayercamLinkStore.Read(operation.Directory, operation.LinkScope, camera.Id, camera.ExpiresAt) is { } link)
                    saved[camera.Id] = link;
            // Persists only active cameras for this directory and match.
            store.SetPlayercams(operation.Directory, operation.MatchId, active);
        })) return false;
        return MutateCurrent(operation, () =>
        {
            cameras = active;
            // Links of cameras no longer listed are dropped first, so none survives its camera.
            foreach (var id in links.Keys.Except(active.Select(value => value.Id)).ToArray()) links.Remove(id);
            // TryAdd keeps a link already held in memory over the stored copy.
            foreach (var (id, link) in saved) links.TryAdd(id, link);
            loaded = true;
            // Re-arms the timer for the new earliest preset expiry while the gate is still held.
            ScheduleRefresh();
        });
    }

    /// <summary>
    /// Copies a local address; the outcome is reported only while current holds, and a failed
    /// clipboard leaves the address in the manual copy field.
    /// </summary>
    private async Task CopyLocalAddress(LocalOperation operation, string address, string label, string success, Func<bool> current)
    {
        // The success text appears only while the supplied check still holds after the clipboard
        // write.
        try
        {
            await copyText(address);
            if (current()) SetMessage(success, "success");
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException
            or UnauthorizedAccessException or IOException)
        {
            // Both checks must hold before the address is put in the manual copy field.
            if (!current() || !CurrentLocal(operation)) return;
            lock (@gate)
            {
                manualCopyText = address;
                manualCopyLabel = label;
            }
            SetMessage(UiText.F("Kopieren fehlgeschlagen. Markiere und kopiere die {0} im Textfeld.", UiText.T(label)), "error");
        }
    }

    // A passive refresh keeps a manual copy text and reports no connection failure.
    private Task LoadAsync(bool announce, bool passive = false) => Run(false, async (operation, path) =>
    {
        // Fetch returns false for a stale operation, and then no message is shown.
        if (await Fetch(operation, path) && announce)
            SetMessage(operation, UiText.T("Kameralinks aktualisiert."));
    }, passive);

    /// <summary>
    /// Creates a camera for one member and updates the summary. True lets a team loop continue;
    /// false stops it, either because the operation went stale or because the server rejected the
    /// match.
    /// </summary>
    private async Task<bool> Create(Operation operation, string path, CastPlayer player, Summary summary)
    {
        // Every write step checks currency with write access, so a role downgrade stops creation.
        if (!Current(operation, true)) return false;
        // The server needs a valid Steam ID and a name of at most 100 characters; other members
        // are counted as skipped.
        if (!Steam(player.SteamId) || string.IsNullOrWhiteSpace(player.Name) || player.Name.Length > 100)
        {
            summary.Invalid++;
            return true;
        }
        // An active camera is reused without a request; without a stored link it also counts as
        // missing.
        if (Camera(player.SteamId) is { } active)
        {
            summary.Reused++;
            if (Link(active.Id) is null) summary.Missing++;
            return true;
        }
        try
        {
            // On success the response must carry a camera for this player, active, with a sender
            // link that passes SenderLink for its id.
            var result = await session.Api.Write<CreatedPlayercam>(
                HttpMethod.Post, path, new CreatePlayercam(player.SteamId, player.Name), operation.Token);
            if (!Current(operation, true)) return false;
            var camera = result?.Camera;
            if (camera is null || camera.Id == Guid.Empty || camera.SteamId != player.SteamId
                || !Active(camera) || !SenderLink(result!.InviteUrl, camera.Id)) throw new InvalidDataException("Invalid camera response.");
            // Replaces any camera of the same player in memory and records the new link before
            // persisting. The snapshot is reused for the list written below.
            CloudPlayercam[] snapshot = [];
            if (!MutateCurrent(operation, () =>
            {
                snapshot = [.. cameras.Where(value => value.SteamId != player.SteamId), camera];
                cameras = [.. snapshot];
                links[camera.Id] = result.InviteUrl;
            }, true)) return false;
            // Counted once memory holds the camera, even if the persistence below fails.
            summary.Created++;
            bool unsaved = false;
            // Link store failures are tolerated: the link stays copyable in memory and is counted
            // as unsaved.
            try { if (!InCurrentStore(operation, () => PlayercamLinkStore.Save(operation.Directory,
                    operation.LinkScope, camera.Id, result.InviteUrl, camera.ExpiresAt), true)) return false; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException
                or PlatformNotSupportedException) { unsaved = true; }
            // The per-match camera list is written the same way; an I/O failure also counts as
            // unsaved.
            try { if (!InCurrentStore(operation, () => store.SetPlayercams(
                    operation.Directory, operation.MatchId, snapshot), true)) return false; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { unsaved = true; }
            if (unsaved) summary.Unsaved++;
            // Reports whether the operation is still current, so a stale scope stops a team loop.
            return Current(operation, true);
        }
        catch (OperationCanceledException) when (!Current(operation)) { return false; }
        catch (Exception error) when (Operational(error))
        {
            // Counted first; the conflict branch can reclassify it below.
            summary.Failed++;
            // A missing or rejected match stops the loop, and the reason is appended to the
            // message.
            if (error is HttpRequestException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.UnprocessableEntity } rejected)
            {
                summary.FailureReason = rejected.StatusCode == HttpStatusCode.UnprocessableEntity
                    ? UiText.T("Der Kameradienst hat die Anfrage für dieses Match abgelehnt.")
                    : UiText.T("Das Match ist noch nicht mit dem Server synchronisiert.");
                return false;
            }
            // On a conflict the listing is refetched; if a camera for this player now exists, the
            // failure becomes a reuse.
            if (error is HttpRequestException { StatusCode: HttpStatusCode.Conflict })
            {
                // Another window created the camera meanwhile; it counts as reused.
                if (await Fetch(operation, path) && Camera(player.SteamId) is { } concurrent)
                {
                    summary.Failed--;
                    summary.Reused++;
                    if (Link(concurrent.Id) is null) summary.Missing++;
                }
                return Current(operation, true);
            }
            // A rejected request counts as failed while the remaining members are still tried.
            return error is HttpRequestException { StatusCode: HttpStatusCode.BadRequest }
                && Current(operation, true);
        }
    }

    // Creates a camera for one roster member.
    public Task CreateAsync(CastPlayer player) => Run(true, async (operation, path) =>
    {
        // A concurrent action may have changed the roster since the player was displayed.
        CastPlayer? fresh;
        // The player is looked up again by Steam ID and team among non-coach members; a member
        // removed meanwhile creates nothing.
        lock (@gate) fresh = players.FirstOrDefault(value => !value.IsCoach
            && value.SteamId == player.SteamId && value.TeamId == player.TeamId);
        // The listing is refreshed first, so an existing camera is reused rather than duplicated.
        if (fresh is null || !await Fetch(operation, path)) return;
        var summary = new Summary();
        await Create(operation, path, Clone(fresh), summary);
        if (!Current(operation)) return;
        // Single-player result without a copied count; any warning makes it an error message.
        SetMessage(operation, Describe(summary, false), HasWarnings(summary) ? "error" : "success");
    });

    // Creates missing cameras for every roster member, waits for the list and copies the links.
    public Task CreateTeamLinksAsync(string teamId) => Run(true, async (operation, path) =>
    {
        // The filtered roster and the invalid count are taken before the fetch; invalid members
        // are never sent.
        var roster = Roster(teamId);
        var summary = new Summary { Invalid = InvalidRoster(teamId) };
        if (!await Fetch(operation, path)) return;
        // Members are created one after another; each call checks currency again.
        for (int i = 0; i < roster.Length; i++)
        {
            if (!await Create(operation, path, roster[i], summary))
            {
                if (!Current(operation)) return;
                // Example: 5 members and a rejected match at i = 1 give 1 failure counted by
                // Create plus 3 here, so 4 in total.
                summary.Failed += roster.Length - i - 1;  // query or data error: the rest is unknown
                break;
            }
        }
        if (!Current(operation)) return;
        // Copies the links of created and reused members; afterCreation changes how missing links
        // are counted.
        await CopyRoster(operation, roster, summary, afterCreation: true);
    });

    /// <summary>
    /// Copies one stored link without a server round trip; Begin still rejects stale or parallel
    /// actions.
    /// </summary>
    public async Task CopyAsync(CloudPlayercam camera)
    {
        var operation = Begin(false);
        if (operation is null) return;
        RaiseChanged();
        try
        {
            string? link;
            // Without a stored link nothing is copied; a new link needs the old camera revoked
            // first.
            if (!Current(operation) || (link = Link(camera.Id)) is null)
            {
                SetMessage(operation, UiText.T("Dieser Link ist auf diesem Rechner nicht gespeichert. Für einen neuen Link zuerst den bisherigen sperren."), "error");
                return;
            }
            // A failed copy leaves the link in the manual copy field under its own label.
            bool copied = await Copy(operation, link, "Spielerlink");
            SetMessage(operation, copied
                ? UiText.F("Spielerlink für {0} kopiert.", OneLine(camera.Name))
                : UiText.T("Kopieren fehlgeschlagen. Markiere und kopiere den Spielerlink im Textfeld."),
                copied ? "success" : "error");
        }
        finally
        {
            // Releases busy only for this operation's generation.
            lock (@gate) if (busyGeneration == operation.Generation)
                busyGeneration = null;
            RaiseChanged();
        }
    }

    public async Task CopyTeamLinksAsync(string teamId)
    {
        var operation = Begin(false);
        if (operation is null) return;
        RaiseChanged();
        try
        {
            // Copies the links already held, without creating any; members without links count as
            // missing.
            await CopyRoster(operation, Roster(teamId), new Summary { Invalid = InvalidRoster(teamId) });
        }
        finally
        {
            lock (@gate) if (busyGeneration == operation.Generation) busyGeneration = null;
            RaiseChanged();
        }
    }

    public async Task CopyObsSessionAsync(CloudPlayercam camera)
    {
        // The local session address exists only for the active match, not during preparation.
        if (preparation) return;
        // A read action; Begin rejects it while another operation of this generation runs.
        var operation = Begin(false);
        if (operation is null) return;
        RaiseChanged();
        try
        {
            // The address is only handed out while the local service, the camera and its source
            // are current.
            PlayercamLocalService? target = null;
            long revision = 0;
            string? address = null;
            // Checks the camera in memory under the gate, then asks the playback service for a
            // viewer grant outside it. The address is kept only if the service and its receiver
            // revision are unchanged after the grant.
            if (!InCurrentStore(operation, () =>
            {
                lock (@gate)
                {
                    // The bound service must also be the runtime's current one, so a replaced
                    // service hands out nothing.
                    target = local;
                    if (target is null || !ReferenceEquals(target, runtime.Playercams)
                        || !cameras.Any(value => value.Id == camera.Id && value.SteamId == camera.SteamId
                            && Active(value)))
                        return;
                }
                // The receiver revision is captured before the grant and compared afterwards and
                // again after copying.
                revision = target.ReceiverRevision;
                if (!target.GetSources().Any(value => value.Id == camera.Id
                    && value.SteamId == camera.SteamId && value.ExpiresAt > DateTimeOffset.UtcNow)) return;
                var viewer = target.CreateViewerGrant(camera.Id);
                string localPath = "/playercams/local/view/" + camera.Id.ToString("N");
                if (viewer.Url != localPath + "#" + viewer.Grant || viewer.Grant.Length != 97
                    || viewer.Grant[32] != ':' || !Guid.TryParseExact(viewer.Grant.AsSpan(0, 32), "N", out _)
                    || !viewer.Grant.AsSpan(33).ToArray().All(char.IsAsciiHexDigit)
                    || !Uri.TryCreate(runtime.Settings.BaseUrl, UriKind.Absolute, out var base_)
                    || base_.Scheme != "http" || base_.Host != "127.0.0.1" || base_.UserInfo.Length != 0
                    || base_.AbsolutePath != "/" || base_.Query.Length != 0 || base_.Fragment.Length != 0)
                    return;
                // Resolving against the base must keep the exact path, host and port.
                var uri = new Uri(base_, viewer.Url);
                if (uri.AbsolutePath == localPath && uri.Host == base_.Host && uri.Port == base_.Port
                    && target.ReceiverRevision == revision && ReferenceEquals(target, runtime.Playercams))
                    address = uri.AbsoluteUri;
            }) || target is null || address is null || !ObsSourceCurrent(operation, target, revision, camera))
            {
                SetMessage(operation, UiText.T("Die lokale OBS-Sitzungsadresse ist derzeit nicht verfügbar. Lokalen Dienst und Kameraverbindung prüfen."), "error");
                return;
            }
            try
            {
                await copyText(address);
                // Success is reported only while service, revision, camera and source still match.
                if (ObsSourceCurrent(operation, target, revision, camera))
                    SetMessage(operation, UiText.F("OBS-Sitzungsadresse für {0} kopiert. Sie gilt nur für den laufenden lokalen Dienst.", OneLine(camera.Name)), "success");
            }
            catch (Exception error) when (error is InvalidOperationException or NotSupportedException
                or UnauthorizedAccessException or IOException)
            {
                // If the clipboard failed, the address is offered for manual copy only while
                // everything is still current.
                if (ObsSourceCurrent(operation, target, revision, camera))
                {
                    // Within the lock the service binding is checked again before the address goes
                    // to the manual field.
                    MutateCurrent(operation, () =>
                    {
                        if (!ReferenceEquals(local, target) || !ReferenceEquals(target, runtime.Playercams)) return;
                        manualCopyText = address;
                        manualCopyLabel = "OBS-Sitzungsadresse";
                    });
                    SetMessage(operation, UiText.T("Kopieren fehlgeschlagen. Markiere und kopiere die OBS-Sitzungsadresse im Textfeld."), "error");
                }
            }
        }
        catch (Exception error) when (Operational(error))
        {
            // Operational failures from the store or the service end in the same unavailable
            // message.
            SetMessage(operation, UiText.T("Die lokale OBS-Sitzungsadresse ist derzeit nicht verfügbar. Lokalen Dienst und Kameraverbindung prüfen."), "error");
        }
        finally
        {
            lock (@gate) if (busyGeneration == operation.Generation) busyGeneration = null;
            RaiseChanged();
        }
    }

    /// <summary>
    /// Copies the loopback viewer address of the player's selected local source. It uses no
    /// Operation and is skipped while an operation or a source selection is running.
    /// </summary>
    public async Task CopySelectedObsSessionAsync(CastPlayer player)
    {
        var operation = LocalContext();
        if (operation is null || Busy || SourceBusy) return;
        // Only a source with viewer access in the current local context qualifies.
        if (SelectedSourceId(player.SteamId) is not { } source) return;
        // The admission id binds the copied address to the current viewer admission of the source.
        var admission = operation.Service.ViewerAdmissionId(source);
        // Without an admission id no viewer address is handed out.
        if (admission is null) return;
        try
        {
            var viewer = operation.Service.CreateViewerGrant(source);
            // Null when the grant or base address fails validation or the local context changed.
            string? address = LocalViewerAddress(operation, source, viewer);
            if (address is null || !Local()) return;
            await CopyLocalAddress(operation, address, "OBS-Sitzungsadresse",
                UiText.F("OBS-Sitzungsadresse für {0} kopiert. Sie gilt nur für den laufenden lokalen Dienst.", OneLine(player.Name)), Local);
            // Current only while the context, the selected source and the admission id are
            // unchanged and the service still accepts the issued grant.
            bool Local() => CurrentLocal(operation) && SelectedSourceId(player.SteamId) == source
                && operation.Service.ViewerAdmissionId(source) == admission
                && operation.Service.AuthorizeViewer(source, viewer.Grant, out _);
        }
        catch (Exception error) when (Operational(error))
        {
            // The error is shown only for the local context it arose in.
            if (CurrentLocal(operation))
                SetMessage(UiText.T("Die lokale OBS-Sitzungsadresse ist derzeit nicht verfügbar. Lokalen Dienst und Kameraverbindung prüfen."), "error");
        }
    }

    // The absolute address is built from the service's own loopback base and the exact viewer
    // path; the grant is a 32-digit id, a colon and 64 hexadecimal digits.
    private string? LocalViewerAddress(LocalOperation operation, Guid source,
        PlayercamLocalViewerGrant viewer)
    {
        // Same shape checks as for roster cameras, here for the selected source id instead of a
        // camera id.
        string localPath = "/playercams/local/view/" + source.ToString("N");
        if (viewer.Url != localPath + "#" + viewer.Grant || viewer.Grant.Length != 97
            || viewer.Grant[32] != ':' || !Guid.TryParseExact(viewer.Grant.AsSpan(0, 32), "N", out _)
            || !viewer.Grant.AsSpan(33).ToArray().All(char.IsAsciiHexDigit)
            || !Uri.TryCreate(runtime.Settings.BaseUrl, UriKind.Absolute, out var base_)
            || base_.Scheme != "http" || base_.Host != "127.0.0.1" || base_.UserInfo.Length != 0
            || base_.AbsolutePath != "/" || base_.Query.Length != 0 || base_.Fragment.Length != 0)
            return null;
        var uri = new Uri(base_, viewer.Url);
        // Null if resolution changed host, port or path, or if the local context moved meanwhile.
        return uri.Host == base_.Host && uri.Port == base_.Port && uri.AbsolutePath == localPath
            && CurrentLocal(operation) ? uri.AbsoluteUri : null;
    }

    public async Task CopyObsSlotAsync(int slot)
    {
        // Only slots 0 through 9 are accepted; others return without a message.
        if (slot is < 0 or > 9) return;
        var operation = LocalContext();
        if (operation is null || Busy || SourceBusy) return;
        // Captured once; each step below requires the runtime still to hold this same instance.
        var target = runtime.PlayercamObs;
        RaiseChanged();
        try
        {
            string? address = null;
            if (target is not null && CurrentLocal(operation))
            {
                if (!ReferenceEquals(target, runtime.PlayercamObs)) return;
                string relative = target.CreateSlotUrl(slot);
                string slotPath = "/playercams/slot/" + slot.ToString(CultureInfo.InvariantCulture);
                if (!Uri.TryCreate(runtime.Settings.BaseUrl, UriKind.Absolute, out var base_)
                    || base_.Scheme != "http" || base_.Host != "127.0.0.1" || base_.UserInfo.Length != 0
                    || base_.AbsolutePath != "/" || base_.Query.Length != 0 || base_.Fragment.Length != 0
                    || !Uri.TryCreate(relative, UriKind.Absolute, out var uri) || uri.Scheme != "http"
                    || uri.Host != "127.0.0.1" || uri.Port != base_.Port || uri.UserInfo.Length != 0
                    || uri.Query.Length != 0 || uri.Fragment.Length != 0
                    || uri.AbsolutePath != slotPath) return;
                // Kept only if the service was not swapped while the URL was built.
                if (ReferenceEquals(target, runtime.PlayercamObs)) address = uri.AbsoluteUri;
            }
            if (target is null || address is null || !ReferenceEquals(target, runtime.PlayercamObs) || !CurrentLocal(operation))
            {
                // The message is shown only for the local context the request was made in.
                if (CurrentLocal(operation)) SetMessage(UiText.T("Die lokale OBS-Slotadresse ist derzeit nicht verfügbar. Lokalen Dienst prüfen."), "error");
                return;
            }
            // The success text and the manual fallback both require the context and the slot
            // service to be unchanged after the clipboard call.
            await CopyLocalAddress(operation, address, "OBS-Slotadresse",
                UiText.F("OBS-Slotadresse {0} kopiert. Sie zeigt immer den aktuellen Spieler auf diesem bereinigten HUD-Slot.", slot),
                () => CurrentLocal(operation) && ReferenceEquals(target, runtime.PlayercamObs));
        }
        catch (Exception error) when (Operational(error))
        {
            if (CurrentLocal(operation))
                SetMessage(UiText.T("Die lokale OBS-Slotadresse ist derzeit nicht verfügbar. Lokalen Dienst prüfen."), "error");
        }
    }

    /// <summary>
    /// True only if the operation is current, the bound playback service is the runtime's, the
    /// camera is active in memory, the receiver revision is unchanged, and the service lists an
    /// unexpired source for that camera and player.
    /// </summary>
    private bool ObsSourceCurrent(Operation operation, PlayercamLocalService target, long revision,
        CloudPlayercam camera)
    {
        bool available = false;
        return InCurrentStore(operation, () =>
        {
            lock (@gate)
            {
                if (!ReferenceEquals(local, target) || !ReferenceEquals(target,
                    runtime.Playercams) || !cameras.Any(value => value.Id == camera.Id
                    && value.SteamId == camera.SteamId && Active(value))) return;
            }
            available = target.ReceiverRevision == revision && target.GetSources().Any(value =>
                value.Id == camera.Id && value.SteamId == camera.SteamId
                && value.ExpiresAt > DateTimeOffset.UtcNow);
        }) && available;
    }

    /// <summary>
    /// Builds one "name: link" line per roster member with an active camera and stored link, and
    /// copies the list. Missing and copied counts are filled in before the message is built.
    /// </summary>
    private async Task CopyRoster(Operation operation, CastPlayer[] roster, Summary summary,
        bool afterCreation = false)
    {
        if (!Current(operation)) return;
        // A roster without valid or invalid members has nothing to copy.
        if (roster.Length == 0 && summary.Invalid == 0)
        {
            SetMessage(operation, UiText.T("Für diesen Kader sind keine Spielerlinks vorhanden."));
            return;
        }
        var lines = new List<string>();
        foreach (var player in roster)
            if (Camera(player.SteamId) is { } camera && Link(camera.Id) is { } link)
            {
                string display = OneLine(player.Name);
                // A name that is empty after OneLine falls back to the Steam ID.
                lines.Add((display.Length == 0 ? player.SteamId : display) + ": " + link);
            }
        // After creation only created and reused members are expected to have links; otherwise
        // every valid member is. Example: 6 members, 2 created, 3 reused, 4 lines give 1 missing.
        int expected = afterCreation ? summary.Created + summary.Reused : roster.Length;
        // Overwrites the missing count Create kept, so each member counts at most once.
        summary.Missing = Math.Max(0, expected - lines.Count);
        // With no links at all nothing is copied and the summary becomes an error.
        if (lines.Count == 0)
        {
            SetMessage(operation, Describe(summary, copied: true), "error");
            return;
        }
        bool copied = await Copy(operation, string.Join(Environment.NewLine, lines));
        if (!Current(operation)) return;
        // Copied counts lines only when the clipboard write succeeded while still current.
        summary.Copied = copied ? lines.Count : 0;
        string text = Describe(summary, copied: true);
        if (!copied) text += " " + UiText.T("Kopieren fehlgeschlagen. Markiere und kopiere die Liste im Textfeld.");
        SetMessage(operation, text, copied && !HasWarnings(summary) ? "success" : "error");
    }

    /// <summary>
    /// Returns true only when the clipboard write succeeded and the operation is still current. On
    /// a clipboard error the text goes to the manual copy field if the operation is still current.
    /// </summary>
    private async Task<bool> Copy(Operation operation, string text, string label = "Spielerlinks zum Kopieren")
    {
        if (!Current(operation)) return false;
        try
        {
            await copyText(text);
            return Current(operation);
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException
            or UnauthorizedAccessException or IOException)
        {
            MutateCurrent(operation, () =>
            {
                manualCopyText = text;
                manualCopyLabel = label;
            });
            return false;
        }
    }

    /// <summary>
    /// Any missing, failed, invalid or unsaved count turns a result into an error message.
    /// </summary>
    private static bool HasWarnings(Summary value) => value.Missing + value.Failed + value.Invalid
        + value.Unsaved > 0;

    /// <summary>
    /// Starts with the created and reused counts, plus the copied count for copy actions, then
    /// appends one sentence per non-zero problem count and any failure reason.
    /// </summary>
    private static string Describe(Summary value, bool copied)
    {
        string text = copied
            ? UiText.F("Spielerlinks: {0} erstellt, {1} wiederverwendet, {2} kopiert.", value.Created, value.Reused, value.Copied)
            : UiText.F("Spielerlinks: {0} erstellt, {1} wiederverwendet.", value.Created, value.Reused);
        if (value.Missing > 0) text += " " + UiText.F("{0} Spielerlinks fehlen oder sind auf diesem Rechner nicht gespeichert. Bestehende Links wurden nicht ersetzt.", value.Missing);
        if (value.Failed > 0) text += " " + UiText.F("{0} Spielerlinks konnten nicht erstellt werden.", value.Failed);
        if (value.FailureReason is not null) text += " " + value.FailureReason;
        if (value.Invalid > 0) text += " " + UiText.F("{0} Spieler ohne gültige Steam-ID oder Namen wurden übersprungen.", value.Invalid);
        if (value.Unsaved > 0) text += " " + UiText.F("{0} neue Links sind jetzt kopierbar, konnten aber nicht für den nächsten Appstart gespeichert werden.", value.Unsaved);
        return text;
    }

    /// <summary>
    /// Refreshes the scope first so the confirmation records the newest generation. Only an active,
    /// non-preset camera can be requested, and not while busy or without manage rights.
    /// </summary>
    public void RequestRevoke(Guid id)
    {
        ScopeChanged();
        lock (@gate)
        {
            if (disposed || busyGeneration == generation || !CanManage || cameras.FirstOrDefault(value =>
                    value.Id == id && !value.IsPlayerPreset && Active(value)) is not { } camera) return;
            // The confirmation records generation, scope and roster identity; ConfirmationCurrent
            // rejects it once any of them moves.
            pending = new PlayercamRevocation(false, null, camera.Name, [camera.SteamId],
                [id], 0) { Generation = generation, Scope = scope, Membership = RosterIdentity() };
        }
        RaiseChanged();
    }

    /// <summary>
    /// Captures the team's valid members and their active non-preset cameras for review. The camera
    /// list may be empty; the invalid count is kept for the message.
    /// </summary>
    public void RequestRevokeTeam(string teamId)
    {
        ScopeChanged();
        lock (@gate)
        {
            if (disposed || busyGeneration == generation || !CanManage
                || teams.FirstOrDefault(value => value.Id == teamId) is not { } team) return;
            // Roster takes the gate again; the monitor is reentrant, so this nested call is
            // allowed.
            var members = Roster(teamId);
            var ids = members.Select(value => value.SteamId).ToArray();
            pending = new PlayercamRevocation(true, teamId, team.Name, ids,
                cameras.Where(value => !value.IsPlayerPreset && ids.Contains(value.SteamId) && Active(value))
                    .Select(value => value.Id).ToArray(), InvalidRoster(teamId))
            { Generation = generation, Scope = scope, Membership = RosterIdentity() };
        }
        RaiseChanged();
    }

    public void CancelRevoke()
    {
        // Dropped without checking the scope; any stale confirmation is discarded too.
        lock (@gate) pending = null;
        RaiseChanged();
    }

    // A confirmation stays bound to the reviewed scope, roster and camera set; an action against
    // another membership or camera set could cover or revoke cameras the user did not review.
    private bool ConfirmationCurrent(PlayercamRevocation value, bool camerasUnchanged = true)
    {
        // Returns false once generation, scope or roster identity moved since the request.
        lock (@gate)
        {
            if (value.Generation != generation || value.Scope != scope || value.Membership != RosterIdentity()) return false;
            // A team confirmation also needs exactly the same valid members as reviewed.
            if (value.IsTeam)
                if (value.TeamId is { } id && !Roster(id).Select(player => player.SteamId)
                    .ToHashSet(StringComparer.Ordinal).SetEquals(value.SteamIds)) return false;
            // Inside the revoke loop cameras disappear one by one, so the camera check is skipped
            // there.
            if (!camerasUnchanged) return true;
            // A team needs exactly the reviewed set of active non-preset cameras; a single
            // revocation only needs each reviewed camera still present and active.
            var reviewed = value.CameraIds.ToHashSet();
            return value.IsTeam
                ? reviewed.SetEquals(cameras.Where(camera => !camera.IsPlayerPreset
                    && value.SteamIds.Contains(camera.SteamId) && Active(camera)).Select(camera => camera.Id))
                : value.CameraIds.All(id => cameras.Any(camera => camera.Id == id
                    && !camera.IsPlayerPreset && value.SteamIds.Contains(camera.SteamId) && Active(camera)));
        }
    }

    /// <summary>
    /// Revokes the confirmed cameras one DELETE at a time with write access, rechecking the
    /// confirmation before each. Afterwards it refetches the listing and reports revoked, skipped,
    /// pending and unsaved counts.
    /// </summary>
    public Task ConfirmRevokeAsync()
    {
        // The confirmation is captured before Run, so the reviewed values are compared, not a
        // later one.
        if (PendingRevocation is not { } capture) return Task.CompletedTask;
        // One request per camera; the reviewed scope is checked again before each one, so that no
        // camera the user did not review is revoked.
        return Run(true, async (operation, path) =>
        {
            // The scope may have changed since the review; then the confirmation is dropped and
            // must be requested again.
            if (!ConfirmationCurrent(capture))
            {
                SetMessage(operation, UiText.T("Der Kader oder die Kameralinks wurden geändert. Bitte die Sperre erneut auswählen."),
                    "error", clearConfirmation: true);
                return;
            }
            // A team without active cameras finishes here; skipped members make the message an
            // error.
            if (capture.CameraIds.Count == 0)
            {
                SetMessage(operation, capture.InvalidPlayers > 0
                    ? UiText.F("{0} Spieler ohne gültige Steam-ID wurden ausgelassen.", capture.InvalidPlayers)
                    : UiText.T("Für diesen Kader sind keine Spielerlinks vorhanden."),
                    capture.InvalidPlayers > 0 ? "error" : "info", clearConfirmation: true);
                return;
            }
            // The fresh listing must still match the reviewed camera set before the first request.
            if (!await Fetch(operation, path) || !ConfirmationCurrent(capture))
            {
                SetMessage(operation, UiText.T("Der Kader oder die Kameralinks wurden geändert. Bitte die Sperre erneut auswählen."),
                    "error", clearConfirmation: true);
                return;
            }
            // ok counts revoked cameras, failed operational errors, retrying accepted answers and
            // cached local persistence failures.
            int ok = 0, failed = 0, retrying = 0, cached = 0;
            foreach (var id in capture.CameraIds)
            {
                // Stops before the next request once the operation or confirmation went stale;
                // cameras left over are reported as not revoked.
                if (!Current(operation, true) || !ConfirmationCurrent(capture, camerasUnchanged: false)) break;
                try
                {
                    using var response = await session.Api.Send(HttpMethod.Delete, $"{path}/{id}", null,
                        operation.Token);
                    if (!Current(operation, true)) return;
                    // 202 Accepted: the server is still disconnecting a running camera.
                    if (response.StatusCode == HttpStatusCode.Accepted) retrying++;
                    // The camera and its link leave memory as soon as the server accepts the
                    // request.
                    CloudPlayercam[] snapshot = [];
                    if (!MutateCurrent(operation, () =>
                    {
                        cameras = [.. cameras.Where(value => value.Id != id)];
                        links.Remove(id);
                        snapshot = [.. cameras];
                    }, true)) return;
                    // Counted before local cleanup, because the server-side revocation already
                    // took effect.
                    ok++;
                    // Outside preparation the local playback service also drops the camera.
                    if (!preparation && !InCurrentStore(operation, () => local?.Revoke(id), true)) return;
                    try
                    {
                        // Persists the remaining cameras and prunes the link store to them; an I/O
                        // failure counts as cached.
                        if (!InCurrentStore(operation, () =>
                        {
                            store.SetPlayercams(operation.Directory, operation.MatchId, snapshot);
                            PlayercamLinkStore.Prune(operation.Directory, operation.LinkScope,
                                snapshot.Select(value => value.Id));
                        }, true)) return;
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        // The revocation stands even though the local files were not fully
                        // updated.
                        cached++;
                    }
                }
                catch (Exception error) when (Operational(error))
                {
                    if (!Current(operation)) return;
                    // An operational error fails only this camera; the loop goes on with the next.
                    failed++;
                }
            }
            if (!Current(operation)) return;
            // Refetches after at least one revocation; a stale operation ends without a message.
            if (ok > 0 && !await Fetch(operation, path)) return;
            // The skipped count covers failures and cameras left after an early stop.
            string text = UiText.F("{0} Kameralinks gesperrt, {1} nicht gesperrt.", ok, capture.CameraIds.Count - ok);
            if (capture.InvalidPlayers > 0)
                text += " " + UiText.F("{0} Spieler ohne gültige Steam-ID wurden ausgelassen.", capture.InvalidPlayers);
            if (retrying > 0)
                text += " " + UiText.T("Der Server wiederholt die Trennung noch laufender Kameras.");
            if (cached > 0)
                text += " " + UiText.T("Die Sperre gilt bereits. Die lokale Speicherung konnte nicht vollständig aktualisiert werden.");
            // Success only when every reviewed camera was revoked and stored; the confirmation is
            // cleared either way.
            SetMessage(operation, text, failed == 0 && cached == 0 && ok == capture.CameraIds.Count ? "success" : "error", true);
        });
    }

    /// <summary>
    /// Idempotent: a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        lock (@gate)
        {
            if (disposed) return;
            disposed = true;
            // Makes every running operation and confirmation stale, so late answers write nothing.
            generation++;
            cts.Cancel();
            cts.Dispose();
            // Disposed under the lock; ScheduleRefresh checks disposed before touching the timer.
            refreshTimer.Dispose();
            // No stale links may survive the account boundary.
            links.Clear();
            cameras = [];
            manualCopyText = null;
            manualCopyLabel = "Spielerlinks zum Kopieren";
            pending = null;
        }
        // Detaches from every service event subscribed in the constructor and BindPlayback.
        session.MetadataChanged -= ScopeChanged;
        sync.Changed -= ScopeChanged;
        store.Changed -= ScopeChanged;
        store.PlayercamPresetsChanged -= PresetsChanged;
        runtime.Changed -= RuntimeChanged;
        if (local is not null) local.Changed -= PlaybackChanged;
        if (inputs is not null) inputs.Changed -= InputsChanged;
    }
}
