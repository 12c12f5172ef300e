/*
 * Tracks each player's per-round kills, headshot kills and damage from successive game-state
 * snapshots and adds running totals across rounds to each player in the returned state. Apply is
 * the entry point. It can clear all state, start a new round, update a per-player Entry for the
 * current round, and then aggregate the current round with the completed rounds. A value counts
 * only if it was seen at zero at round start, and it is marked complete once it is seen at a
 * confirmed round end. LoadHistory seeds completed rounds. The entries, completed, round and
 * wasOver fields persist across calls.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Live;

/// <summary>
/// A null count means the statistic was never seen starting from zero this round. The Complete
/// flags mean the value was also seen at a confirmed round end.
/// </summary>
public sealed record RoundPlayerStatistics(
    string SteamId,
    int? Kills,
    int? HeadshotKills,
    int? Damage,
    bool HeadshotsComplete,
    bool DamageComplete)
{
    /// <summary>
    /// Omitted from JSON output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ConfirmedKills { get; init; }
}

public sealed class PlayerStatsRecorder
{
    /// <summary>
    /// Current-round state per player, keyed by SteamId with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Snapshots of CurrentRound for rounds already left, keyed by round number.
    /// </summary>
    private readonly Dictionary<int, ImmutableArray<RoundPlayerStatistics>> completed = [];
    private int? round;
    /// <summary>
    /// Set once a round-end state is seen, so a later freeze time starts a new round even if the
    /// round number is unchanged.
    /// </summary>
    private bool wasOver;

    public int Attempt => 1;
    /// <summary>
    /// True only for the Apply call that began a new round, because each call clears it first.
    /// </summary>
    public bool StartsRound { get; private set; }

    /// <summary>
    /// TryAdd keeps existing entries and the first of any duplicate round numbers, and the round
    /// being tracked is skipped.
    /// </summary>
    public void LoadHistory(IEnumerable<(int Round, ImmutableArray<RoundPlayerStatistics> Players)> history)
    {
        foreach (var item in history)
        {
            if (item.Round != round)
                completed.TryAdd(item.Round, item.Players);
        }
    }

    /// <summary>
    /// Kills are reported only with HeadshotsStarted. ConfirmedKills is reported only when kills
    /// both started and ended.
    /// </summary>
    public ImmutableArray<RoundPlayerStatistics> CurrentRound =>
        entries.Select(static pair =>
        {
            var entry = pair.Value;
            return new RoundPlayerStatistics(
                pair.Key,
                entry.HeadshotsStarted ? entry.RoundKills : null,
                entry.HeadshotsStarted ? entry.RoundHeadshots : null,
                entry.DamageStarted ? entry.RoundDamage : null,
                entry.HeadshotsStarted && entry.HeadshotsEnded,
                entry.DamageStarted && entry.DamageEnded)
            {
                ConfirmedKills = entry.KillsStarted && entry.KillsEnded ? entry.IndependentKills : null
            };
        }).ToImmutableArray();

    public GameState Apply(GameState game, bool reset, bool interrupted, bool roundEndConfirmed = true, bool newSegment = false)
    {
        StartsRound = false;
        if (reset)
        {
            entries.Clear();
            completed.Clear();
            round = null;
            wasOver = false;
        }

        // Unknown phase or a missing map saves the tracked round and stops tracking, but completed
        // rounds are kept.
        if (game.Phase == MatchPhase.Unknown || game.Map is null)
        {
            if (round is { } completedRound)
                completed[completedRound] = CurrentRound;
            entries.Clear();
            round = null;
            wasOver = false;
        }
        if (game.Phase is not (MatchPhase.Warmup or MatchPhase.Live or MatchPhase.GameOver) || game.RoundNumber is not > 0)
            return game;

        // Freeze time never applies in warmup, while every warmup snapshot counts as a round end.
        // stable additionally needs roundEndConfirmed.
        var freeze = game.Phase != MatchPhase.Warmup &&
            (game.RoundPhase == RoundPhase.FreezeTime || game.Countdown?.Phase == CountdownPhase.FreezeTime);
        var open = game.RoundPhase == RoundPhase.Live;
        var end = game.Phase == MatchPhase.Warmup || game.RoundPhase == RoundPhase.Over;
        var stable = end && roundEndConfirmed;
        // For example, moving from round 3 to round 4 stores round 3 in completed[3], drops any
        // stored round 4 so it is rebuilt, and clears entries.
        if (round != game.RoundNumber || newSegment || (freeze && wasOver))
        {
            if (round is { } completedRound)
                completed[completedRound] = CurrentRound;
            round = game.RoundNumber;
            completed.Remove(round.Value);
            entries.Clear();
            wasOver = false;
            StartsRound = true;
        }
        // Interrupt clears all flags, so counts must be seen at zero again before they are
        // recorded. Old values remain but are not reported.
        if (interrupted)
            foreach (var entry in entries.Values)
                entry.Interrupt();

        // Missing round values are filled from CurrentPlayer or ObservedPlayer when that detail
        // matches by SteamId and side and is Playing. The player's own values take precedence.
        var players = game.Players
            .Select(player =>
                (IsObserver(game.CurrentPlayer, player) ? game.CurrentPlayer
                    : IsObserver(game.ObservedPlayer, player) ? game.ObservedPlayer
                    : null) is { } detail
                    ? player with
                    {
                        RoundKills = player.RoundKills ?? detail.RoundKills,
                        RoundHeadshotKills = player.RoundHeadshotKills ?? detail.RoundHeadshotKills,
                        RoundDamage = player.RoundDamage ?? detail.RoundDamage
                    }
                    : player)
            .ToImmutableArray();
        foreach (var player in players)
        {
            var id = player.SteamId;
            if (string.IsNullOrEmpty(id) ||
                player.Side is not (TeamSide.Terrorists or TeamSide.CounterTerrorists))
                continue;
            if (!entries.TryGetValue(id, out var entry))
                entries[id] = entry = new();
            // Kills and headshots must both be non-negative with headshots not exceeding kills.
            // For example, 2 kills with 3 headshots fails.
            var independent = player.RoundKills is >= 0 and var rk &&
                player.RoundHeadshotKills is >= 0 and var rh && rh <= rk;
            // Freeze time only sets start flags. The continue skips recording values.
            if (freeze)
            {
                entry.SeenFreeze = true;
                if (player.RoundKills == 0)
                    entry.KillsStarted = true;
                if (independent)
                {
                    if (player.RoundKills == 0 && player.RoundHeadshotKills == 0)
                        entry.HeadshotsStarted = true;
                }
                if (player.RoundDamage is { } start && start == 0)
                    entry.DamageStarted = true;
                continue;
            }
            // A live snapshot can start counts only for an entry that saw freeze time, so a player
            // first seen mid-round never starts.
            if (entry.SeenFreeze && open)
            {
                if (player.RoundKills == 0)
                    entry.KillsStarted = true;
                if (independent)
                {
                    if (player.RoundKills == 0 && player.RoundHeadshotKills == 0)
                        entry.HeadshotsStarted = true;
                }
                if (player.RoundDamage is { } edge && edge == 0)
                    entry.DamageStarted = true;
            }
            // Values follow every later snapshot, and the ended flag latches once the round end is
            // stable.
            if (entry.KillsStarted && player.RoundKills is >= 0 and var independentKills)
            {
                entry.IndependentKills = independentKills;
                if (stable)
                    entry.KillsEnded = true;
            }
            if (entry.HeadshotsStarted && independent &&
                player.RoundKills is { } roundKills &&
                player.RoundHeadshotKills is { } roundHeadshots)
            {
                entry.RoundKills = roundKills;
                entry.RoundHeadshots = roundHeadshots;
                if (stable)
                    entry.HeadshotsEnded = true;
            }
            if (entry.DamageStarted && player.RoundDamage is >= 0 and var roundDamage)
            {
                entry.RoundDamage = roundDamage;
                if (stable)
                    entry.DamageEnded = true;
            }
        }
        wasOver |= end;
        // Rows from all completed rounds plus the current round, grouped by SteamId.
        var samples = completed.Values.SelectMany(static value => value).Concat(CurrentRound)
            .ToLookup(static value => value.SteamId, StringComparer.Ordinal);
        // For example, during round 5 while live the result is 4, unless a higher round is already
        // completed. DefaultIfEmpty yields 0 when none are completed.
        var expected = Math.Max(
            game.RoundNumber.Value - (end ? 0 : 1),
            completed.Keys.DefaultIfEmpty().Max());
        return game with
        {
            Players = [.. players.Select(Aggregate)],
            ObservedPlayer = Aggregate(game.ObservedPlayer),
            CurrentPlayer = Aggregate(game.CurrentPlayer)
        };

        // A null player or a missing id passes through unchanged. Damage sums over damage-complete
        // rounds, and kills and headshots sum over headshot-complete rounds.
        PlayerState? Aggregate(PlayerState? player)
        {
            if (player?.SteamId is not { } id)
                return player;
            var values = samples[id];
            var headshots = values.Where(static value => value.HeadshotsComplete).ToArray();
            var damage = values.Where(static value => value.DamageComplete).ToArray();
            // Rounds complete in both categories. The final flag is true only when this count
            // matches the expected round count.
            var complete = values.Count(static value => value.HeadshotsComplete && value.DamageComplete);
            return player with
            {
                RecordedStats = new(
                    complete,
                    damage.Sum(static value => (long)value.Damage!.Value),
                    headshots.Sum(static value => (long)value.Kills!.Value),
                    headshots.Sum(static value => (long)value.HeadshotKills!.Value),
                    complete > 0 && complete == expected)
                {
                    HeadshotRounds = headshots.Length,
                    DamageRounds = damage.Length
                }
            };
        }
    }

    /// <summary>
    /// Started flags mean a zero value was seen at round start. Ended flags mean the value was seen
    /// at a stable round end.
    /// </summary>
    private sealed class Entry
    {
        public int RoundDamage;
        public int RoundKills;
        public int RoundHeadshots;
        public int IndependentKills;
        public bool HeadshotsStarted;
        public bool DamageStarted;
        public bool HeadshotsEnded;
        public bool DamageEnded;
        public bool KillsStarted;
        public bool KillsEnded;
        public bool SeenFreeze;
        /// <summary>
        /// Clears every flag but leaves the stored values.
        /// </summary>
        public void Interrupt() => KillsStarted = KillsEnded = HeadshotsStarted = DamageStarted = HeadshotsEnded = DamageEnded = SeenFreeze = false;
    }

    /// <summary>
    /// Matches only a Playing detail with the same non-empty SteamId and the same side.
    /// </summary>
    private static bool IsObserver(PlayerState? detail, PlayerState player) =>
        player.SteamId is { Length: > 0 } id && detail?.Activity == PlayerActivity.Playing &&
        detail.SteamId == id && detail.Side == player.Side;
}
