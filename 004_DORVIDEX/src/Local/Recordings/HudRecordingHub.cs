/*
 * Streams recorded match data for one map to HUD clients over SignalR. Connections scoped to an
 * observer map are refused. Watch checks the request, the caller's package scope and the package's
 * availability, then takes a package lease and subscribes to recording changes for the active
 * match's workspace. Each change signal makes it re-read the map, build a snapshot, project it
 * through the caller's selection and encode it into messages. Library change events either wake
 * the subscription or end the stream if the workspace or active match moved. Cleanup detaches the
 * handler, disposes the subscription and returns the lease.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DORVIDEX.Local.Recordings;

public sealed class HudRecordingHub(MatchRecordingService recordings, CastLibraryStore library,
        HudPackageStore packages, LiveStateStore live, HudConnections connections) : Hub
{
    private readonly MatchRecordingService _recordings = recordings;
    private readonly CastLibraryStore _library = library;
    private readonly HudPackageStore _packages = packages;
    private readonly LiveStateStore _live = live;
    private readonly HudConnections _connections = connections;

    public override Task OnConnectedAsync()
    {
        // Observer-map connections are rejected before registration, so they never enter the
        // connection set.
        if (MobileObserverMap.Scope(Context.GetHttpContext()) is not null)
            throw new HubException("Observer maps cannot read recordings.");
        _connections.Add(Context.ConnectionId);
        return base.OnConnectedAsync();
    }
    public override Task OnDisconnectedAsync(Exception? error)
    {
        _connections.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(error);
    }

    public async IAsyncEnumerable<HudRecordingMessage> Watch(string id, string version,
        string match, string map, HudRecordingSelection selection,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken token = default)
    {
        HudRecordingRequest.Validate(match, map);
        selection.Validate();
        var http = Context.GetHttpContext();
        var observer = MobileObserverMap.Scope(http) is not null;
        var viewer = observer ? null : MobileHudWeb.Scope(http);
        // Observer scopes are always refused. A mobile viewer may only watch the HUD id and
        // version its own scope targets. Callers with neither scope fall through to the package
        // checks.
        if (observer || viewer is not null && (viewer.Target.HudId != id ||
                viewer.Target.Version != version))
            throw new HubException("Recording package scope mismatch.");
        var blocked = _packages.StartBlockReason(id, version);
        if (blocked is not null) throw new HubException(blocked);
        if (!_packages.MayStart(id, version) ||
            !_packages.KnownVersions().Any(p => p.Manifest.Id == id &&
                p.Manifest.Version == version))
            throw new HubException("Recording HUD package is unavailable.");
        // The finally block returns this lease with EndUse whether the stream ends, fails or is
        // cancelled.
        var lease = _packages.BeginUse(id, version);
        // The loop stops when either the caller's token or the connection's abort token fires.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            token, Context.ConnectionAborted);
        string? workspace = null;
        MatchRecordingService.ChangeSubscription? changes = null;
        // A library change can race with disposal of the linked source, so a disposed source is
        // ignored here.
        void Cancel()
        {
            try
            {
                lifetime.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        // Handler for library changes. It does nothing until setup has captured the workspace. If
        // the data directory or active match has changed, or reading the library fails, it cancels
        // the stream. Otherwise it wakes the pending wait.
        void Signal()
        {
            if (workspace is null) return;
            try
            {
                _library.InCurrentWorkspace(() =>
                {
                    if (_library.DataDirectory != workspace ||
                        _library.Load().ActiveMatchId != match)
                        Cancel();
                    else
                        changes?.Signal();
                    return true;
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                JsonException or ObjectDisposedException)
            {
                Cancel();
            }
        }
        try
        {
            // The active-match check, workspace capture and subscription run in one workspace call
            // so they see the same library state.
            _library.InCurrentWorkspace(() =>
            {
                if (_library.Load().ActiveMatchId != match)
                    throw new HubException("Recording match is not active.");
                workspace = _library.DataDirectory;
                changes = _recordings.SubscribeChanges(
                    new RecordingKey(workspace, match, map));
                _library.Changed += Signal;
                return true;
            });
            var encoder = new HudRecordingEncoder();
            while (!lifetime.IsCancellationRequested)
            {
                // Setup either assigned the subscription or threw, so it is non-null here.
                await changes!.WaitAsync(lifetime.Token);
                // Runs before the read, after it, and before every yielded message. A withdrawn
                // package or a switched workspace or match therefore ends the stream instead of
                // sending stale data.
                void Revalidate()
                {
                    lifetime.Token.ThrowIfCancellationRequested();
                    if (!_packages.MayStart(id, version) ||
                        !_packages.KnownVersions().Any(p => p.Manifest.Id == id &&
                            p.Manifest.Version == version) ||
                        _library.InCurrentWorkspace(() => _library.DataDirectory != workspace ||
                        _library.Load().ActiveMatchId != match))
                        throw new HubException("Recording subscription context is no longer available.");
                }
                Revalidate();
                MatchRecordingDetail? detail = null;
                // The status stays NotRecorded when the read yields nothing. The listed read
                // failures become Unavailable with a null detail, and other exceptions propagate.
                HudRoundHistoryStatus status = HudRoundHistoryStatus.NotRecorded;
                try
                {
                    detail = await _recordings.ReadMapAsync(workspace!, match,
                        map, lifetime.Token);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                    SqliteException or JsonException or InvalidDataException)
                {
                    status = HudRoundHistoryStatus.Unavailable;
                }
                Revalidate();
                // With no detail, the map must still belong to the active match, either through
                // its library map ids or as the live managed match's current game map. If the map
                // is not among the ids but the live game for this match is on it, an empty
                // NotRecorded snapshot is sent.
                if (detail is null && !_library.InCurrentWorkspace(() =>
                {
                    var data = _library.Load();
                    var active = data.Matches.SingleOrDefault(m =>
                        m.Id == match && data.ActiveMatchId == match);
                    return active is not null &&
                        (data.Maps.Any(m => m.GameName == map &&
                            active.MapIds.Contains(m.Id)) ||
                         (_live.Current.ManagedMatch?.Id == match &&
                            _live.Current.Game?.Map == map));
                }))
                    throw new HubException("Recording map does not belong to this match.");
                var snapshot = MatchRecordingSnapshot.Build(detail, match, map, status);
                var projected = HudRecordingProjection.Select(snapshot, selection);
                foreach (var message in encoder.Encode(projected))
                {
                    Revalidate();
                    yield return message;
                }
            }
        }
        finally
        {
            // The handler is detached before the subscription is disposed, so a late Signal cannot
            // touch a disposed subscription.
            _library.Changed -= Signal;
            changes?.Dispose();
            _packages.EndUse(lease);
        }
    }
}
