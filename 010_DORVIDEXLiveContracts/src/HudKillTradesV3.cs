/*
 * Finds trade kills in a kill feed, a trade being a kill of a recent killer by an opponent within
 * five seconds, and links each one to the kill it answered. Project groups kills by connection and
 * epoch, walks each group in id order, and keeps a bounded window of consecutive kills. Limit
 * trims inherited chains, and Valid rechecks a received chain link by link under the same pairing
 * rule and length cap.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace DORVIDEX.Live.Contracts;

internal static class HudKillTradesV3
{
    /// <summary>
    /// This caps both the live window in Project and the depth of any chain of linked kills.
    /// </summary>
    internal const int MaximumChainLength = 32;

    private static bool Safe(long value) =>
        value >= -HudV3Protocol.MaximumSafeInteger && value <= HudV3Protocol.MaximumSafeInteger;

    private static bool Basic(KillFeedEntry k) =>
        k.Victim is not null && k.Weapon is not null && Safe(k.Id) && Safe(k.Epoch) &&
        double.IsFinite(k.GameTimeSeconds);

    /// <summary>
    /// Both players need non-empty, different Steam ids and opposite known sides, so team kills and
    /// kills with an unknown side never take part in a trade.
    /// </summary>
    private static bool Enemy(KillFeedEntry k) =>
        k.Killer is { SteamId.Length: > 0 } killer && k.Victim is { SteamId.Length: > 0 } victim && killer.SteamId != victim.SteamId &&
        killer.Side is TeamSide.Terrorists or TeamSide.CounterTerrorists &&
        victim.Side is TeamSide.Terrorists or TeamSide.CounterTerrorists && killer.Side != victim.Side;

    /// <summary>
    /// The current kill trades the earlier one when its victim is the earlier killer and its killer
    /// is a teammate of the earlier victim other than that victim, within 0 to 5 seconds. Example:
    /// A (T) kills B (CT) at 10.0 s and C (CT) kills A at 13.0 s, giving d = 3, a match. Both kills
    /// must share a non-empty connection and the same epoch, and ids must rise.
    /// </summary>
    internal static bool Matches(KillFeedEntry earlier, KillFeedEntry current) =>
        Basic(earlier) && Basic(current) && current.ConnectionId != Guid.Empty &&
        earlier.ConnectionId == current.ConnectionId && earlier.Epoch == current.Epoch &&
        current.Epoch >= 0 && earlier.Id >= 0 && earlier.Id < current.Id &&
        Enemy(earlier) && Enemy(current) &&
        earlier.Killer.SteamId == current.Victim.SteamId &&
        earlier.Victim.Side == current.Killer.Side && earlier.Victim.SteamId != current.Killer.SteamId &&
        earlier.Killer.Side == current.Victim.Side &&
        current.GameTimeSeconds - earlier.GameTimeSeconds is var d && d >= 0 && d <= 5;

    internal static ImmutableArray<KillFeedEntry> Project(ImmutableArray<KillFeedEntry> entries)
    {
        if (entries.IsEmpty) return entries;
        // Results are written back by original index, so the output keeps the input's order and
        // length.
        var result = new KillFeedEntry[entries.Length];
        foreach (var group in entries.Select((kill, index) => (kill, index)).GroupBy(v => (v.kill.ConnectionId, v.kill.Epoch)))
        {
            var chain = new List<KillFeedEntry>(); var used = new HashSet<long>();
            foreach (var (inputKill, index) in group.OrderBy(v => v.kill.Id))
            {
                // A gap in ids or a regressed timestamp resets the bounded chain.
                // A caller-supplied TradedKill is never trusted and is recomputed.
                if (chain.Count != 0 && (inputKill.Id != chain[^1].Id + 1 ||
                    inputKill.GameTimeSeconds < chain[^1].GameTimeSeconds))
                { chain.Clear(); used.Clear(); }
                var kill = inputKill.TradedKill is null ? inputKill : inputKill with { TradedKill = null };
                // The newest unused matching kill in the window wins, and marking it used means
                // each kill is traded at most once.
                var prior = chain.LastOrDefault(p => !used.Contains(p.Id) && Matches(p, kill));
                if (prior is not null) { used.Add(prior.Id); kill = kill with { TradedKill = Limit(prior) }; }
                // Keep the full deterministic room for a mathematically clean
                // continuation before discarding the oldest canonical link.
                result[index] = kill; chain.Add(kill);
                // When the window exceeds the cap, the oldest kill is dropped and its used mark
                // goes with it.
                if (chain.Count > MaximumChainLength) { used.Remove(chain[0].Id); chain.RemoveAt(0); }
            }
        }
        return ImmutableArray.Create(result);
    }

    private static KillFeedEntry Limit(KillFeedEntry prior)
    {
        var links = new List<KillFeedEntry>();
        KillFeedEntry? cursor = prior;
        // The walk collects at most 31 links, so the new kill on top makes at most 32, the limit
        // that Valid allows.
        while (cursor is not null && links.Count < MaximumChainLength - 1)
        { links.Add(cursor); cursor = cursor.TradedKill; }
        // A chain that already fits is kept as it is; a deeper one keeps only
        // its newest links.
        if (cursor is null) return prior;
        KillFeedEntry? rebuilt = null;
        // Rebuilding from the oldest kept link down to the newest gives fresh copies that cut the
        // chain below the 31st link.
        for (var i = links.Count - 1; i >= 0; i--) rebuilt = links[i] with { TradedKill = rebuilt };
        return rebuilt!;
    }

    internal static bool Valid(KillFeedEntry root)
    {
        // The (connection, epoch, id) set rejects repeated links, which also ends any cycle. The
        // count stops the walk after 32 links.
        var seen = new HashSet<(Guid, long, long)>(); var count = 0;
        for (KillFeedEntry? k = root; k is not null; k = k.TradedKill)
            if (++count > MaximumChainLength || !Basic(k) || !seen.Add((k.ConnectionId, k.Epoch, k.Id)) ||
                k.TradedKill is { } nested && !Matches(nested, k)) return false;
        return true;
    }
}
