/*
 * Builds a per-round economy history for the HUD from a match recording. MatchRecordingAnalysis
 * supplies the rounds, players and gaps. Each round then gets mapped economy events, per-player
 * cash movement between its freeze-start and freeze-last checkpoints, weapons carried over from
 * the previous round, and a force-buy assessment for each side. Checkpoints and economy rounds are
 * looked up with SingleOrDefault, so duplicates throw. The result carries a SHA-256 revision that
 * follows its content but not its UpdatedAt.
 */
using DORVIDEX.Live.Contracts;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Collections.Immutable;

namespace DORVIDEX.Local.Recordings;

public static class MatchEconomyAnalysis
{
    /// <summary>
    /// Web defaults give camelCase names; the revision hash depends on these exact options, so
    /// equal content only hashes equally if they stay the same.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, used for the revision and for event and weapon ids.
    /// </summary>
    static string Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Carries only the given status, with no rounds, gaps, revision or timestamp.
    /// </summary>
    public static HudEconomyHistory Empty(string match, string map, HudRoundHistoryStatus status) =>
        new(HudEconomyHistoryProtocol.SchemaVersion, match, map, status, null, null, [], []);

    public static HudEconomyHistory Build(
        MatchRecordingDetail detail,
        string? match = null,
        string? map = null)
    {
        var basic = MatchRecordingAnalysis.Build(detail, match, map);
        var rounds = basic.Rounds.Select(round => Round(detail, round)).ToImmutableArray();
        // UpdatedAt is the latest of every economy event time, every freeze and end weapon
        // snapshot time, and Info.UpdatedAt. When Economy is null the whole chain is null, and
        // Info.UpdatedAt is used alone.
        var value = new HudEconomyHistory(
            HudEconomyHistoryProtocol.SchemaVersion, basic.MatchId, basic.Map, HudRoundHistoryStatus.Available, null,
            detail.Economy?.SelectMany(
                r => r.Events.Select(e => e.ReceivedAt)
                    .Concat(new[] { r.FreezeWeapons?.ReceivedAt, r.EndWeapons?.ReceivedAt }.OfType<DateTimeOffset>()))
                .Append(detail.Info.UpdatedAt).Max() ?? detail.Info.UpdatedAt,
            rounds, basic.Gaps);
        // Revision is still null here, and UpdatedAt is cleared before hashing, so the same
        // content always yields the same revision whatever its timestamp.
        return value with
        {
            Revision = Hash(JsonSerializer.Serialize(value with { UpdatedAt = null }, Json))
        };
    }

