/*
 * Turns a LiveSnapshot into a flat list of HUD objects, each identified by a kind and a string
 * key, and builds messages from those lists. Project goes through the snapshot's game state in a
 * fixed order: game, clock, players, roster, radar, grenades and kills. Create projects both the
 * previous and the next snapshot and compares them by (kind, key). It sends a full snapshot when
 * there is no previous snapshot or the session has changed. Otherwise it sends only the objects
 * that are new or changed, plus removal markers for keys that have disappeared.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace DORVIDEX.Live.Contracts;

public sealed record HudPlayerPartsV3(
    string Key,
    HudPlayerIdentityV3 Identity,
    HudPlayerVitalsV3 Vitals,
    HudPlayerEquipmentV3 Equipment,
    HudPlayerWeaponsV3 Weapons,
    HudPlayerStatisticsV3 Statistics,
    HudPlayerPoseV3 Pose);

internal sealed record HudV3Compatibility(
    ImmutableDictionary<(HudObjectKindV3 Kind, string Key), HudObjectV3> Objects,
    Dictionary<string, PlayerState> Players,
    LiveSnapshot Snapshot);

internal static class HudV3Metadata
{
    /// <summary>
    /// Returns a copy of the match whose Maps and Vetos, competition Sections and Sponsors, and
    /// structure Seasons and Sections are turned into ImmutableArray values. A null competition,
    /// sponsors or structure stays null.
    /// </summary>
    public static ManagedMatch Freeze(ManagedMatch match)
    {
        var frozen = match with
        {
            Maps = ImmutableArray.ToImmutableArray(match.Maps),
            Vetos = ImmutableArray.ToImmutableArray(match.Vetos),
        };
        var competition = match.Competition;
        // Competition is read from the original match, not from the copy, but the copy's value has
        // not changed at this point, so the two are the same.
        frozen = frozen with { Competition = competition is null ? null : competition with
        {
            Sections = ImmutableArray.ToImmutableArray(competition.Sections),
            Sponsors = competition.Sponsors is null ? null : ImmutableArray.ToImmutableArray(competition.Sponsors),
            Structure = competition.Structure is null ? null : new(
                ImmutableArray.ToImmutableArray(competition.Structure.Seasons),
                ImmutableArray.ToImmutableArray(competition.Structure.Sections)),
        } };
        return frozen;
    }
}

public static class HudV3Projection
{
    public static ImmutableArray<HudObjectV3> Project(LiveSnapshot snapshot)
    {
        // Builds the object list in a fixed order and gives every object a (kind, key) pair.
        // Create relies on those pairs being unique within one projection.
        ArgumentNullException.ThrowIfNull(snapshot);
        var objects = ImmutableArray.CreateBuilder<HudObjectV3>();
        var managedMatch = snapshot.ManagedMatch;
        // The snapshot-level match uses the key "snapshot" and the game-level match uses "game",
        // so both can appear side by side without a key clash.
        if (managedMatch is not null) objects.Add(new(HudObjectKindV3.ManagedMatch, "snapshot") { Match = managedMatch });
        var state = snapshot.Game;
        // Without game state, the result holds at most the snapshot's managed match.
        if (state is null) return objects.ToImmutable();
        objects.Add(new(HudObjectKindV3.Game, "main")
        {
            Game = new(
                state.Map,
                state.Phase,
                state.RoundNumber,
                state.RoundPhase,
                state.Ct,
                state.T)
            {
                MapKind = state.MapKind,
                Provider = state.Provider,
                TournamentDraft = state.TournamentDraft,
                MatchesToWinSeries = state.MatchesToWinSeries,
                CurrentSpectators = state.CurrentSpectators,
                SouvenirsTotal = state.SouvenirsTotal,
                RoundWinReason = state.RoundWinReason,
                AvailableSections = state.AvailableSections,
                Mode = state.Mode,
                RoundWinner = state.RoundWinner,
                RoundBomb = state.RoundBomb,
                RoundWins = state.RoundWins,
            },
        });
        objects.Add(new(HudObjectKindV3.Clock, "main") { Clock = new(state.Countdown, state.Bomb) });
        var match = state.ManagedMatch;
        if (match is not null) objects.Add(new(HudObjectKindV3.ManagedMatch, "game") { Match = match });
        var playerKeys = ImmutableArray.CreateBuilder<string>(state.Players.Length);
        var usedPlayerKeys = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < state.Players.Length; index++)
        {
            var player = state.Players[index];
            // A player with a SteamId gets the key "steam:<id>", and one without gets
            // "index:<position>". Because the two prefixes differ, the two kinds of key can never
            // collide.
            var key = !string.IsNullOrEmpty(player.SteamId)
                ? "steam:" + player.SteamId
                : "index:" + index.ToString(CultureInfo.InvariantCulture);
            // If two players share a SteamId, the later one falls back to its index. For example,
            // players at 0 and 2 both with id 7 get "steam:7" and "index:2". Index keys are unique
            // per position, so every player key is distinct.
            if (!usedPlayerKeys.Add(key)) usedPlayerKeys.Add(key = "index:" + index.ToString(CultureInfo.InvariantCulture));
            playerKeys.Add(key);
            AddPlayer(objects, key, player);
        }
        // The roster refers to the observed and current players through the fixed keys "observed"
        // and "current", or null when they are absent. Those players are projected separately
        // under these keys.
        var observed = state.ObservedPlayer is null ? null : "observed";
        var current = state.CurrentPlayer is not null ? "current" : null;
        objects.Add(new(HudObjectKindV3.Roster, "main") { Roster = new(playerKeys.ToImmutable(), observed, current) });
        if (state.ObservedPlayer is { } observedPlayer) AddPlayer(objects, "observed", observedPlayer);
        if (state.CurrentPlayer is { } currentPlayer) AddPlayer(objects, "current", currentPlayer);
        if (state.Radar is { } radar)
        {
            // The radar summary lists the SteamIds in radar order, and each radar player becomes
            // its own object keyed by that SteamId.
            objects.Add(new(HudObjectKindV3.Radar, "main")
            {
                Radar = new(
                    radar.ConnectionId,
                    radar.Epoch,
                    radar.Sequence,
                    radar.GameTimeSeconds,
                    radar.ReceivedAt,
                    radar.Players.Select(p => p.SteamId).ToImmutableArray()),
            });
            foreach (var player in radar.Players)
                objects.Add(new(HudObjectKindV3.RadarPlayer, player.SteamId) { RadarPlayer = player });
        }
        if (state.Grenades is { } grenades)
        {
            // The order object keeps the grenade sequence, while each grenade object is keyed by
            // its Id, so a change in order and a change in content show up as separate objects.
            objects.Add(new(HudObjectKindV3.GrenadeOrder, "main") { Order = new(grenades.Select(g => g.Id).ToImmutableArray()) });
            foreach (var grenade in grenades)
                objects.Add(new(HudObjectKindV3.Grenade, grenade.Id) { Grenade = grenade });
        }
        // The kill order is taken from the raw KillFeed, while the kill objects come from
        // HudKillTradesV3.Project. Both are keyed through KillKey, so the two line up only for
        // entries that share a key.
        objects.Add(new(HudObjectKindV3.KillOrder, "main") { Order = new(state.KillFeed.Select(KillKey).ToImmutableArray()) });
        foreach (var kill in HudKillTradesV3.Project(state.KillFeed))
            objects.Add(new(HudObjectKindV3.Kill, KillKey(kill)) { Kill = kill });
        return objects.ToImmutable();
    }

    /// <summary>
    /// Joins connection, epoch and id with ':' to form the key. Invariant culture keeps the number
    /// text the same whatever the machine's locale.
    /// </summary>
    public static string KillKey(KillFeedEntry kill) =>
        kill.ConnectionId.ToString("N") + ":" +
        kill.Epoch.ToString(CultureInfo.InvariantCulture) + ":" +
        kill.Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Splits a single player into six objects that share the same key, so a diff resends only the
    /// part that changed, such as vitals, without resending identity or pose.
    /// </summary>
    private static void AddPlayer(
        ImmutableArray<HudObjectV3>.Builder objects,
        string key,
        PlayerState player)
    {
        objects.Add(new(HudObjectKindV3.PlayerIdentity, key)
        {
            Identity = new(
                player.SteamId,
                player.Name,
                player.Side,
                player.Clan,
                player.XpOverloadLevel,
                player.SpectationTargetSteamId,
                player.ObserverSlot),
        });
        objects.Add(new(HudObjectKindV3.PlayerVitals, key)
        {
            Vitals = new(player.Activity, player.Health, player.Armor, player.Helmet, player.Flashed, player.Smoked, player.Burning),
        });
        objects.Add(new(HudObjectKindV3.PlayerEquipment, key)
        {
            Equipment = new(
                player.DefuseKit,
                player.Money,
                player.EquipmentValue,
                player.Weapons is { } weapons
                    ? ImmutableArray.ToImmutableArray(
                        weapons.Select(w => new HudWeaponDefinitionV3(w.Slot, w.Name, w.Type, w.PaintKit, w.Kind)))
                    : null),
        });
        objects.Add(new(HudObjectKindV3.PlayerWeapons, key)
        {
            Weapons = new(player.Weapons is { } equippedWeapons
                ? ImmutableArray.ToImmutableArray(
                    equippedWeapons.Select(w => new HudWeaponRuntimeV3(w.Slot, w.State, w.AmmoClip, w.AmmoClipMax, w.AmmoReserve)))
                : null),
        });
        objects.Add(new(HudObjectKindV3.PlayerStatistics, key)
        {
            Statistics = new(player.Stats, player.RecordedStats, player.RoundKills, player.RoundHeadshotKills, player.RoundDamage),
        });
        objects.Add(new(HudObjectKindV3.PlayerPose, key) { Pose = new(player.Position, player.Forward) });
    }
}

public static class HudV3Diff
{
    public static HudMessageV3 Create(LiveSnapshot? previous, LiveSnapshot next)
    {
        ArgumentNullException.ThrowIfNull(next);
        var objects = HudV3Projection.Project(next);
        // A missing previous snapshot or a new SessionId produces a full Snapshot message with a
        // null base revision and every projected object.
        if (previous is null || previous.SessionId != next.SessionId)
            return new(
                HudV3Protocol.SchemaVersion,
                HudMessageKindV3.Snapshot,
                next.SessionId,
                null,
                next.Revision,
                next.ReceivedAt,
                next.Freshness,
                objects);
        // Within a session the revision must go up strictly. An equal or lower revision throws
        // rather than producing an update.
        if (next.Revision <= previous.Revision)
            throw new ArgumentException("The next HUD revision must advance.", nameof(next));

        // ToDictionary throws on a duplicate (kind, key), which is why Project makes player keys
        // unique.
        var oldObjects = HudV3Projection.Project(previous)
            .ToDictionary(o => (o.Kind, o.Key));
        var changes = ImmutableArray.CreateBuilder<HudObjectV3>();
        foreach (var candidate in objects)
        {
            // Remove takes out each matched key, so that once the loop ends the dictionary holds
            // only keys that no longer exist. A candidate is added if its key is new or if
            // HudV3Values.Equal reports a difference.
            if (!oldObjects.Remove((candidate.Kind, candidate.Key), out var existing) ||
                !HudV3Values.Equal(candidate, existing))
                changes.Add(candidate);
        }
        // Every key left over becomes an object built with true as its third argument. For
        // example, a grenade present in the previous snapshot but missing from the next one
        // becomes such an entry.
        foreach (var key in oldObjects.Keys)
            changes.Add(new(key.Kind, key.Key, true));
        // The update carries the previous revision as its base and the next revision as its
        // target.
        return new(
            HudV3Protocol.SchemaVersion,
            HudMessageKindV3.Update,
            next.SessionId,
            previous.Revision,
            next.Revision,
            next.ReceivedAt,
            next.Freshness,
            changes.ToImmutable());
    }
}
