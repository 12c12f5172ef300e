/*
 * Turns one recorded economy round's combat events into a HUD combat round. Event and timeline ids
 * are hashed, and a gap flag is derived from the round's own flags, its checkpoints and the
 * recording's gaps.
 */
using System.Collections.Immutable;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local.Recordings;

static public class MatchCombatAnalysis
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, so the same source/timeline/id text always gives
    /// the same id.
    /// </summary>
    static string Hash(string value) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    static public HudCombatRound Round(MatchRecordingDetail detail, int number)
    {
        // SingleOrDefault throws if two economy rounds share the number.
        RecordingEconomyRound? round = detail.Economy?.SingleOrDefault(r => r.Number == number);
        // Without combat events the round is built empty, with no source and marked as a gap.
        if (round?.CombatEvents is not { } combat)
            return HudCombatRules.Build(null, true, false, []);
        // Events are grouped per source and timeline, then ordered by game time with Id breaking
        // ties inside each group; groups keep the order in which their first event appears.
        ImmutableArray<HudCombatEvent> events = combat
            .GroupBy(e => (e.Source, e.Timeline))
            .SelectMany(g => g.OrderBy(e => e.GameTimeSeconds).ThenBy(e => e.Id))
            .Select(e =>
            {
                RoundPhase? phase = e.Phase switch { "freeze" => RoundPhase.FreezeTime, "live" => RoundPhase.Live,
                    "over" => RoundPhase.Over, _ => null };
                HudCombatEventKind kind = e.Kind switch { "fire" => HudCombatEventKind.WeaponFire, "hurt" => HudCombatEventKind.Hurt,
                    "death" => HudCombatEventKind.Death, _ => HudCombatEventKind.Unknown };
                return new HudCombatEvent(Hash($"{e.Source}/{e.Timeline}/{e.Id}"), Hash($"{e.Source}/{e.Timeline}"), e.Id,
                    e.ReceivedAt, e.GameTimeSeconds, phase, kind, e.Weapon, e.Data.Actor, e.Data.Victim, e.Data.Assister,
                    e.Kind == "hurt" ? new HudCombatHit(e.Data.DamageHealth!.Value, e.Data.DamageArmor!.Value, e.Data.HitGroup!.Value) : null,
                    e.Kind == "death" ? new HudCombatKill(e.Data.Headshot, e.Data.FlashAssist, e.Data.Wallbang,
                        e.Data.AttackerBlind, e.Data.ThroughSmoke, e.Data.NoScope) : null);
            })
            .ToImmutableArray();
        RecordingCheckpoint[] points = detail.Checkpoints.Where(p => p.Round == number).ToArray();
        // The empty-checkpoint test comes first, so Min and Max never run on an empty array. Any
        // recording gap between this round's first and last checkpoint times marks it as a gap.
        bool hlaeGap = round.HasGap || round.CombatHasGap == true || points.Length == 0
            || detail.Gaps.Any(g => g.At >= points.Min(p => p.ReceivedAt) && g.At <= points.Max(p => p.ReceivedAt));
        return HudCombatRules.Build("hlae", hlaeGap, round.StartObserved == true, events);
    }
}
