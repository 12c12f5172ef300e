/*
 * Connects the cloud's per-workspace playercam list to the local playercam service by registering
 * a browser adapter whose callbacks list cameras and join one. Configure registers that adapter
 * whenever the runtime supplies a service and transport. Sources snapshots the user, workspace,
 * data directory, active match and receiver revision as a MatchScope, fetches the cameras, and
 * caches them as the listing. Join may only use a camera from a listing whose scope still matches.
 * Session, workspace and preset events recompute the authorization scope, clear or trim the cache,
 * and tell the service to refresh or revoke; a shared lock guards the cached state.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DORVIDEX.Contracts;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Cloud;

public sealed class PlayercamCasterBridge : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Compared by record value equality, so two captures are equal only when the authorization,
    /// workspace, user, directory, match and receiver revision all match.
    /// </summary>
    private sealed record MatchScope(string Authorization, Guid Workspace, string User, string Directory, string Match, long ReceiverRevision);

    /// <summary>
    /// Revision is the library's playercam listing revision read before the fetch; CheckedAt is a
    /// millisecond tick count, not a wall-clock time.
    /// </summary>
    private sealed record Listing(MatchScope Target, long Revision, long CheckedAt, CloudPlayercam[] Cameras);

    private readonly CloudSession session;
    private readonly WorkspaceSync sync;
    private readonly DORVIDEX.Local.CastLibraryStore library;
    private readonly LocalRuntime runtime;
    private readonly object gate = new();
    private readonly HttpClient exchange;
    /// <summary>
    /// Only a client this bridge created is disposed, so a client passed in from outside stays
    /// usable by its owner.
    /// </summary>
    private readonly bool ownsExchange;
    private DORVIDEX.Local.PlayercamLocalService? current;
    private IDisposable? adapterRegistration;
    private string? scope;
    /// <summary>
    /// Set after a 403 from a join; AuthorizationScope reports null while its serialized scope
    /// equals this value, and only a session metadata change resets it.
    /// </summary>
    private string? deniedAuthorization;
    private Guid[] selectedIds = [];
    private Listing? listing;
    private bool disposed;

    public PlayercamCasterBridge(CloudSession session, WorkspaceSync sync, DORVIDEX.Local.CastLibraryStore library, LocalRuntime runtime) : this(session, sync, library, runtime, null)
    {
    }

    internal PlayercamCasterBridge(
        CloudSession session,
        WorkspaceSync sync,
        DORVIDEX.Local.CastLibraryStore library,
        LocalRuntime runtime,
        HttpClient? testExchange)
    {
        this.session = session;
        this.sync = sync;
        this.library = library;
        this.runtime = runtime;
        // With automatic redirects turned off, the POST cannot be forwarded away from the host
        // Join checks.
        exchange = testExchange ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
        ownsExchange = testExchange == null;
        // The runtime calls this hook for each new service; the constructor then configures at
        // once in case a service and transport already exist.
        runtime.ConfigurePlayercams = Configure;
        session.MetadataChanged += SessionMetadataChanged;
        sync.Changed += AuthorizationChanged;
        library.PlayercamPresetsChanged += PresetsChanged;
        var service = runtime.Playercams;
        var transport = runtime.BrowserCameraTransport;
        if (service != null && transport != null) Configure(service, transport);
    }

    /// <summary>
    /// Called again for each new service; the previous adapter registration is disposed first.
    /// </summary>
    private void Configure(DORVIDEX.Local.PlayercamLocalService service, DORVIDEX.Local.IPlayercamBrowserTransport transport)
    {
        var nextScope = AuthorizationScope();
        lock (gate)
        {
            if (disposed) return;
            var old = adapterRegistration;
            adapterRegistration = null;
            current = service;
            scope = nextScope;
            old?.Dispose();
        }
        // Registers outside the lock; the second locked check keeps the result only if no Dispose
        // or later Configure ran meanwhile, and otherwise disposes it.
        var registration = service.RegisterAdapter(new DORVIDEX.Local.BrowserPlayercamSourceAdapter(
            cancellation => Sources(service, cancellation),
            (id, cancellation) => Join(service, id, cancellation),
            transport,
            AuthorizationScope));
        lock (gate)
        {
            if (!disposed && ReferenceEquals(current, service))
            {
                adapterRegistration = registration;
                return;
            }
        }
        registration.Dispose();
    }

    private string? AuthorizationScope()
    {
        var cloud = session.Admitted ? session.Profile : null;
        var workspace = sync.Current;
        // Null when the session is not admitted, no workspace is selected, or the user's role
        // there is not Reader, Editor or Manager; otherwise a JSON string that changes whenever
        // any of its fields changes.
        var value = cloud == null || workspace == null ||
            !session.Workspaces.Any(item => item.Id == workspace.Id && item.Role is "Reader" or "Editor" or "Manager")
            ? null
            : JsonSerializer.Serialize(new
            {
                session.Authority,
                session.ApiAddress,
                User = cloud.Id,
                Workspace = workspace.Id,
                Directory = library.DataDirectory
            });
        // A scope that was denied stays hidden, so the adapter sees no authorization until the
        // session metadata changes.
        return value == Volatile.Read(ref deniedAuthorization) ? null : value;
    }

    /// <summary>
    /// New metadata may grant access again, so the earlier denial is cleared before the scope is
    /// recomputed.
    /// </summary>
    private void SessionMetadataChanged()
    {
        Volatile.Write(ref deniedAuthorization, null);
        AuthorizationChanged();
    }

    /// <summary>
    /// Only a real scope change clears the cache; invalidation runs outside the lock.
    /// </summary>
    private void AuthorizationChanged()
    {
        DORVIDEX.Local.PlayercamLocalService? service = null;
        var nextScope = AuthorizationScope();
        lock (gate)
        {
            if (nextScope != scope)
            {
                scope = nextScope;
                listing = null;
                selectedIds = [];
                service = current;
            }
        }
        service?.InvalidateAdapter("browser-webrtc");
    }

    /// <summary>
    /// Only removals of presets in the current data directory matter; other preset edits are
    /// ignored.
    /// </summary>
    private void PresetsChanged(string directory, Guid? removedId)
    {
        if (removedId is not { } id || library.DataDirectory != directory) return;
        DORVIDEX.Local.PlayercamLocalService? service;
        lock (gate)
        {
            // Nothing happens unless the cached listing belongs to this directory and holds a
            // player preset with that id.
            if (listing?.Target.Directory != directory || !listing.Cameras.Any(c => c.IsPlayerPreset && c.Id == id)) return;
            listing = listing with { Cameras = [.. listing.Cameras.Where(c => c.Id != id)] };
            service = current;
        }
        service?.Revoke(id);
    }

    /// <summary>
    /// A null result means a required part of the scope is missing, such as no active match.
    /// </summary>
    private MatchScope? Capture(DORVIDEX.Local.PlayercamLocalService service) => library.InCurrentWorkspace(() =>
    {
        var authorization = AuthorizationScope();
        var workspace = sync.Current;
        var user = session.Profile;
        var active = library.Load().ActiveMatchId;
        return authorization is null || workspace is null || user is null || active is null
            ? null
            : new MatchScope(authorization, workspace.Id, user.Id, library.DataDirectory, active, service.ReceiverRevision);
    });

    private async Task<IReadOnlyList<DORVIDEX.Local.PlayercamCasterSource>> Sources(DORVIDEX.Local.PlayercamLocalService service, CancellationToken token)
    {
        var target = Capture(service) ?? throw new InvalidOperationException(Strings.MatchUnavailable.Resource);
        var revision = library.PlayercamListingRevision;
        var active = library.Load().Matches.FirstOrDefault(m => m.Id == target.Match)
            ?? throw new InvalidOperationException(Strings.MatchUnavailable.Resource);
        // Holds the Steam ids of the non-coach players on either team of the active match.
        var eligible = library.Load().Players.Where(p => !p.IsCoach && (p.TeamId == active.TeamA || p.TeamId == active.TeamB)).Select(p => p.SteamId).ToHashSet();
        // With no camera inputs, every player falls back to a "browser" selection.
        var (choices, fallback) = runtime.CameraInputs?.ReadSelections() ?? (new Dictionary<string, DORVIDEX.Local.LocalCameraSelection>(), new("browser"));
        var cameras = await session.Api.Get<CloudPlayercam[]>($"workspaces/{target.Workspace}/playercams", token);
        // If the scope or listing revision moved during the fetch, the result is thrown away as
        // cancelled rather than cached under a stale scope.
        if (Capture(service) != target || revision != library.PlayercamListingRevision) throw new OperationCanceledException(token);
        lock (gate)
        {
            if (disposed || !ReferenceEquals(current, service)) throw new OperationCanceledException(token);
            // Selections are cleared only when the scope differs from the cached one.
            if (listing?.Target != target) selectedIds = [];
            listing = new Listing(target, revision, Environment.TickCount64, cameras);
        }
        // Keeps cameras that are unexpired and have a valid remote key; a player preset also needs
        // an eligible player whose selected input is "browser", with a null kind counted as
        // "browser".
        return cameras
            .Where(c => c.ExpiresAt > DateTimeOffset.UtcNow && RemoteKey(c) != null &&
                        (!c.IsPlayerPreset || eligible.Contains(c.SteamId) && (choices.GetValueOrDefault(c.SteamId, fallback).Kind ?? "browser") == "browser"))
            .Select(c => new DORVIDEX.Local.PlayercamCasterSource(c.Id, c.SteamId, c.Name, c.ExpiresAt))
            .ToArray();
    }

    private async Task<DORVIDEX.Contracts.PlayercamConnection> Join(DORVIDEX.Local.PlayercamLocalService service, Guid id, CancellationToken token)
    {
        var target = Capture(service) ?? throw new KeyNotFoundException(null);
        // Capture read the revision moments ago; a mismatch here means the receiver changed in
        // between.
        if (service.ReceiverRevision != target.ReceiverRevision) throw new OperationCanceledException(token);
        CloudPlayercam? camera;
        long checkedAt;
        lock (gate)
        {
            if (disposed || !ReferenceEquals(current, service)) throw new OperationCanceledException(token);
            // The camera is found only in a listing made for this exact scope, so a join never
            // uses cameras cached for another user, workspace or match.
            camera = listing?.Target == target ? listing.Cameras.FirstOrDefault(value => value.Id == id) : null;
            checkedAt = Environment.TickCount64;
        }
        // The POST only goes to an https URL on the playercam host and this exact path with a non-empty query.
        // Anything else is reported as an unknown camera.
        var join = camera?.JoinUrl == null ||
            !Uri.TryCreate(camera.JoinUrl, UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttps ||
            url.Host != session.PlayercamHost ||
            !string.Equals(url.AbsolutePath, "/api/v1/cast", StringComparison.Ordinal) ||
            string.IsNullOrEmpty(url.Query)
                ? throw new KeyNotFoundException(null)
                : url;
        using var request = new HttpRequestMessage(HttpMethod.Post, join);
        request.Content = JsonContent.Create(new { browser = true, browser_bidirectional = true }, options: Json);
        using var response = await exchange.SendAsync(request, token);
        // A 403 stores the denied authorization, which hides the scope until the session metadata
        // changes.
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            Volatile.Write(ref deniedAuthorization, target.Authorization);
            throw new InvalidOperationException(Strings.MatchUnavailable.Resource);
        }
        // 404 and 410 are reported like an unknown camera.
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone) throw new KeyNotFoundException(null);
        response.EnsureSuccessStatusCode();
        var connection = await response.Content.ReadFromJsonAsync<DORVIDEX.Contracts.PlayercamConnection>(Json, token) ??
            throw new InvalidOperationException(Strings.RemoteUnavailable.Resource);
        return connection;
    }

    /// <summary>
    /// Returns null when the viewer URL is rejected or its fragment's leading id is not this
    /// camera's.
    /// </summary>
    private static string? RemoteKey(CloudPlayercam camera)
    {
        if (DORVIDEX.Local.PlayercamUrls.Viewer(camera.ViewerUrl) is null || !Uri.TryCreate(camera.ViewerUrl, UriKind.Absolute, out var viewer)) return null;
        var hash = viewer.Fragment.AsSpan(1);
        // Treats the first 32 fragment characters as an "N"-format GUID that must equal the camera
        // id, skips the next character, and returns the rest as the key.
        return !Guid.TryParseExact(hash[..32], "N", out var id) || id != camera.Id ? null : hash[33..].ToString();
    }

    /// <summary>
    /// The disposed flag set under the lock stops later Configure, Sources and Join calls from
    /// using the service.
    /// </summary>
    public void Dispose()
    {
        IDisposable? registration;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            registration = adapterRegistration;
            adapterRegistration = null;
            current = null;
        }
        session.MetadataChanged -= SessionMetadataChanged;
        sync.Changed -= AuthorizationChanged;
        library.PlayercamPresetsChanged -= PresetsChanged;
        registration?.Dispose();
        // Delegate equality compares target and method, so the hook is cleared only if it still
        // points to this instance's Configure.
        if (runtime.ConfigurePlayercams == new Action<DORVIDEX.Local.PlayercamLocalService, DORVIDEX.Local.IPlayercamBrowserTransport>(Configure))
            runtime.ConfigurePlayercams = null;
        if (ownsExchange) exchange.Dispose();
    }
}
