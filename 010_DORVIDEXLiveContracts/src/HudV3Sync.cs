/*
 * Turns live snapshots into versioned HUD messages and rebuilds a readable object graph from them.
 * HudV3Encoder keeps the last accepted session, revision and projected objects, so each Encode
 * call is compared with the one before it. The first call, or the first after a session change or
 * Reset, yields a full Snapshot message. Later calls yield an Update that holds only changed
 * objects plus deletion markers. HudV3Graph wraps an applied message's object map, reuses the
 * previous graph's player table for updates, and builds a LiveSnapshot on demand.
 */
using System.Collections.Immutable;

namespace DORVIDEX.Live.Contracts;

public sealed class HudV3SyncException(string message) : InvalidOperationException(message);

public sealed class HudV3Encoder
{
    private Guid session;
    private long revision;
    private ImmutableArray<HudObjectV3> previousOrder;
    private ImmutableDictionary<(HudObjectKindV3 Kind, string Key), HudObjectV3>? previous;

    public HudMessageV3 Encode(LiveSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The revision must lie in 0..MaximumSafeInteger and the freshness must be a defined enum
        // member, or the header is rejected before any state is read.
        if (snapshot.Revision is < 0 or > HudV3Protocol.MaximumSafeInteger
            || !Enum.IsDefined(snapshot.Freshness))
            throw new HudV3SyncException("Invalid v3 source header.");
        // A full snapshot is sent when there is no prior state or the session id differs; only
        // otherwise is the revision ordering enforced.
        var snapshotMessage = previous is null || session != snapshot.SessionId;
        // Within a session the revision must strictly increase: after revision 5, a new revision
        // of 5 throws, while 7 produces an update whose base is 5.
        if (!snapshotMessage && snapshot.Revision <= revision)
            throw new HudV3SyncException("The v3 source revision must advance.");
        var objects = HudV3Projection.Project(snapshot);
        var map = ImmutableDictionary.CreateBuilder<(HudObjectKindV3, string), HudObjectV3>();
        foreach (var item in objects)
        {
            HudV3State.ValidateObject(item, true);
            // Each (Kind, Key) pair must be unique, because both the graph map and the delta
            // lookup are keyed by it.
            if (!map.TryAdd((item.Kind, item.Key), item))
                throw new HudV3SyncException("The v3 source contains duplicate object keys.");
        }
        var next = map.ToImmutable();
        HudV3State.ValidateGraph(next);
        var result = objects;
        if (!snapshotMessage)
        {
            var delta = ImmutableArray.CreateBuilder<HudObjectV3>();
            foreach (var item in objects)
                if (!previous!.TryGetValue((item.Kind, item.Key), out var old) || !HudV3Values.Equal(item, old))
                    delta.Add(item);
            // Keys present last time but missing now become deletion markers, listed in the
            // previous projection's order.
            foreach (var item in previousOrder)
                if (!next.ContainsKey((item.Kind, item.Key)))
                    delta.Add(new HudObjectV3(item.Kind, item.Key, true));
            result = delta.ToImmutable();
        }
        var message = new HudMessageV3(HudV3Protocol.SchemaVersion,
            snapshotMessage ? HudMessageKindV3.Snapshot : HudMessageKindV3.Update,
            snapshot.SessionId, snapshotMessage ? null : revision, snapshot.Revision,
            snapshot.ReceivedAt, snapshot.Freshness, result);
        // State is stored only after every check has passed, so an exception above leaves the
        // encoder exactly as it was.
        previous = next;
        previousOrder = objects;
        session = snapshot.SessionId;
        revision = snapshot.Revision;
        return message;
    }

    /// <summary>
    /// Clears all remembered state so the next Encode emits a full snapshot whatever its session or
    /// revision.
    /// </summary>
    public void Reset()
    {
        previous = null;
        previousOrder = default;
        session = default;
        revision = 0;
    }
}

public sealed class HudV3Graph
{
    private readonly ImmutableDictionary<(HudObjectKindV3 Kind, string Key), HudObjectV3> objects;
    private readonly Lazy<HudV3Compatibility> compatibility;

