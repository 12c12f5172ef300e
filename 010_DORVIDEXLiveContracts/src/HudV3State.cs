/*
 * HudV3State keeps a keyed object store for a HUD sync protocol and turns each snapshot or update
 * message into a new HudV3Graph. ApplyGraph checks the message header and its revision chain, then
 * stages each object into a builder, validating it alone as it goes. It then checks that the whole
 * staged graph's references hold together. Only after every check passes does it replace objects
 * and graph together, so a thrown HudV3SyncException leaves the earlier state in place. A Snapshot
 * must come before any Update. BuildCompatibility and BuildSnapshot project the objects into
 * PlayerState, GameState and LiveSnapshot values, reusing earlier instances where nothing changed.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

public sealed partial class HudV3State
{
    public HudV3State()
    {
    }

    /// <summary>
    /// Each object is identified by its (kind, key) pair. The dictionary is immutable, so a
    /// reference handed out through Objects stays frozen when later messages replace this field.
    /// </summary>
    private ImmutableDictionary<(HudObjectKindV3 Kind, string Key), HudObjectV3> objects =
        ImmutableDictionary<(HudObjectKindV3, string), HudObjectV3>.Empty;
    /// <summary>
    /// Null until a snapshot is applied, and again after Reset. While it is null, ToSnapshot and
    /// ToGraph throw and every Update is rejected.
    /// </summary>
    private HudV3Graph? graph;
    /// <summary>
    /// ValidateGraph requires each referenced player key to have all six of these kinds, and it
    /// rejects objects of these kinds whose key is not referenced.
    /// </summary>
    private static readonly HudObjectKindV3[] PlayerKinds =
    [
        HudObjectKindV3.PlayerIdentity,
        HudObjectKindV3.PlayerVitals,
        HudObjectKindV3.PlayerEquipment,
        HudObjectKindV3.PlayerWeapons,
        HudObjectKindV3.PlayerStatistics,
        HudObjectKindV3.PlayerPose
    ];
    /// <summary>
    /// Mask that ApplyGraph ANDs with KindBit(kind) to decide whether a changed object's key is
    /// recorded as a changed player.
    /// </summary>
    private const ulong PlayerKindBits = 2016UL;

    /// <summary>
    /// Exposes the immutable dictionary itself, so a caller holding it sees the state as of the
    /// last successful apply.
    /// </summary>
    public IReadOnlyDictionary<(HudObjectKindV3 Kind, string Key), HudObjectV3> Objects => objects;

    /// <summary>
    /// Clearing graph as well as objects means the next message must be a Snapshot, because an
    /// Update needs an existing graph.
    /// </summary>
    public void Reset()
    {
        objects = ImmutableDictionary<(HudObjectKindV3, string), HudObjectV3>.Empty;
        graph = null;
    }

    public LiveSnapshot ToSnapshot() =>
        graph?.ToSnapshot() ?? throw Error("A complete v3 snapshot is required.");

    public HudV3Graph ToGraph() =>
        graph ?? throw Error("A complete v3 snapshot is required.");

    /// <summary>
    /// Returns only the projected snapshot; the new graph is still stored as state.
    /// </summary>
    public LiveSnapshot Apply(HudMessageV3 message) =>
        ApplyGraph(message).ToSnapshot();

    /// <summary>
    /// Returns the new graph only after the header, revision, per-object and whole-graph checks all
    /// pass. On any failure it throws and keeps the previous objects and graph.
    /// </summary>
    public HudV3Graph ApplyGraph(HudMessageV3 message)
    {
        // The header must match the schema version and have a known kind and freshness. Revision
        // and any base revision must be non-negative and within the safe integer range. Objects
        // must be initialized and hold at most 32768 entries. A null message fails the first
        // lifted comparison and is rejected here rather than dereferenced.
        if (message?.SchemaVersion != HudV3Protocol.SchemaVersion ||
            message.Kind is not (HudMessageKindV3.Snapshot or HudMessageKindV3.Update) ||
            message.Revision < 0 ||
            !SafeInteger(message.Revision) ||
            message.BaseRevision is < 0 ||
            message.BaseRevision is { } integerBase && !SafeInteger(integerBase) ||
            !Enum.IsDefined(message.Freshness) ||
            message.Objects.IsDefault ||
            message.Objects.Length > 32768)
        {
            throw Error("Unsupported or malformed v3 message.");
        }
        if (message.Kind == HudMessageKindV3.Snapshot)
        {
            // A snapshot carries no base revision, and within the same session it may not go back.
            // With the graph at session "a", revision 10: a snapshot for a/9 is rejected, a/10 is
            // accepted, and b/1 is accepted.
            if (message.BaseRevision is not null ||
                (graph is not null && graph.SessionId == message.SessionId && message.Revision < graph.Revision))
            {
                throw Error("Invalid v3 snapshot revision.");
            }
        }
        else if (graph is null ||
                 graph.SessionId != message.SessionId ||
                 message.BaseRevision != graph.Revision ||
                 message.Revision <= graph.Revision)
        {
            // An update must continue the current graph. The session must match, BaseRevision must
            // equal the current revision, and the revision must move forward. With the graph at
            // 10: base 10 and revision 11 is accepted, base 9 is rejected, and base 10 with
            // revision 10 is rejected.
            throw Error("The v3 base revision or session does not match; request a new snapshot.");
        }

        // A snapshot starts from an empty builder, so any object it omits disappears. An update
        // edits a copy of the current objects.
        var next = message.Kind == HudMessageKindV3.Snapshot
            ? ImmutableDictionary.CreateBuilder<(HudObjectKindV3 Kind, string Key), HudObjectV3>()
            : objects.ToBuilder();
        // Tracks keys seen in this batch so each (kind, key) appears at most once, even as a
        // removal followed by a re-add.
        var touched = new HashSet<(HudObjectKindV3 Kind, string Key)>();
        // Holds one bit per kind that actually changed. Zero means the message changed nothing,
        // and BuildSnapshot then reuses the earlier snapshot.
        ulong changedKinds = 0;
        // Created only when a player-kind object changes, so null means no player was touched.
        HashSet<string>? changedPlayers = null;
        foreach (var item in message.Objects)
        {
            // Passing snapshot=true makes ValidateObject reject removal entries inside snapshots.
            ValidateObject(item, message.Kind == HudMessageKindV3.Snapshot);
            var key = (item.Kind, item.Key);
            if (!touched.Add(key)) throw Error("A v3 batch contains a duplicate object key.");
            if (item.Removed)
            {
                // Removing a key that is not present is an error rather than a no-op.
                if (!next.Remove(key)) throw Error("A v3 removal refers to an absent object.");
            }
            else if (!next.TryGetValue(key, out var current) || !HudV3Values.Equal(item, current))
            {
                // An object is stored only when it is new or differs by HudV3Values.Equal. Its
                // Match metadata, if any, is replaced by HudV3Metadata.Freeze's result. In a
                // snapshot every object is new, because the builder starts empty.
                next[key] = item.Match is { } metadata
                    ? item with { Match = HudV3Metadata.Freeze(metadata) }
                    : item;
            }
            else
            {
                // An unchanged object sets no kind bit and records no player key.
                continue;
            }
            // Removals and replacements both count as changes.
            changedKinds |= KindBit(item.Kind);
            if ((KindBit(item.Kind) & PlayerKindBits) != 0)
            {
                (changedPlayers ??= new HashSet<string>(StringComparer.Ordinal)).Add(item.Key);
            }
        }
        // Builds the candidate state and checks its cross-object references before anything is
        // committed.
        var staged = next.ToImmutable();
        ValidateGraph(staged);
        // The constructor receives the previous graph together with the change bits and changed
        // player keys. It runs before the fields are assigned, so a throw here also leaves the
        // state untouched.
        var nextGraph = new HudV3Graph(message, staged, graph, changedKinds, changedPlayers);
        // objects and graph are assigned together so they always describe the same revision.
        objects = staged;
        graph = nextGraph;
        return nextGraph;
    }

    /// <summary>
    /// Bundles the objects, the player map and the snapshot so the next call can reuse them as
    /// previous. With no previous value, everything starts empty, every player is built fresh and
    /// the earlier snapshot is never reused.
    /// </summary>
    internal static HudV3Compatibility BuildCompatibility(
        HudMessageV3 message,
        ImmutableDictionary<(HudObjectKindV3 Kind, string Key), HudObjectV3> next,
        ulong changedKinds,
        HashSet<string>? changedPlayers,
        HudV3Compatibility? previous)
    {
        var previousObjects = previous?.Objects
            ?? ImmutableDictionary<(HudObjectKindV3 Kind, string Key), HudObjectV3>.Empty;
        var previousPlayers = previous?.Players ?? new Dictionary<string, PlayerState>(StringComparer.Ordinal);
        LiveSnapshot snapshot = BuildSnapshot(
            message, next, changedKinds, changedPlayers, previousObjects, previousPlayers,
            previous?.Snapshot, out var players);
        return new HudV3Compatibility(next, players, snapshot);
    }

    /// <summary>
    /// Rebuilds the v2-shaped snapshot from the objects. Players whose parts did not change keep
    /// their earlier PlayerState; an update that changed nothing reuses the earlier snapshot.
    /// </summary>
    private static LiveSnapshot BuildSnapshot(
        HudMessageV3 message,
        ImmutableDictionary<(HudObjectKindV3 Kind, string Key), HudObjectV3> next,
        ulong changedKinds,
        HashSet<string>? changedPlayers,
        ImmutableDictionary<(HudObjectKindV3 Kind, string Key), HudObjectV3> previousObjects,
        Dictionary<string, PlayerState> previousPlayers,
        LiveSnapshot? previousSnapshot,
        out Dictionary<string, PlayerState> players)
    {
        // Player states are rebuilt into a new map keyed ordinally by player key, each either
        // reused from previousPlayers or freshly projected.
        players = new Dictionary<string, PlayerState>(StringComparer.Ordinal);
        // Players are driven by PlayerIdentity objects. Because ValidateGraph ties every
        // player-kind object to a referenced key that has all six parts, the indexers below find
        // their parts whenever next passed that check.
        foreach (var ((kind, key), identityObject) in next)
        {
            if (kind != HudObjectKindV3.PlayerIdentity) continue;
            previousPlayers.TryGetValue(key, out var old);
            // The old PlayerState is kept only if it existed, its key is not among the changed
            // players, and its identity was in the previous objects. A null changedPlayers counts
            // as no change. For example, an update touching only p1's vitals rebuilds p1 and
            // reuses p2.
            if (old is not null && changedPlayers?.Contains(key) != true &&
                previousObjects.ContainsKey((HudObjectKindV3.PlayerIdentity, key)))
            {
                players[key] = old;
                continue;
            }
            var identity = identityObject.Identity!;
            var vitals = next[(HudObjectKindV3.PlayerVitals, key)].Vitals!;
            var equipment = next[(HudObjectKindV3.PlayerEquipment, key)].Equipment!;
            var statistics = next[(HudObjectKindV3.PlayerStatistics, key)].Statistics!;
            var pose = next[(HudObjectKindV3.PlayerPose, key)].Pose!;
            // Merges the six typed parts into one PlayerState. Weapons are built against the old
            // list so unchanged WeaponState instances are kept.
            players[key] = new PlayerState(identity.SteamId, identity.Name, identity.Side, vitals.Activity, vitals.Health)
            {
                Clan = identity.Clan,
                XpOverloadLevel = identity.XpOverloadLevel,
                SpectationTargetSteamId = identity.SpectationTargetSteamId,
                ObserverSlot = identity.ObserverSlot,
                Armor = vitals.Armor,
                Helmet = vitals.Helmet,
                Flashed = vitals.Flashed,
                Smoked = vitals.Smoked,
                Burning = vitals.Burning,
                DefuseKit = equipment.DefuseKit,
                Money = equipment.Money,
                EquipmentValue = equipment.EquipmentValue,
                Weapons = BuildWeapons(equipment.Weapons, next[(HudObjectKindV3.PlayerWeapons, key)].Weapons!.Weapons, old?.Weapons),
                Stats = statistics.Stats,
                RecordedStats = statistics.RecordedStats,
                RoundKills = statistics.RoundKills,
                RoundHeadshotKills = statistics.RoundHeadshotKills,
                RoundDamage = statistics.RoundDamage,
                Position = pose.Position,
                Forward = pose.Forward,
            };
        }
        // When nothing changed and an earlier snapshot exists, that snapshot is reused, and only
        // the session, revision, receive time and freshness are updated.
        if (previousSnapshot is not null && changedKinds == 0)
            return previousSnapshot with
            {
                SessionId = message.SessionId, Revision = message.Revision,
                ReceivedAt = message.ReceivedAt, Freshness = message.Freshness
            };
        // Local lookup that yields null when the object is absent or its payload selector returns
        // null.
        T? Get<T>(HudObjectKindV3 kind, string key, Func<HudObjectV3, T?> select) where T : class =>
            next.TryGetValue((kind, key), out var item) ? select(item) : null;
        GameState? game = null;
        // A GameState exists only when Game/main is present. ValidateGraph then guarantees Clock,
        // Roster and KillOrder, which the null-forgiving lookups rely on, while Radar and
        // GrenadeOrder stay optional.
        if (Get(HudObjectKindV3.Game, "main", o => o.Game) is { } info)
        {
            var clock = Get(HudObjectKindV3.Clock, "main", o => o.Clock)!;
            var roster = Get(HudObjectKindV3.Roster, "main", o => o.Roster)!;
            var found = players;
            var radar = Get(HudObjectKindV3.Radar, "main", o => o.Radar);
            var grenades = Get(HudObjectKindV3.GrenadeOrder, "main", o => o.Order);
            var kills = Get(HudObjectKindV3.KillOrder, "main", o => o.Order)!;
            // Observed, current and roster keys are all in ValidateGraph's referenced set, so each
            // has a projected player in found. The observed player is null when none is set.
            game = new GameState(info.Map, info.Phase, info.RoundNumber, info.RoundPhase, info.Ct, info.T,
                roster.Observed is { } observed ? found[observed] : null!,
                roster.Players.Select(key => found[key]).ToImmutableArray())
            {
                // The "game" managed match belongs to the GameState, while the "snapshot" one is
                // attached to the LiveSnapshot below. Radar players, the kill feed and grenades
                // follow the order of their order arrays.
                ManagedMatch = Get(HudObjectKindV3.ManagedMatch, "game", o => o.Match),
                Radar = radar is null ? null : new RadarState(radar.ConnectionId, radar.Epoch, radar.Sequence,
                    radar.GameTimeSeconds, radar.ReceivedAt,
                    radar.Players.Select(key => next[(HudObjectKindV3.RadarPlayer, key)].RadarPlayer!).ToImmutableArray()),
                KillFeed = kills.Keys.Select(key => next[(HudObjectKindV3.Kill, key)].Kill!).ToImmutableArray(),
                MapKind = info.MapKind,
                Provider = info.Provider,
                TournamentDraft = info.TournamentDraft,
                MatchesToWinSeries = info.MatchesToWinSeries,
                CurrentSpectators = info.CurrentSpectators,
                SouvenirsTotal = info.SouvenirsTotal,
                RoundWinReason = info.RoundWinReason,
                AvailableSections = info.AvailableSections,
                CurrentPlayer = roster.Current is { } current ? found[current] : null,
                Mode = info.Mode,
                RoundWinner = info.RoundWinner,
                RoundBomb = info.RoundBomb,
                RoundWins = info.RoundWins,
                Countdown = clock.Countdown,
                Bomb = clock.Bomb,
                Grenades = grenades?.Keys.Select(key => next[(HudObjectKindV3.Grenade, key)].Grenade!).ToImmutableArray(),
            };
        }
        // The result carries HudProtocol.SchemaVersion rather than the v3 version. Game stays null
        // when the state has no Game object.
        return new LiveSnapshot(HudProtocol.SchemaVersion, message.SessionId, message.Revision,
            message.ReceivedAt, message.Freshness, game!)
        {
            ManagedMatch = Get(HudObjectKindV3.ManagedMatch, "snapshot", o => o.Match),
        };
    }

    /// <summary>
    /// Returns null when either the definitions or the runtime list is missing. ValidateGraph
    /// requires both to be present or both absent, with equal lengths, so activity[index] is always
    /// in range.
    /// </summary>
    private static ImmutableArray<WeaponState>? BuildWeapons(
        ImmutableArray<HudWeaponDefinitionV3>? definitions,
        ImmutableArray<HudWeaponRuntimeV3>? runtime,
        ImmutableArray<WeaponState>? previous)
    {
        if (definitions is not { } inventory || runtime is not { } activity) return null;
        return ProjectArray(
            inventory,
            previous,
            (definition, index) =>
            {
                var state = activity[index];
                // The prior WeaponState at the same index is reused when every definition and
                // runtime field matches. That lets ProjectArray return the previous array
                // unchanged.
                if (previous is { } prior &&
                    index < prior.Length &&
                    prior[index] is { } current &&
                    current.Slot == definition.Slot &&
                    current.Name == definition.Name &&
                    current.Type == definition.Type &&
                    current.PaintKit == definition.PaintKit &&
                    current.Kind == definition.Kind &&
                    current.State == state.State &&
                    current.AmmoClip == state.AmmoClip &&
                    current.AmmoClipMax == state.AmmoClipMax &&
                    current.AmmoReserve == state.AmmoReserve)
                {
                    return current;
                }

                return new WeaponState(
                    definition.Slot, definition.Name, definition.Type, state.State,
                    definition.PaintKit, state.AmmoClip, state.AmmoClipMax, state.AmmoReserve)
                {
                    Kind = definition.Kind
                };
            });
    }

    /// <summary>
    /// Adapts a selector that ignores the index to the indexed overload.
    /// </summary>
    private static ImmutableArray<T> ProjectArray<T>(
        ImmutableArray<string> keys,
        ImmutableArray<T>? previous,
        Func<string, T> select) =>
        ProjectArray(keys, previous, (key, _) => select(key));

    /// <summary>
    /// Copy-on-first-difference projection that returns the previous array itself when every
    /// projected element equals the old one at the same index.
    /// </summary>
    private static ImmutableArray<T> ProjectArray<TSource, T>(
        ImmutableArray<TSource> source,
        ImmutableArray<T>? previous,
        Func<TSource, int, T> select)
    {
        var original = previous ?? ImmutableArray<T>.Empty;
        // A builder is needed from the start when there is no usable previous array or the length
        // differs.
        ImmutableArray<T>.Builder? builder =
            original.IsDefault || original.Length != source.Length ? ImmutableArray.CreateBuilder<T>(source.Length) : null;
        for (var index = 0; index < source.Length; index++)
        {
            var value = select(source[index], index);
            if (builder is null)
            {
                // Uses the default comparer for T. While the values match, no allocation happens.
                if (EqualityComparer<T>.Default.Equals(original[index], value)) continue;
                builder = ImmutableArray.CreateBuilder<T>(source.Length);
                // On the first difference, copies the equal prefix from the original, then
                // continues adding. For example, with three weapons where index 1 changes, index 0
                // is copied, and then the new index 1 and index 2 are added.
                for (var copied = 0; copied < index; copied++) builder.Add(original[copied]);
            }
            builder.Add(value);
        }
        // An empty source with no previous array returns the empty array.
        return builder?.MoveToImmutable() ?? original;
    }

    /// <summary>
    /// Sets the bit at the enum's numeric value; ApplyGraph ORs these bits into changedKinds.
    /// </summary>
    private static ulong KindBit(HudObjectKindV3 kind) => 1UL << (int)kind;

    /// <summary>
    /// Checks a single object without looking at other objects. ValidateGraph handles the
    /// references between them.
    /// </summary>
    internal static void ValidateObject(HudObjectV3 item, bool snapshot)
    {
        // The kind must be non-zero and defined, and the key must be non-blank and at most 1024
        // characters.
        if (item is null || item.Kind == 0 || !Enum.IsDefined(item.Kind) ||
            string.IsNullOrWhiteSpace(item.Key) || item.Key.Length > 1024)
            throw Error("Invalid v3 object kind or key.");
        // Counts how many payload properties are set, so a removal can be required to carry none
        // and any other object exactly one.
        var count = (item.Game is null ? 0 : 1) + (item.Clock is null ? 0 : 1) +
                    (item.Match is null ? 0 : 1) + (item.Roster is null ? 0 : 1) +
                    (item.Identity is null ? 0 : 1) + (item.Vitals is null ? 0 : 1) +
                    (item.Equipment is null ? 0 : 1) + (item.Weapons is null ? 0 : 1) +
                    (item.Statistics is null ? 0 : 1) + (item.Pose is null ? 0 : 1) +
                    (item.Radar is null ? 0 : 1) + (item.RadarPlayer is null ? 0 : 1) +
                    (item.Grenade is null ? 0 : 1) + (item.Kill is null ? 0 : 1) +
                    (item.Order is null ? 0 : 1);
        // ManagedMatch objects carry their payload in Match, and both order kinds share the Order
        // payload.
        var valid = item.Kind switch
        {
            HudObjectKindV3.Game => item.Game is not null,
            HudObjectKindV3.Clock => item.Clock is not null,
            HudObjectKindV3.ManagedMatch => item.Match is not null,
            HudObjectKindV3.Roster => item.Roster is not null,
            HudObjectKindV3.PlayerIdentity => item.Identity is not null,
            HudObjectKindV3.PlayerVitals => item.Vitals is not null,
            HudObjectKindV3.PlayerEquipment => item.Equipment is not null,
            HudObjectKindV3.PlayerWeapons => item.Weapons is not null,
            HudObjectKindV3.PlayerStatistics => item.Statistics is not null,
            HudObjectKindV3.PlayerPose => item.Pose is not null,
            HudObjectKindV3.Radar => item.Radar is not null,
            HudObjectKindV3.RadarPlayer => item.RadarPlayer is not null,
            HudObjectKindV3.Grenade => item.Grenade is not null,
            HudObjectKindV3.Kill => item.Kill is not null,
            HudObjectKindV3.GrenadeOrder or HudObjectKindV3.KillOrder => item.Order is not null,
            _ => false
        };
        // A removal is rejected inside a snapshot or when it carries any payload. Otherwise
        // exactly one payload must be set, and it must be the one for the kind. For example, a
        // PlayerVitals object with both Vitals and Pose set has a count of 2 and is rejected.
        if (item.Removed ? snapshot || count != 0 : count != 1 || !valid)
            throw Error("Invalid v3 object payload.");
        if (!item.Removed) ValidateRequiredPayload(item);
        // Singleton kinds must use the key "main", and ManagedMatch must use "snapshot" or "game".
        // Player, radar player, grenade and kill keys only need to pass the general key check.
        // Removals are held to the same key rules.
        var singleton = item.Kind is HudObjectKindV3.Game or HudObjectKindV3.Clock or HudObjectKindV3.Roster
            or HudObjectKindV3.Radar or HudObjectKindV3.GrenadeOrder or HudObjectKindV3.KillOrder;
        if (singleton)
        {
            if (item.Key != "main") throw Error("Invalid singleton object key.");
        }
        else if (item.Kind == HudObjectKindV3.ManagedMatch && item.Key is not ("snapshot" or "game"))
        {
            throw Error("Invalid managed match key.");
        }
    }

    /// <summary>
    /// Checks references across the whole staged state, such as orders pointing to existing objects
    /// and no orphaned objects.
    /// </summary>
    internal static void ValidateGraph(
        ImmutableDictionary<(HudObjectKindV3 Kind, string Key), HudObjectV3> state)
    {
        static void Require(bool condition, string description)
        {
            if (!condition) throw Error(description);
        }
        // Without a game, the only object allowed is the ManagedMatch "snapshot". An empty state
        // passes.
        if (!state.ContainsKey((HudObjectKindV3.Game, "main")))
        {
            Require(state.Keys.All(key =>
                    key is { Kind: HudObjectKindV3.ManagedMatch, Key: "snapshot" }),
                "Game-scoped v3 objects require a game.");
            return;
        }
        // Once a game exists, Clock, Roster and KillOrder are mandatory, while Radar and
        // GrenadeOrder are optional.
        Require(state.ContainsKey((HudObjectKindV3.Clock, "main")) &&
                state.ContainsKey((HudObjectKindV3.Roster, "main")) &&
                state.ContainsKey((HudObjectKindV3.KillOrder, "main")),
            "Incomplete v3 game baseline.");
        var game = state[(HudObjectKindV3.Game, "main")].Game!;
        // AvailableSections must be initialized, and RoundWins may be null but not an
        // uninitialized array.
        Require(!game.AvailableSections.IsDefault && (game.RoundWins is not { } wins || !wins.IsDefault),
            "Invalid game collection.");
        var roster = state[(HudObjectKindV3.Roster, "main")].Roster!;
        // The referenced player set is the roster plus the observed and current keys. Order
        // rejects duplicates inside the roster, but an observed or current key that is also in the
        // roster is simply already present.
        var keys = Order(roster.Players, "roster");
        if (roster.Observed is { } observed)
        {
            Require(!string.IsNullOrWhiteSpace(observed), "Invalid observed reference.");
            keys.Add(observed);
        }
        if (roster.Current is { } currentKey)
        {
            Require(!string.IsNullOrWhiteSpace(currentKey), "Invalid current reference.");
            keys.Add(currentKey);
        }
        foreach (var key in keys)
        {
            Require(PlayerKinds.All(kind => state.ContainsKey((kind, key))),
                "A player reference requires all six typed parts.");
            var definitions = state[(HudObjectKindV3.PlayerEquipment, key)].Equipment!.Weapons;
            var runtime = state[(HudObjectKindV3.PlayerWeapons, key)].Weapons!.Weapons;
            // Weapon definitions and runtime entries must be both present or both absent. When
            // present they must have equal length, at most 512 entries, and matching non-null
            // slots at each index.
            Require(definitions.HasValue == runtime.HasValue,
                "Inventory and runtime availability disagree.");
            if (definitions is { } inventory && runtime is { } activity)
            {
                Require(!inventory.IsDefault && !activity.IsDefault &&
                        inventory.Length == activity.Length && inventory.Length <= 512,
                    "Invalid weapon collection.");
                for (var index = 0; index < inventory.Length; index++)
                {
                    Require(inventory[index] is not null && activity[index] is not null &&
                            inventory[index].Slot is not null && inventory[index].Slot == activity[index].Slot,
                        "Weapon definition and runtime slots disagree.");
                }
            }
        }
        // A player's objects must go in the same batch that drops the player from the roster, or
        // the state is rejected.
        Require(state.Keys.Where(key => PlayerKinds.Contains(key.Kind)).All(key => keys.Contains(key.Key)),
            "An unreferenced player object is not valid.");
        // With no radar, this set stays empty, so any RadarPlayer object counts as orphaned.
        var radarKeys = new HashSet<string>(StringComparer.Ordinal);
        if (state.TryGetValue((HudObjectKindV3.Radar, "main"), out var radarObject))
        {
            var radar = radarObject.Radar!;
            Require(double.IsFinite(radar.GameTimeSeconds), "Invalid radar source time.");
            radarKeys = Order(radar.Players, "radar");
            foreach (var id in radarKeys)
            {
                // Each listed radar player must exist, its SteamId must equal its key, and it must
                // carry both pose vectors.
                Require(state.TryGetValue((HudObjectKindV3.RadarPlayer, id), out var player) &&
                        player.RadarPlayer?.SteamId == id &&
                        player.RadarPlayer.Position is not null &&
                        player.RadarPlayer.Forward is not null,
                    "Incomplete radar player references.");
            }
        }
        Require(state.Keys.Where(key => key.Kind == HudObjectKindV3.RadarPlayer)
                    .All(key => radarKeys.Contains(key.Key)),
            "Orphaned radar player.");
        var grenadeKeys = state.TryGetValue((HudObjectKindV3.GrenadeOrder, "main"), out var grenadeOrder)
            ? Order(grenadeOrder.Order!.Keys, "grenades")
            : new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in grenadeKeys)
        {
            // A grenade's Id must equal its key, and its flames, when present, must be an
            // initialized array.
            Require(state.TryGetValue((HudObjectKindV3.Grenade, key), out var grenade) &&
                    grenade.Grenade?.Id == key &&
                    (grenade.Grenade.Flames is not { } flames || !flames.IsDefault),
                "Invalid grenade reference.");
        }
        Require(state.Keys.Where(key => key.Kind == HudObjectKindV3.Grenade)
                    .All(key => grenadeKeys.Contains(key.Key)),
            "Orphaned grenade.");
        // KillOrder is certain to exist here because of the baseline check above.
        var killKeys = Order(state[(HudObjectKindV3.KillOrder, "main")].Order!.Keys, "kills");
        foreach (var key in killKeys)
        {
            // A kill's key must equal HudV3Projection.KillKey of its own payload, and the kill
            // must have a victim.
            Require(state.TryGetValue((HudObjectKindV3.Kill, key), out var kill) &&
                    kill.Kill?.Victim is not null && HudV3Projection.KillKey(kill.Kill) == key,
                "Invalid kill reference.");
        }
        Require(state.Keys.Where(key => key.Kind == HudObjectKindV3.Kill)
                    .All(key => killKeys.Contains(key.Key)),
            "Orphaned kill.");
        // Walks each visible kill's TradedKill chain, and skips links with no stored kill under
        // their key. A link that matches a stored kill must equal it, comparing by value with
        // TradedKill cleared on both sides. When both have a next link, those links must have the
        // same key.
        foreach (var key in killKeys)
        {
            for (var current = state[(HudObjectKindV3.Kill, key)].Kill!.TradedKill; current is not null; current = current.TradedKill)
            {
                if (!state.TryGetValue((HudObjectKindV3.Kill, HudV3Projection.KillKey(current)), out var copy)) continue;
                Require(current with { TradedKill = null } == copy.Kill! with { TradedKill = null },
                    "Trade copy contradicts the visible kill.");
                if (current.TradedKill is not null && copy.Kill!.TradedKill is not null)
                {
                    Require(HudV3Projection.KillKey(current.TradedKill) ==
                            HudV3Projection.KillKey(copy.Kill.TradedKill),
                        "Trade copy contradicts the visible relation.");
                }
            }
        }
    }

    /// <summary>
    /// Validates an order array and returns its keys as an ordinal set for membership tests. The
    /// set does not keep the original order.
    /// </summary>
    private static HashSet<string> Order(ImmutableArray<string> values, string name)
    {
        // The array must be initialized with at most 4096 entries, and each entry must be
        // non-blank, at most 1024 characters and unique.
        if (values.IsDefault || values.Length > 4096) throw Error($"Invalid {name} order.");
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || !result.Add(value))
                throw Error($"Invalid or duplicate {name} key.");
        }
        return result;
    }

    /// <summary>
    /// Creates the exception without throwing it, so callers write throw Error(...).
    /// </summary>
    private static HudV3SyncException Error(string message) => new(message);
    /// <summary>
    /// The range is inclusive at both ends around zero.
    /// </summary>
    private static bool SafeInteger(long value) =>
        value >= -HudV3Protocol.MaximumSafeInteger && value <= HudV3Protocol.MaximumSafeInteger;

    private static void Valid(bool condition, string description)
    {
        if (!condition) throw Error(description);
    }

    /// <summary>
    /// Null counts as valid here, so callers that need a value check for null separately, as the
    /// radar player and flame checks do.
    /// </summary>
    private static bool Finite(double? number) => number is null || double.IsFinite(number.Value);
    private static bool Vector(Vector3State? value) =>
        value is null || double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z);

    /// <summary>
    /// Checks the contents of the single payload an object carries, mostly that numbers are finite
    /// or within the safe integer range and that nested required fields are present.
    /// </summary>
    private static void ValidateRequiredPayload(HudObjectV3 item)
    {
        // A tournament draft, when present, must name both teams.
        if (item.Game is { } game)
            Valid(game.TournamentDraft is not { } draft || draft.FirstTeam is not null && draft.SecondTeam is not null,
                "Incomplete tournament draft.");
        if (item.Game?.Provider is { } provider)
            Valid(Finite(provider.TimestampUnixSeconds), "Invalid provider timestamp.");
        if (item.Clock is { } clock)
            Valid(Finite(clock.Countdown?.SecondsRemaining) &&
                  Finite(clock.Bomb?.SecondsRemaining) &&
                  Vector(clock.Bomb?.Position), "Invalid clock or bomb number.");
        if (item.Match is { } match)
            RequiredMatch(match);
        if (item.Pose is { } pose)
            Valid(Vector(pose.Position) && Vector(pose.Forward), "Invalid player pose.");
        // Only RecordedStats is range-checked here.
        if (item.Statistics?.RecordedStats is { } stats)
            Valid(SafeInteger(stats.Damage) &&
                  SafeInteger(stats.Kills) &&
                  SafeInteger(stats.HeadshotKills),
                "Statistics exceed the v3 integer range.");
        if (item.Radar is { } radar)
            Valid(SafeInteger(radar.Epoch) && SafeInteger(radar.Sequence) && double.IsFinite(radar.GameTimeSeconds),
                "Invalid radar source numbers.");
        // Position and Forward are required here, which Vector alone would not enforce.
        if (item.RadarPlayer is { } player)
            Valid(player.SteamId is not null && player.Position is not null && player.Forward is not null &&
                  Vector(player.Position) && Vector(player.Forward), "Incomplete radar pose.");
        if (item.Grenade is { } grenade)
        {
            // A grenade needs an Id, and its vectors and times must be finite when set. Each flame
            // point needs an Id and a finite position.
            Valid(grenade.Id is not null && Vector(grenade.Position) && Vector(grenade.Velocity) &&
                  Finite(grenade.LifetimeSeconds) && Finite(grenade.EffectTimeSeconds),
                "Invalid grenade state.");
            if (grenade.Flames is { } flames)
            {
                Valid(!flames.IsDefault, "Invalid flame collection.");
                foreach (var flame in flames)
                {
                    Valid(flame is not null && flame.Id is not null && flame.Position is not null &&
                          Vector(flame.Position),
                        "Incomplete flame point.");
                }
            }
        }
        // Kill shape and trade-chain rules are delegated to HudKillTradesV3.Valid.
        if (item.Kill is { } kill)
            Valid(HudKillTradesV3.Valid(kill), "Invalid kill event or trade chain.");
    }

    /// <summary>
    /// Requires a managed match's identifying fields and collections, plus the id and name fields
    /// of each team, map and veto. Competition, its sponsors and its structure are optional, but
    /// each one that is present must be complete.
    /// </summary>
    private static void RequiredMatch(ManagedMatch match)
    {
        Valid(match.Id is not null && match.Name is not null &&
              match.TeamA is not null && match.TeamB is not null &&
              match.Ct is not null && match.T is not null &&
              match.Maps is not null && match.Vetos is not null,
            "Incomplete managed match.");
        foreach (var team in new[] { match.TeamA, match.TeamB })
            Valid(team?.Id is not null && team.Name is not null && team.ShortName is not null,
                "Incomplete managed team.");
        foreach (var map in match.Maps)
            Valid(map?.Id is not null && map.Name is not null && map.GameName is not null,
                "Incomplete managed map.");
        foreach (var veto in match.Vetos)
            Valid(veto?.MapId is not null && veto.Name is not null && veto.GameName is not null,
                "Incomplete veto.");
        // Without a competition there is nothing more to check.
        if (match.Competition is not { } competition)
            return;
        Valid(competition.Id is not null && competition.Name is not null && competition.Sections is not null,
            "Incomplete competition.");
        foreach (var section in competition.Sections)
            Valid(section?.Id is not null && section.Name is not null, "Incomplete competition section.");
        if (competition.Sponsors is not null)
            foreach (var sponsor in competition.Sponsors)
                Valid(sponsor?.Id is not null && sponsor.Name is not null && sponsor.Image is not null,
                    "Incomplete sponsor.");
        // The competition structure is optional, but when it is present its seasons and sections
        // must be complete.
        if (competition.Structure is not { } structure)
            return;
        Valid(structure.Seasons is not null && structure.Sections is not null,
            "Incomplete competition structure.");
        foreach (var season in structure.Seasons)
            Valid(season?.Id is not null && season.CompetitionId is not null && season.Name is not null,
                "Incomplete season.");
        foreach (var section in structure.Sections)
            Valid(section?.Id is not null && section.CompetitionId is not null && section.Name is not null,
                "Incomplete structure section.");
    }
}