    static HudEconomyRound Round(MatchRecordingDetail detail, HudAnalyzedRound basic)
    {
        // No matching economy round leaves source null, which makes the counts null and marks the
        // round as gapped.
        var source = detail.Economy?.SingleOrDefault(r => r.Number == basic.Number);
        var first = Point(detail, basic.Number, "freeze-start");
        var last = Point(detail, basic.Number, "freeze-last");
        // Event ids hash source, timeline and id together, so equal ids from different timelines
        // differ. Unknown phases become null, and any kind other than purchase or pickup counts as
        // a removal.
        var events = source?.Events.Select(e =>
            new HudEconomyEvent(
                Hash($"{e.Source}/{e.Timeline}/{e.Id}"),
                e.ReceivedAt,
                e.GameTimeSeconds,
                e.Phase switch
                {
                    "freeze" => RoundPhase.FreezeTime,
                    "live" => RoundPhase.Live,
                    "over" => RoundPhase.Over,
                    _ => null
                },
                e.Kind switch
                {
                    "purchase" => HudEconomyEventKind.Purchase,
                    "pickup" => HudEconomyEventKind.Pickup,
                    _ => HudEconomyEventKind.Removal
                },
                e.SteamId,
                e.Item,
                HudEvidence.Confirmed)).ToImmutableArray() ?? [];

        // Returns null when there are no players or any value is missing or negative, so a partial
        // total is never reported. For example, 800 and 1200 give 2000, but 800 and null give
        // null.
        long? Sum(RecordingPlayer[] values, Func<RecordingPlayer, int?> select) =>
            values.Length == 0 || values.Any(p => select(p) is not { } n || n < 0) ? null
            : values.Sum(p => (long)select(p)!.Value);

        var players = basic.Players.Select(player =>
        {
            var own = events.Where(e => e.SteamId == player.SteamId).ToArray();
            var start = first?.Game.Players.SingleOrDefault(p => p.SteamId == player.SteamId)?.Money;
            var end = last?.Game.Players.SingleOrDefault(p => p.SteamId == player.SteamId)?.Money;
            // Spend over freeze time, only when both amounts are non-negative and the checkpoints
            // are in time order. Money of 4000 then 1500 gives 2500, which reports decrease 2500
            // and increase 0. Money of 4000 then 4300 gives -300, which reports decrease 0 and
            // increase 300.
            long? observed = start is >= 0 && end is >= 0 && first!.ReceivedAt < last!.ReceivedAt
                ? start.Value - (long)end.Value : null;
            // Without an economy source the counts are null rather than zero, keeping "no data"
            // apart from "no events".
            int? PurchaseCount() => source is null ? null :
                own.Count(e => e.Kind == HudEconomyEventKind.Purchase);
            int? PickupCount() => source is null ? null :
                own.Count(e => e.Kind == HudEconomyEventKind.Pickup);
            int? DropCount() => source is null ? null :
                own.Count(e => e.Kind == HudEconomyEventKind.Removal);
            var flow = last?.Game.FreezeCash?.SingleOrDefault(c => c.SteamId == player.SteamId);
            // Purchase evidence is Confirmed only for a count above zero; a null count compares
            // false. Drop evidence is Derived when the player removed something during freeze time
            // and cash rose. The rise is taken from the checkpoint cash flow's Increase or, when
            // there is none, from the negated observed spend.
            return new HudEconomyPlayer(
                player.SteamId,
                player.Name,
                player.Side,
                PurchaseCount(),
                PickupCount(),
                DropCount(),
                PurchaseCount() > 0 ? HudEvidence.Confirmed : HudEvidence.Unknown,
                source is not null && own.Any(e => e.Kind == HudEconomyEventKind.Removal &&
                    e.Phase == RoundPhase.FreezeTime) &&
                    (flow?.Increase ?? -observed) > 0 ? HudEvidence.Derived : HudEvidence.Unknown,
                observed is {} spent ? Math.Max(0, spent) : null,
                observed is {} gained ? Math.Max(0, -gained) : null,
                Carry(detail, source, basic.Number, player.SteamId)) with
            {
                CashFlow = flow is null ? null : new HudObservedCashFlow(
                    flow.Decrease, flow.Increase, flow.Changes, flow.HasGap)
            };
        }).ToImmutableArray();

        var assessments = new[] { TeamSide.CounterTerrorists, TeamSide.Terrorists }
            .Select(side =>
            {
                var end = last?.Game.Players.Where(p => p.Side == side).ToArray() ?? [];
                var start = first?.Game.Players.Where(p => p.Side == side).ToArray() ?? [];
                // The freeze-last roster must be non-empty and hold the same Steam ids as
                // freeze-start.
                var sameRoster = end.Length > 0 &&
                    start.Select(p => p.SteamId).ToHashSet(StringComparer.Ordinal)
                        .SetEquals(end.Select(p => p.SteamId));
                var openingMoney = Sum(start, p => p.Money);
                var money = Sum(end, p => p.Money);
                var equipment = Sum(end, p => p.EquipmentValue);
                // These are the side's players at freeze-last. Cash is totalled only if every one
                // of them has an observed decrease.
                var known = players.Where(p => end.Any(e => e.SteamId == p.SteamId)).ToArray();
                long? cash = known.Length > 0 && known.All(p => p.ObservedCashDecrease is not null)
                    ? known.Sum(p => p.ObservedCashDecrease!.Value)
                    : null;
                // Counts players with at least one freeze-time purchase, not purchase events.
                int? purchases = source is null
                    ? null
                    : known.Count(p => events.Any(e => e.SteamId == p.SteamId &&
                        e.Kind == HudEconomyEventKind.Purchase &&
                        e.Phase == RoundPhase.FreezeTime));
                // A clean window is required: the economy start was observed with no gap, the
                // roster is unchanged, the checkpoints are ordered with no recording gap between
                // them, every total is known, at least one player bought, and no player gained
                // cash.
                var highSpend = source is { StartObserved: true, HasGap: false } && sameRoster &&
                    first!.ReceivedAt < last!.ReceivedAt &&
                    !detail.Gaps.Any(g => g.At >= first.ReceivedAt && g.At <= last.ReceivedAt) &&
                    openingMoney is not null && money is not null && cash is not null && equipment is not null &&
                    purchases > 0 &&
                    known.All(p => p.ObservedCashIncrease == 0 &&
                        p.CashFlow is null or { Increase: <= 0, HasGap: false });
                // Thresholds scale with roster size. For five players this means opening money
                // under 20000, at least 5000 spent, at most 5000 left, equipment under 20000, and
                // at least 3 buyers (the ceiling of 5 × 3/5).
                var confidentHighSpend = highSpend && openingMoney < 4000L * end.Length &&
                    cash >= 1000L * end.Length && money <= 1000L * end.Length &&
                    equipment < 4000L * end.Length && purchases >= (int)Math.Ceiling(end.Length * 3.0 / 5);
                // Without highSpend the kind is Unknown. Passing every threshold gives
                // ForceLikely, otherwise NoForceSignal.
                var kind = !highSpend ? HudForceBuyKind.Unknown :
                    confidentHighSpend ? HudForceBuyKind.ForceLikely : HudForceBuyKind.NoForceSignal;
                return new HudForceBuyAssessment(
                    side, "force-observed-v2", kind,
                    highSpend ? HudEvidence.Derived : HudEvidence.Unknown,
                    end.Length, openingMoney, money, cash, equipment, purchases);
            }).ToImmutableArray();

        // Without an economy source the round reports a gap and no source tag.
        return new HudEconomyRound(basic.Number, basic.Status,
            source is null ? null : "hlae", HudEvidence.Unknown,
            source?.HasGap ?? true, events, players, assessments);
    }

