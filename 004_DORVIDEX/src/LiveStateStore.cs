/*
 * Holds the one current live HUD snapshot and changes it only under a single lock. GSI updates
 * (Accept), radar frames (AcceptRadar) and cast library changes (UpdateLibrary) each replace the
 * immutable snapshot with a new revision and call Publish. Publish sends a projected copy to two
 * kinds of subscribers: Watch streams that keep only the newest value, and v3 streams that must
 * see every value or fail. Accepted GSI also drives per-match-and-map player statistics, optional
 * recording and economy capture. Radar frames need OpenRadar first, and RefreshFreshness must run
 * periodically to age out radar and GSI data.
 */
using DORVIDEX.Local; using System.Collections.Immutable; namespace DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;

public sealed class LiveStateStore(TimeProvider clock, TimeSpan staleAfter, TimeSpan disconnectedAfter, DORVIDEX.Local.Recordings.MatchRecordingService? recordings = null)
{
/// <summary>
/// Once a v3 subscriber has this many unread snapshots, the next Publish marks it overflowed and
/// ends its stream.
/// </summary>
public const int V3SubscriberCapacity = 64;
/// <summary>
/// Guards all mutable state below; Publish, ClearRadar and HudSnapshot assume the caller already
/// holds it.
/// </summary>
readonly object gate = new();
readonly HashSet<Channel<LiveSnapshot>> subscribers = [];
readonly HashSet<V3Subscription> v3Subscribers = [];
/// <summary>
/// FullMode Wait makes TryWrite return false rather than discard, which is how Publish detects a
/// lagging reader; Overflowed is volatile because the reader checks it outside the lock.
/// </summary>
sealed class V3Subscription
{
public readonly Channel<LiveSnapshot> Queue = Channel.CreateBounded<LiveSnapshot>(new BoundedChannelOptions(V3SubscriberCapacity) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
public volatile bool Overflowed;
}
/// <summary>
/// Fallback recorder used when the incoming game has no managed match id or no map.
/// </summary>
readonly PlayerStatsRecorder playerStats = new();
readonly DORVIDEX.Local.Recordings.EconomyCapture economy = new(recordings);
readonly Dictionary<DORVIDEX.Local.Recordings.RecordingKey, PlayerStatsRecorder> mapStatistics = new();
/// <summary>
/// Marks a key only after its stored history loads successfully, so a failed load is retried on the
/// next GSI update.
/// </summary>
readonly HashSet<DORVIDEX.Local.Recordings.RecordingKey> loadedStatistics = [];
readonly RadarDeathPositions radarDeaths = new();
LiveSnapshot current = new(HudProtocol.SchemaVersion, Guid.NewGuid(), 0, null, DataFreshness.Unknown, null);
CastLibrary library = new();
string libraryJson = "", workspace = "";
/// <summary>
/// Set by a workspace or active match change and cleared by the next accepted GSI; while set, round
/// normalization ignores the previous game and provider switches are not rejected.
/// </summary>
bool recordingContextChanged;
long mediaContextGeneration;
double? sourceTimestamp;
int? sourceRoundIndex;
long accepted, rejected;
Guid? radarConnection;
/// <summary>
/// -1 means nothing seen yet, so any non-negative first value passes the watermark checks.
/// </summary>
long radarSequence = -1, radarEpoch = -1, killWatermark = -1, killEpoch = -1;
Guid killConnection;
ResyncRequest? radarResync;
string? acceptedResync;
/// <summary>
/// A null workspaceIdentity keeps the current workspace; an identical serialized library under the
/// same workspace returns without a new revision.
/// </summary>
public void UpdateLibrary(CastLibrary next, string? workspaceIdentity = null)
{
var updated = JsonSerializer.Serialize(next);
lock (gate)
{
var identity = workspaceIdentity ?? workspace;
if (libraryJson == updated && identity == workspace) return;
// Only a workspace or active match change resets recording, economy and resync state; other edits
// just re-resolve the managed match.
var activeMatchChanged = workspace != identity || library.ActiveMatchId != next.ActiveMatchId;
recordingContextChanged |= activeMatchChanged;
if (activeMatchChanged)
{
mediaContextGeneration++;
recordings?.ContextChanged();
economy.Suspend(); // Round facts belong to one workspace and one active match.
radarResync = null; acceptedResync = null;
}
// Deserializing the serialized text gives the store its own instance, unaffected by later changes
// to next.
workspace = identity; library = JsonSerializer.Deserialize<CastLibrary>(updated)!;
economy.Hide(library.Players.Where(p => p.IsCoach && p.SteamId is not null).Select(p => p.SteamId!).ToHashSet(StringComparer.Ordinal));
libraryJson = updated;
var managed = TeamRecognition.Resolve(current.Game, library);
current = current with { Revision = current.Revision + 1, ManagedMatch = managed, MediaContextGeneration = mediaContextGeneration, Game = current.Game is null ? null : current.Game with { ManagedMatch = managed } }; Publish();
}
}
/// <summary>
/// Intermission or any freeze-time signal gives "freeze"; a null result blocks resync requests and
/// fails resync token checks.
/// </summary>
static string? EconomyPhase(GameState game) => game.Phase == MatchPhase.Intermission || game.RoundPhase is RoundPhase.FreezeTime || game.Countdown?.Phase == CountdownPhase.FreezeTime ? "freeze" : game.RoundPhase switch { RoundPhase.Live => "live", RoundPhase.Over => "over", _ => null };
/// <summary>
/// Issues a resync command only to the open connection while GSI is fresh, the game is live past
/// round 0 with a map and managed match, and a frame player appears in the game; requests are at
/// least 2 seconds apart.
/// </summary>
public string? RadarResync(Guid id, DORVIDEX.Local.RadarInput frame)
{
lock (gate)
if (radarConnection == id && frame.Economy is { } e && current.ReceivedAt is { } received && clock.GetUtcNow() - received < staleAfter && current.Game is { Phase: MatchPhase.Live, RoundNumber: > 0 } game && game.Map is { Length: > 0 } map && game.ManagedMatch?.Id is { Length: > 0 } match && (frame.Map is null || frame.Map == game.Map) && frame.Players.Any(p => game.Players.Any(g => g.SteamId == p.SteamId)) && (frame.Map is null || e.Phase is "unknown" || economy.NeedsResync) && EconomyPhase(game) is { } phase && (radarResync is not { } last || clock.GetUtcNow() - last.At >= TimeSpan.FromSeconds(2)))
{
radarResync = new(Guid.NewGuid().ToString("N"), current.SessionId, workspace, match, map, game.RoundNumber!.Value, e.StreamId, e.Timeline, e.RoundToken, phase, clock.GetUtcNow());
return JsonSerializer.Serialize(new { schema = "dorvidex.economy.resync.v1", token = radarResync.Token, stream = e.StreamId, timeline = e.Timeline, round = e.RoundToken, map = game.Map, phase });
}
return null;
}
/// <summary>
/// Only one radar connection at a time; resetting watermarks lets the new client start its sequence
/// at 0.
/// </summary>
public bool OpenRadar(Guid id) { lock (gate) { if (radarConnection is not null) return false; radarConnection = id; radarResync = null; acceptedResync = null; radarSequence = radarEpoch = -1; return true; } }
/// <summary>
/// Ignored for any id but the open connection, so a late close cannot drop a newer client.
/// </summary>
public void CloseRadar(Guid id) { lock (gate) { if (radarConnection != id) return; economy.Disconnect(id); radarConnection = null; ClearRadar(); } }
public bool AcceptRadar(Guid id, DORVIDEX.Local.RadarInput input)
{
lock (gate)
{
// Sequence must strictly rise even across epochs. The watermarks advance before later checks, so a
// frame refused below still uses up its sequence.
if (radarConnection != id || !input.IsValid() || input.Sequence <= radarSequence || input.Epoch < radarEpoch) return false;
radarSequence = input.Sequence; radarEpoch = input.Epoch;
var game = current.Game;
if (game?.Map is null || current.Freshness != DataFreshness.Live) return false;
if (input.Map is not null && input.Map != game.Map) { ClearRadar(); return false; }
// A new token must answer the pending request within 2 seconds, with timeline one past the
// requested one, round token 0 and a matching map, so a frame without a map fails.
if (input.ResyncToken is not null && input.ResyncToken != acceptedResync)
{
if (!(radarResync is { } pending && input.ResyncToken == pending.Token
    && pending.Session == current.SessionId && pending.Workspace == workspace && pending.Match == game.ManagedMatch?.Id && pending.Map == game.Map
    && pending.Round == game.RoundNumber && pending.Phase == EconomyPhase(game) && clock.GetUtcNow() - pending.At <= TimeSpan.FromSeconds(2)
    && input.Economy is { } resync && resync.StreamId == pending.Stream && resync.Timeline == pending.Timeline + 1
    && resync.RoundToken == 0 && !resync.Started && resync.Phase == pending.Phase && input.Map == pending.Map
    && input.Players.Any(p => game.Players.Any(g => g.SteamId == p.SteamId)))) return false;
economy.Resync(); acceptedResync = input.ResyncToken; radarResync = null;
}
// Freshness only changes in RefreshFreshness, so GSI age is checked directly before taking economy
// data.
if (current.ReceivedAt is { } receivedAt && clock.GetUtcNow() - receivedAt < staleAfter) economy.Accept(id, input, clock.GetUtcNow());
var players = input.Players.Where(p => game.Players.Any(g => g.SteamId == p.SteamId)).ToImmutableArray();
var kills = game.KillFeed;
// A new connection or epoch starts an empty kill feed and resets the watermark.
if (killConnection != id || killEpoch != input.Epoch)
{
    kills = [];
    killWatermark = -1;
    killConnection = id;
    killEpoch = input.Epoch;
}
// Example: watermark 7 and ids 9, 6, 8 add 8 then 9, leaving the watermark at 9.
foreach (var kill in input.Kills.OrderBy(k => k.Id))
    if (kill.Id > killWatermark)
    {
        killWatermark = kill.Id;
        kills = kills.Add(kill.ToEntry(id, input.Epoch));
    }
// 30 stored plus 5 new gives 35, trimmed to the newest 32.
if (kills.Length > 32) kills = [.. kills.TakeLast(32)];
current = current with { Revision = current.Revision + 1, Game = game with { KillFeed = kills, Radar = new RadarState(id, input.Epoch, input.Sequence, input.GameTimeSeconds, clock.GetUtcNow(), players) } };
Publish();
return true;
}
}
/// <summary>
/// No-op without radar, so callers never produce empty revisions.
/// </summary>
void ClearRadar() { if (current.Game?.Radar is null) return; current = current with { Revision = current.Revision + 1, Game = current.Game with { Radar = null } }; Publish(); }
/// <summary>
/// Projections apply only to the returned snapshot; current keeps the unprojected game that Accept
/// and AcceptRadar build on.
/// </summary>
LiveSnapshot HudSnapshot()
{
    var game = current.Game; return game is null ? current : current with { Game = PlayerNameText.Project(CoachVisibility.Apply(radarDeaths.Apply(game, current.SessionId, clock.GetUtcNow()), library)) };
}
public LiveSnapshot Current { get { lock (gate) return HudSnapshot(); } }
public string ObserverContext { get { lock (gate) return $"{workspace}:{library.ActiveMatchId}"; } }
/// <summary>
/// False from a context change until the next GSI update is accepted.
/// </summary>
public bool ObserverContextReady { get { lock (gate) return !recordingContextChanged; } }
public LocalDiagnostics Diagnostics { get { lock (gate) return new(accepted, rejected, subscribers.Count + v3Subscribers.Count, HudSnapshot()); } }
public void Reject() { lock (gate) rejected++; }
public bool Accept(GsiState incoming)
{
    lock (gate)
    {
        // Updates without a timestamp skip this check and keep the previous timestamp.
        if (incoming.SourceTimestamp is { } timestamp && sourceTimestamp is { } previous && timestamp < previous) { rejected++; return false; }
        var previousGame = current.Game; var mediaBoundarySequence = current.GsiMediaBoundarySequence;
        // The boundary is this update's GsiSequence, accepted + 1.
        if (current.ReceivedAt is null || previousGame?.Map != incoming.Game.Map || previousGame?.Provider?.SteamId != incoming.Game.Provider?.SteamId)
        {
            mediaContextGeneration++;
            mediaBoundarySequence = accepted + 1;
        }
        incoming = incoming with { Game = GsiRoundNumber.Normalize(incoming, recordingContextChanged ? null : previousGame, sourceRoundIndex) };
        sourceRoundIndex = incoming.SourceRoundIndex;
        // On the same map without the round going backwards, leaving GameOver is refused, as is a
        // provider change unless the context just changed. Example: previous round 30 GameOver,
        // incoming round 30 Live is rejected; incoming round 1 passes.
        if (current.ReceivedAt is not null && previousGame?.Map == incoming.Game.Map && (previousGame?.RoundNumber is not { } previousRound || incoming.Game.RoundNumber is not { } nextRound || nextRound >= previousRound) && (previousGame?.Phase == MatchPhase.GameOver && incoming.Game.Phase != MatchPhase.GameOver || !recordingContextChanged && previousGame?.Provider?.SteamId is { } provider && incoming.Game.Provider?.SteamId != provider)) { rejected++; return false; }
        recordingContextChanged = false;
        sourceTimestamp = incoming.SourceTimestamp ?? sourceTimestamp;
        var resolvedMatch = TeamRecognition.Resolve(incoming.Game, library);
        // A gap of at least staleAfter starts a new session: fresh id, revision 1, radar and kill
        // feed dropped.
        var stale = current.ReceivedAt is { } last && clock.GetUtcNow() - last >= staleAfter;
        var freezePeriodComplete = stale;
        var statistics = playerStats;
        var hudMatch = resolvedMatch?.Id is not null and { Length: > 0 } && incoming.Game.Map is { Length: > 0 };
        if (hudMatch)
        {
            var key = new DORVIDEX.Local.Recordings.RecordingKey(workspace, resolvedMatch!.Id, incoming.Game.Map!);
            if (!mapStatistics.TryGetValue(key, out statistics!)) mapStatistics[key] = statistics = new PlayerStatsRecorder();
            if (!loadedStatistics.Contains(key) && recordings?.TryLoadHistory(key, out var history) == true) { statistics.LoadHistory(history.Select(r => (r.Number, r.Statistics))); loadedStatistics.Add(key); }
        }
        var sourceFreezeEnded = incoming.Game.RoundPhase == RoundPhase.Over && incoming.SourceRoundIndex is { } round && round >= incoming.Game.RoundNumber;
        var result = statistics.Apply(incoming.Game, freezePeriodComplete, stale, sourceFreezeEnded);
        // Radar survives only if not stale, the recorder kept the incoming round number, and this
        // is not a second freeze-time update in a row.
        current = current with { SessionId = stale ? Guid.NewGuid() : current.SessionId, Revision = stale ? 1 : current.Revision + 1, ReceivedAt = clock.GetUtcNow(), Freshness = DataFreshness.Live, Game = result with { ManagedMatch = resolvedMatch, Radar = stale || result.RoundNumber != incoming.Game.RoundNumber || (incoming.Game.RoundPhase is RoundPhase.FreezeTime && previousGame?.RoundPhase is RoundPhase.FreezeTime) ? null : previousGame?.Radar, KillFeed = stale || incoming.Game.RoundPhase is RoundPhase.FreezeTime && previousGame?.RoundPhase is RoundPhase.FreezeTime ? [] : previousGame?.KillFeed ?? [] }, GsiSequence = accepted + 1, ManagedMatch = resolvedMatch, MediaContextGeneration = mediaContextGeneration, GsiMediaBoundarySequence = mediaBoundarySequence };
        recordings?.Capture(current, workspace, stale, statistics.Attempt, statistics.CurrentRound, library.Players.Where(p => p.IsCoach && p.SteamId is not null).Select(p => p.SteamId!).ToHashSet(StringComparer.Ordinal), sourceFreezeEnded, statistics.StartsRound);
        economy.Gsi(current, workspace, statistics.StartsRound, stale, library.Players.Where(p => p.IsCoach && p.SteamId is not null).Select(p => p.SteamId!).ToHashSet(StringComparer.Ordinal));
        accepted++; Publish(); return true;
    }
}
/// <summary>
/// Only this method moves Freshness to Stale or Disconnected.
/// </summary>
public void RefreshFreshness()
{
lock (gate)
{
    // A live radar feed is continuous; its own short expiry owns stuck clients.
    // Keep it independent from GSI freshness so score/HP evidence can expire separately.
    if (current.Game?.Radar is { } radar && clock.GetUtcNow() - radar.ReceivedAt >= TimeSpan.FromMilliseconds(750)) ClearRadar();
    if (current.ReceivedAt is not { } stamp) return;
    var age = clock.GetUtcNow() - stamp;
    // With staleAfter 5 s and disconnectedAfter 30 s, age 10 s gives Stale and 40 s Disconnected.
    var freshness = age >= disconnectedAfter ? DataFreshness.Disconnected : age >= staleAfter ? DataFreshness.Stale : DataFreshness.Live;
    if (current.Freshness == freshness) return;
    current = current with { Freshness = freshness, Revision = current.Revision + 1 }; Publish();
}
}
void Publish()
{
    var display = HudSnapshot();
foreach (var subscriber in subscribers) subscriber.Writer.TryWrite(display);
foreach (var subscriber in v3Subscribers)
    if (!subscriber.Queue.Writer.TryWrite(display))
    {
        subscriber.Overflowed = true;
        // Completing with an error, rather than dropping values, forces the reader to reconnect
        // for a full baseline.
        subscriber.Queue.Writer.TryComplete(new HudV3SyncException("HUD v3 subscriber backlog exceeded; reconnect for a complete baseline."));
    }
}
/// <summary>canonical HUD emits the authoritative adapter baseline then every later projection</summary>
public async IAsyncEnumerable<LiveSnapshot> WatchV3Snapshots([EnumeratorCancellation] CancellationToken token = default)
{
    var subscription = new V3Subscription();
    // Writing the baseline inside the lock keeps any Publish from slipping between registration
    // and baseline.
    lock (gate) { v3Subscribers.Add(subscription); subscription.Queue.Writer.TryWrite(HudSnapshot()); }
    // An overflowed stream throws instead of yielding queued snapshots, since later ones are
    // missing.
    try { await foreach (var value in subscription.Queue.Reader.ReadAllAsync(token)) { if (subscription.Overflowed) throw new HudV3SyncException("HUD v3 subscriber backlog exceeded; reconnect for a complete baseline."); yield return value; } }
    finally { lock (gate) { v3Subscribers.Remove(subscription); subscription.Queue.Writer.TryComplete(); } }
}
public async IAsyncEnumerable<LiveSnapshot> Watch([EnumeratorCancellation]CancellationToken token=default)
{
// Capacity one with DropOldest lets a slow reader skip to the newest snapshot without ever
// blocking Publish.
var channel=Channel.CreateBounded<LiveSnapshot>(new BoundedChannelOptions(1){FullMode=BoundedChannelFullMode.DropOldest,SingleReader=true});
lock(gate){subscribers.Add(channel);channel.Writer.TryWrite(HudSnapshot());}
try{await foreach(var value in channel.Reader.ReadAllAsync(token))yield return value;}
finally{lock(gate){subscribers.Remove(channel);channel.Writer.TryComplete();}}
}
/// <summary>
/// SourceRound holds the frame's round token; At bounds both request spacing and the answer window.
/// </summary>
sealed record ResyncRequest(string Token, Guid Session, string Workspace, string Match, string Map, int Round, string Stream, long Timeline, long SourceRound, string Phase, DateTimeOffset At);
}