    internal HudV3Graph(HudMessageV3 message,
        ImmutableDictionary<(HudObjectKindV3 Kind, string Key), HudObjectV3> objects,
        HudV3Graph? previous, ulong changedKinds, HashSet<string>? changedPlayers)
    {
        this.objects = objects;
        SessionId = message.SessionId;
        Revision = message.Revision;
        ReceivedAt = message.ReceivedAt;
        Freshness = message.Freshness;
        // A snapshot starts from an empty player table, while an update starts from the previous
        // graph's table, or an empty one if there is none.
        var players = message.Kind == HudMessageKindV3.Snapshot
            ? ImmutableDictionary<string, HudPlayerPartsV3>.Empty.WithComparers(StringComparer.Ordinal)
            : previous?.Players
                ?? ImmutableDictionary<string, HudPlayerPartsV3>.Empty.WithComparers(StringComparer.Ordinal);
        // With no changed-player set, the starting table is kept as it is: an update then carries
        // all previous players over, and a snapshot has none.
        if (changedPlayers is not null)
        {
            var builder = players.ToBuilder();
            foreach (var player in changedPlayers)
            {
                // A changed player whose identity object is gone is dropped from the table.
                if (!objects.TryGetValue((HudObjectKindV3.PlayerIdentity, player), out var identity))
                {
                    builder.Remove(player);
                    continue;
                }
                // The dictionary indexer throws if any of the five other per-player objects is
                // missing for a player that still has an identity.
                builder[player] = new HudPlayerPartsV3(player, identity.Identity!,
                    objects[(HudObjectKindV3.PlayerVitals, player)].Vitals!,
                    objects[(HudObjectKindV3.PlayerEquipment, player)].Equipment!,
                    objects[(HudObjectKindV3.PlayerWeapons, player)].Weapons!,
                    objects[(HudObjectKindV3.PlayerStatistics, player)].Statistics!,
                    objects[(HudObjectKindV3.PlayerPose, player)].Pose!);
            }
            players = builder.ToImmutable();
        }
        Players = players;
        // The old compatibility result is reused only if it was already built, so building a new
        // graph never forces the previous one's lazy value.
        var oldCompatibility = previous?.compatibility.IsValueCreated == true ? previous.compatibility.Value : null;
        compatibility = new Lazy<HudV3Compatibility>(
            () => HudV3State.BuildCompatibility(message, objects, changedKinds, changedPlayers, oldCompatibility));
    }

    public Guid SessionId { get; }
    public int SchemaVersion => HudV3Protocol.SchemaVersion;
    public long Revision { get; }
    public DateTimeOffset? ReceivedAt { get; }
    public DataFreshness Freshness { get; }
    public IReadOnlyDictionary<(HudObjectKindV3 Kind, string Key), HudObjectV3> Objects => objects;
    public ImmutableDictionary<string, HudPlayerPartsV3> Players { get; }

    /// <summary>
    /// Singleton objects are stored under the key "main" unless a caller passes another key.
    /// </summary>
    public HudObjectV3? GetObject(HudObjectKindV3 kind, string key = "main") =>
        objects.GetValueOrDefault((kind, key));
    public HudGameV3? Info => GetObject(HudObjectKindV3.Game)?.Game;
    public HudClockV3? Clock => GetObject(HudObjectKindV3.Clock)?.Clock;
    public HudRosterV3? Roster => GetObject(HudObjectKindV3.Roster)?.Roster;
    public HudRadarV3? Radar => GetObject(HudObjectKindV3.Radar)?.Radar;
    public HudOrderV3? GrenadeOrder => GetObject(HudObjectKindV3.GrenadeOrder)?.Order;
    public HudOrderV3? KillOrder => GetObject(HudObjectKindV3.KillOrder)?.Order;
    /// <summary>
    /// The managed match kind is split into two objects, under the keys "snapshot" and "game".
    /// </summary>
    public ManagedMatch? ManagedMatch => GetObject(HudObjectKindV3.ManagedMatch, "snapshot")?.Match;
    public ManagedMatch? GameMatch => GetObject(HudObjectKindV3.ManagedMatch, "game")?.Match;
    public HudPlayerPartsV3? Player(string key) => Players.GetValueOrDefault(key);
    /// <summary>
    /// Resolves the roster's observed player key through the player table; returns null if either
    /// is absent.
    /// </summary>
    public HudPlayerPartsV3? ObservedPlayer => Roster?.Observed is { } key ? Player(key) : null;
    public HudPlayerPartsV3? CurrentPlayer => Roster?.Current is { } key ? Player(key) : null;
    public RadarPlayer? GetRadarPlayer(string key) => GetObject(HudObjectKindV3.RadarPlayer, key)?.RadarPlayer;
    public GrenadeState? GetGrenade(string key) => GetObject(HudObjectKindV3.Grenade, key)?.Grenade;
    public KillFeedEntry? GetKill(string key) => GetObject(HudObjectKindV3.Kill, key)?.Kill;
    public IEnumerable<HudPlayerPartsV3> FindPlayersBySteamId(string steamId) =>
        Players.Values.Where(player => player.Identity.SteamId == steamId);
    public bool IsCompatibilitySnapshotCreated => compatibility.IsValueCreated;
    /// <summary>
    /// The first call runs the lazy compatibility build; later calls reuse its result.
    /// </summary>
    public LiveSnapshot ToSnapshot() => compatibility.Value.Snapshot;
}