    static RecordingCheckpoint? Point(MatchRecordingDetail detail, int round, string kind) =>
        detail.Checkpoints.SingleOrDefault(p => p.Round == round && p.Kind == kind);

    /// <summary>
    /// Bare names get the weapon_ prefix so inventory names and event items compare equal; "ak47"
    /// becomes "weapon_ak47".
    /// </summary>
    static string Item(string value) =>
        value.StartsWith("weapon_", StringComparison.Ordinal) ||
        value.StartsWith("item_", StringComparison.Ordinal)
            ? value : $"weapon_{value}";

    /// <summary>
    /// Grenades count here alongside guns; any other category never carries over.
    /// </summary>
    static bool Firearm(WeaponState w) =>
        w.Type is WeaponCategory.Pistol or WeaponCategory.Shotgun or WeaponCategory.MachineGun or WeaponCategory.SubmachineGun or
            WeaponCategory.Rifle or WeaponCategory.SniperRifle or WeaponCategory.Grenade;

    static ImmutableArray<HudCarriedWeapon> Carry(
        MatchRecordingDetail detail,
        RecordingEconomyRound? now,
        int number,
        string? steam)
    {
        // Carry-over needs the player alive at the previous round-end and at this freeze-start.
        // The previous round must have ended, with at most 60 seconds and no recording gap between
        // the two checkpoints; otherwise nothing is reported.
        var end = Point(detail, number - 1, "round-end");
        var start = Point(detail, number, "freeze-start");
        var before = end?.Game.Players.SingleOrDefault(p => p.SteamId == steam);
        var after = start?.Game.Players.SingleOrDefault(p => p.SteamId == steam);
        if (before is not { Health: > 0 } || after is not { Health: > 0 } ||
            !detail.Rounds.Any(r => r.Number == number - 1 && r.Status == "ended") ||
            start!.ReceivedAt <= end!.ReceivedAt ||
            start.ReceivedAt - end.ReceivedAt > TimeSpan.FromSeconds(60) ||
            detail.Gaps.Any(g => g.At >= end.ReceivedAt && g.At <= start.ReceivedAt))
        {
            return ImmutableArray<HudCarriedWeapon>.Empty;
        }
        var values = new List<HudCarriedWeapon>();
        var previous = detail.Economy?.SingleOrDefault(r => r.Number == number - 1);
        // A gap in either round's economy data also yields no carried weapons.
        if (now?.HasGap == true || previous?.HasGap == true) return ImmutableArray<HudCarriedWeapon>.Empty;
        // Confirmed carry-over needs both weapon snapshots from one source and timeline, in
        // consecutive round tokens, with the opening snapshot later in both wall-clock and game
        // time.
        if (now is { HasGap: false, StartObserved: true } &&
            now.FreezeWeapons is { } opening && previous is { HasGap: false } &&
            previous.EndWeapons is { } closing && now.Source == previous.Source &&
            now.Timeline == previous.Timeline && now.RoundToken == previous.RoundToken + 1 &&
            opening.ReceivedAt > closing.ReceivedAt && opening.GameTimeSeconds >= closing.GameTimeSeconds)
        {
            foreach (var weapon in opening.Players.Where(w => w.SteamId == steam))
            {
                // A weapon is confirmed when the same handle and item were held at the previous
                // end and the freeze-start inventory has a firearm with the same normalized name.
                if (closing.Players.Any(w => w.SteamId == steam && w.Handle == weapon.Handle &&
                        w.Item == weapon.Item) &&
                    (after.Weapons is { } inventory) &&
                    inventory.Any(w => Firearm(w) && Item(w.Name ?? "") == Item(weapon.Item)))
                {
                    // Carried weapons are tagged with the round they came from, number - 1.
                    values.Add(new(Item(weapon.Item),
                        Hash($"{now.Source}/{now.Timeline}/{weapon.Handle}"),
                        number - 1,
                        HudEvidence.Confirmed));
                }
            }
        }
        // Without both inventories, only the confirmed weapons are returned.
        if (before.Weapons is not { } previousWeapons || after.Weapons is not { } currentWeapons)
            return ImmutableArray.ToImmutableArray(values);
        // The fallback matches by name. Each distinct firearm held now and at the previous round
        // end, and not already confirmed, is reported as Derived with no id.
        foreach (var weapon in currentWeapons.Where(Firearm).Where(w => w.Name is not null).DistinctBy(w => w.Name))
        {
            var item = Item(weapon.Name!);
            if (values.Any(w => w.Item == item) || !previousWeapons.Any(w => Firearm(w) && w.Name == weapon.Name))
                continue;
            // Any economy event for that item this round means it may not have been carried, so it
            // is skipped.
            if (now is not null && now.Events.Any(e => e.SteamId == steam && Item(e.Item) == item)) continue;
            values.Add(new(item, null, number - 1, HudEvidence.Derived));
        }
        return ImmutableArray.ToImmutableArray(values);
    }
}
