/*
 * Builds a per-round combat summary from a list of combat events, then checks such a summary at a
 * boundary. Build pairs each live enemy death with a revenge kill that follows within the trade
 * window. It also totals hurt and death events per ordered attacker–victim pair and counts
 * per-player statistics. Round checks every field and event shape, then calls Build on the same
 * events and requires the stored trades, duels and players to equal the rebuilt ones. Build must
 * therefore stay deterministic, which is why its groups are ordered by ordinal SteamId. Any failed
 * check throws InvalidDataException through Require.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

public static class HudCombatRules
{
    public const string TradeRule = "trade-observed-v1";
    public const double TradeWindow = 5.0;
    public const int MaximumEvents = 1024;
    /// <summary>
    /// True only for two distinct SteamIds on opposite real teams; self-kills, team kills and
    /// events with a missing or other side are left out of trades, duels and most player counters.
    /// </summary>
    public static bool Enemy(HudCombatEvent e)
        => e.Actor is not null
           && e.Victim is not null
           && e.Actor.SteamId is not null
           && e.Victim.SteamId is not null
           && e.Actor.SteamId != e.Victim.SteamId
           && e.Actor.Side is TeamSide.CounterTerrorists or TeamSide.Terrorists
           && e.Victim.Side is TeamSide.CounterTerrorists or TeamSide.Terrorists
           && e.Actor.Side != e.Victim.Side;
    public static HudCombatRound Build(
        string? source,
        bool gap,
        bool started,
        ImmutableArray<HudCombatEvent> events)
    {
        var trades = ImmutableArray.CreateBuilder<HudCombatTrade>();
        // Trades are looked for only when there is a source and no gap, and only among live-phase
        // enemy deaths inside the same source segment.
        if (source is not null && !gap)
            foreach (var segment in events
                         .Where(e => e.Kind == HudCombatEventKind.Death &&
                                     e.Phase == RoundPhase.Live &&
                                     Enemy(e))
                         .GroupBy(static e => e.SourceSegment))
            {
                // Holds ids of deaths already avenged, so one death is paired with at most one
                // trade kill.
                var used = new HashSet<string>(StringComparer.Ordinal);
                var deaths = new List<HudCombatEvent>();
                // Game time orders kills, and Sequence breaks ties so simultaneous kills keep
                // stream order.
                foreach (var kill in segment
                             .OrderBy(static e => e.GameTimeSeconds)
                             .ThenBy(static e => e.Sequence))
                {
                    // Picks the most recent earlier death whose killer is now the victim, whose
                    // victim was a teammate of the new killer, and which lies 0 to 5 seconds
                    // before. Example: A(T) kills B(CT) at 10.0 and C(CT) kills A at 13.5, giving
                    // a 3.5 s trade; at 15.1 the gap is 5.1 and no trade is made.
                    if (deaths.LastOrDefault(e =>
                            !used.Contains(e.Id) &&
                            e.Actor!.SteamId == kill.Victim!.SteamId &&
                            e.Victim!.SteamId != kill.Actor!.SteamId &&
                            e.Victim.Side == kill.Actor.Side &&
                            e.Actor.Side == kill.Victim.Side &&
                            kill.GameTimeSeconds - e.GameTimeSeconds is >= 0.0 and <= TradeWindow) is { } previous)
                    {
                        used.Add(previous.Id);
                        trades.Add(new HudCombatTrade(
                            previous.Id,
                            kill.Id,
                            kill.GameTimeSeconds - previous.GameTimeSeconds,
                            HudEvidence.Derived));
                    }
                    // Every kill is kept, traded or not, so it can itself be traded later.
                    deaths.Add(kill);
                }
            }
        // Groups are keyed by ordered pair, so A→B and B→A are separate rows; damage is summed as
        // long, with a missing Hit counting as 0.
        var duels = events
            .Where(e => e.Kind is HudCombatEventKind.Hurt or HudCombatEventKind.Death && Enemy(e))
            .GroupBy(static e => (e.Actor!.SteamId, e.Victim!.SteamId))
            .OrderBy(static g => g.Key.Item1, StringComparer.Ordinal)
            .ThenBy(static g => g.Key.Item2, StringComparer.Ordinal)
            .Select(g => new HudCombatDuel(g.Key.Item1, g.Key.Item2,
                g.Count(static e => e.Kind == HudCombatEventKind.Death),
                g.Count(static e => e.Kind == HudCombatEventKind.Death && e.Kill?.Headshot == true),
                g.Count(static e => e.Kind == HudCombatEventKind.Hurt),
                g.Sum(static e => e.Hit?.HealthDamage ?? 0L),
                g.Sum(static e => e.Hit?.ArmorDamage ?? 0L)))
            .ToImmutableArray();
        // Every SteamId seen as actor, victim or assister gets a row. Deaths count even for
        // non-enemy kills. An assist needs the assister on the killer's side and to be neither
        // killer nor victim. Trade kills are credited to the killer and traded deaths to the
        // victim.
        var players = events.SelectMany(static e => new[] { e.Actor?.SteamId, e.Victim?.SteamId, e.Assister?.SteamId })
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .Select(id => new HudCombatPlayer(id,
                events.Count(e => e.Actor?.SteamId == id && e.Kind == HudCombatEventKind.WeaponFire),
                events.Count(e => e.Actor?.SteamId == id && e.Kind == HudCombatEventKind.Hurt && Enemy(e)),
                events.Count(e => e.Actor?.SteamId == id && e.Kind == HudCombatEventKind.Death && Enemy(e)),
                events.Count(e => e.Victim?.SteamId == id && e.Kind == HudCombatEventKind.Death),
                events.Count(e => e.Assister?.SteamId == id && e.Kind == HudCombatEventKind.Death &&
                                  Enemy(e) && e.Assister!.Side == e.Actor!.Side &&
                                  id != e.Actor.SteamId && id != e.Victim!.SteamId),
                trades.Count(t => events.Any(e => e.Id == t.TradeKillId && e.Actor?.SteamId == id)),
                trades.Count(t => events.Any(e => e.Id == t.DeathId && e.Victim?.SteamId == id)),
                events.Where(e => e.Actor?.SteamId == id && Enemy(e)).Sum(static e => e.Hit?.HealthDamage ?? 0L)))
            .ToImmutableArray();
        // Coverage is always Unknown here, and Round rejects any other value.
        return new HudCombatRound(
            source,
            HudEvidence.Unknown,
            gap,
            started,
            TradeRule,
            TradeWindow,
            events,
            trades.ToImmutable(),
            duels,
            players);
    }
}

/// <summary>
/// The boundary admits the event ceiling, independently rebuilds the pure
/// derivation, and fails closed.
/// </summary>
public static class HudCombatValidation
{
    public static void Round(HudCombatRound value)
    {
        // Source may only be null or "hlae", and the rule version and window must equal the
        // current constants.
        Require(value.Source is null or "hlae" && value.EventCoverage == HudEvidence.Unknown &&
                value.TradeRuleVersion == HudCombatRules.TradeRule &&
                value.TradeWindowSeconds == HudCombatRules.TradeWindow &&
                !value.Events.IsDefault && value.Events.Length <= HudCombatRules.MaximumEvents &&
                !value.Trades.IsDefault && !value.Duels.IsDefault && !value.Players.IsDefault);
        // A round without a source must be empty, flagged as a gap and not started.
        Require(value.Source is not null || (value.Events.IsEmpty && value.HasGap && !value.StartObserved));
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Each (segment, sequence) position may occur only once across the round's events.
        var positions = new HashSet<(string, long)>();
        foreach (var e in value.Events)
        {
            // Ids and segments are 64 hex characters. A null Weapon fails the length pattern
            // before All is reached.
            Require(e is not null && e.Id is { Length: 64 } && e.Id.All(char.IsAsciiHexDigit) && ids.Add(e.Id) &&
                    e.SourceSegment is { Length: 64 } && e.SourceSegment.All(char.IsAsciiHexDigit) &&
                    positions.Add((e.SourceSegment, e.Sequence)) &&
                    e.Sequence is >= 0 and <= HudV3Protocol.MaximumSafeInteger && double.IsFinite(e.GameTimeSeconds) &&
                    e.Phase is null or RoundPhase.FreezeTime or RoundPhase.Live &&
                    e.Weapon?.Length is >= 1 and <= 80 &&
                    e.Weapon.All(static c => char.IsAsciiLetterOrDigit(c) || c == '_') &&
                    Participant(e.Actor) && Participant(e.Victim) && Participant(e.Assister));
            // Each kind has a fixed shape: fire has only an actor, hurt needs a bounded Hit, and
            // death needs Kill; unknown kinds are rejected.
            Require(e.Kind switch
            {
                HudCombatEventKind.WeaponFire => e.Actor is not null && e.Victim is null && e.Assister is null &&
                                                e.Hit is null && e.Kill is null,
                HudCombatEventKind.Hurt => e.Victim is not null && e.Assister is null && e.Kill is null &&
                   e.Hit is { HealthDamage: >= 0 and <= short.MaxValue, ArmorDamage: >= 0 and <= short.MaxValue,
                              HitGroup: >= 0 and <= byte.MaxValue },
                HudCombatEventKind.Death => e.Victim is not null && e.Hit is null && e.Kill is not null,
                _ => false,
            });
        }
        // Stored derived data is compared element by element with the rebuilt data, so any edit to
        // trades, duels or players must come from Build.
        var rebuilt = HudCombatRules.Build(value.Source, value.HasGap, value.StartObserved, value.Events);
        Require(value.Trades.SequenceEqual(rebuilt.Trades) && value.Duels.SequenceEqual(rebuilt.Duels) &&
                value.Players.SequenceEqual(rebuilt.Players));
    }
    /// <summary>Post-condition for combat analysis.</summary>
    /// <param name="valid">Value that must be true.</param>
    internal static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool valid)
    { if (!valid) throw new InvalidDataException("Invalid combat analysis."); }
    /// <summary>
    /// A null participant passes. Otherwise the entity index must be 1 to 64, the SteamId 1 to 20
    /// digits parsing to a nonzero ulong, the name at most 128 characters or null, and the side
    /// null or a real team.
    /// </summary>
    internal static bool Participant(KillParticipant? p)
        => p is null || (p.EntityIndex is >= 1 and <= 64 && p.SteamId is { Length: > 0 and <= 20 } &&
          p.SteamId.All(char.IsAsciiDigit) &&
          ulong.TryParse(p.SteamId, CultureInfo.InvariantCulture, out var steam) && steam != 0 &&
          p.Name?.Length is null or <= 128 &&
          p.Side is null or TeamSide.CounterTerrorists or TeamSide.Terrorists);
}
