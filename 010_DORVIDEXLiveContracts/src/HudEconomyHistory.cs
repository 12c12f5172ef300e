/*
 * Declares two more properties on the economy-history records and checks a whole response before
 * it is used. The envelope must match the requested schema, match and map, and only an Available
 * status may carry a revision, rounds or gaps. Each round is then checked in turn: its events
 * first, then its players against those events, then each event's owner against the player set,
 * and last the per-side team summaries. Every broken rule throws InvalidDataException, so the
 * method either returns normally or stops at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

/// <summary>Ordered factual CS2 economy for one team's completed rounds.</summary>
public sealed partial record HudEconomyHistory
{
    /// <summary>Requested overview team.</summary>
    public TeamSide SelectedTeam { get; init; }
}

/// <summary>Facts for one completed CS2 round.</summary>
public sealed partial record HudEconomyRound
{
    /// <summary>CS2 GameRules phase reported at recording end, when known.</summary>
    public RoundPhase? FinalPhase { get; init; }

    /// <summary>Equipment-value winner side, null for tied classification.</summary>
    public TeamSide? Winner { get; init; }
}

/// <summary>Validation for the flat economy-history response.</summary>
public static class HudEconomyHistoryValidation
{
    /// <summary>Validates one complete response for one match, map and consistency boundary.</summary>
    public static void Response(HudEconomyHistory value, string match, string map, int maximumRounds)
    {
        // Every rule failure, apart from null rounds and null players, throws the same message, so
        // the text does not say which check failed.
        static void Require(bool valid)
        {
            if (!valid) throw new InvalidDataException("Invalid or mismatched economy history response.");
        }
        // IsDefault guards the immutable arrays: an uninitialised array would throw on the
        // enumeration and Length calls below.
        Require(value.SchemaVersion == HudEconomyHistoryProtocol.SchemaVersion && value.MatchId == match &&
            value.Map == map && value.Status != HudRoundHistoryStatus.Unknown &&
            !value.Rounds.IsDefault && !value.Gaps.IsDefault && value.Gaps.All(g => g is not null));
        // Statuses other than Available must be empty shells with no revision, rounds or gaps;
        // they return early and none of the per-round checks run.
        if (value.Status != HudRoundHistoryStatus.Available)
            { Require(value.Revision is null && value.Rounds.IsEmpty && value.Gaps.IsEmpty); return; }
        // The revision must be 1 to 128 characters. maximumRounds caps how many rounds one
        // response may hold.
        Require(value.Revision is { Length: > 0 and <= 128 } && value.UpdatedAt is not null &&
            value.Rounds.Length <= maximumRounds);
        // Starting at 0 with a strict greater-than means round numbers start at 1 or above and
        // rise strictly. Duplicates are rejected, gaps are allowed: 1, 2, 4 passes, while 2, 2
        // fails.
        var lastRound = 0;
        foreach (var economyRound in value.Rounds)
        {
            // A null round gets its own exception message instead of the generic one.
            if (economyRound is null) throw new InvalidDataException("Null economy round.");
            // Coverage must stay Unknown, the source may only be absent or "hlae", and a round
            // holds at most 512 events and at most one entry for each of the two sides.
            Require(economyRound.Number > lastRound &&
                economyRound.Status != HudRecordedRoundStatus.Unknown &&
                (economyRound.Source is null or "hlae") &&
                economyRound.EventCoverage == HudEvidence.Unknown &&
                !economyRound.Events.IsDefault && economyRound.Events.Length <= 512 &&
                !economyRound.Players.IsDefault && !economyRound.Teams.IsDefault &&
                economyRound.Teams.Length <= 2);
            lastRound = economyRound.Number;
            // Event ids, Steam ids and sides are unique only within one round. The string sets
            // compare ordinally, so ids differing only in case count as distinct.
            var roundEvents = new HashSet<string>(StringComparer.Ordinal);
            var players = new HashSet<string>(StringComparer.Ordinal);
            var teams = new HashSet<TeamSide>();
            foreach (var evt in economyRound.Events)
            {
                // An id must be exactly 64 characters and unique in the round. An event's phase
                // must be null or between FreezeTime and Over. Because any event requires Source
                // "hlae", a round without a source must have no events.
                Require(evt is not null && evt.Id is { Length: 64 } && roundEvents.Add(evt.Id) &&
                    double.IsFinite(evt.GameTimeSeconds) && evt.Phase is null or (>= RoundPhase.FreezeTime
                        and <= RoundPhase.Over) && evt.Kind is HudEconomyEventKind.Purchase
                        or HudEconomyEventKind.Pickup or HudEconomyEventKind.Removal &&
                    evt.Evidence == HudEvidence.Confirmed &&
                    !string.IsNullOrEmpty(evt.SteamId) && evt.Item is { Length: > 0 and <= 80 } &&
                    economyRound.Source == "hlae");
            }
            foreach (var player in economyRound.Players)
            {
                // A null player gets its own exception message.
                if (player is null) throw new InvalidDataException("Null economy player.");
                // Cash decrease and increase are both present or both absent, and at most one is
                // positive. With a source, each observed count must equal the player's events of
                // that kind. A null count never equals a number, so with 0 events it must be 0,
                // not null. Two Purchase events need ObservedPurchases 2 and Confirmed purchase
                // evidence. RefundEvidence is Derived only with a freeze-time Removal plus a
                // positive increase, taken from CashFlow first, else ObservedCashIncrease.
                Require(!string.IsNullOrEmpty(player.SteamId) && players.Add(player.SteamId) &&
                    player.Side is null or TeamSide.Terrorists or TeamSide.CounterTerrorists &&
                    player.ObservedPurchases is null or >= 0 &&
                    player.ObservedPickups is null or >= 0 &&
                    player.ObservedRemovals is null or >= 0 &&
                    player.ObservedCashDecrease is null or >= 0 &&
                    player.ObservedCashIncrease is null or >= 0 &&
                    ((player.ObservedCashDecrease is not null) == (player.ObservedCashIncrease is not null)) &&
                    (player.ObservedCashDecrease is not > 0 || player.ObservedCashIncrease is not > 0) &&
                    !player.CarriedWeapons.IsDefault && player.CarriedWeapons.Length <= 64 &&
                    player.PurchaseEvidence == (player.ObservedPurchases > 0 ? HudEvidence.Confirmed : HudEvidence.Unknown) &&
                    player.RefundEvidence == (economyRound.Events.Any(e =>
                        e.SteamId == player.SteamId && e.Kind == HudEconomyEventKind.Removal &&
                        e.Phase == RoundPhase.FreezeTime) &&
                        (player.CashFlow?.Increase ?? player.ObservedCashIncrease) > 0
                            ? HudEvidence.Derived : HudEvidence.Unknown) &&
                    (player.CashFlow is null || (player.CashFlow.Decrease >= 0 &&
                        player.CashFlow.Increase >= 0 && player.CashFlow.Changes >= 0)) &&
                    (economyRound.Source is not null || player is { ObservedPurchases: null,
                        ObservedPickups: null, ObservedRemovals: null }) &&
                    (economyRound.Source is null ||
                        (player.ObservedPurchases == economyRound.Events.Count(e =>
                            e.SteamId == player.SteamId && e.Kind == HudEconomyEventKind.Purchase) &&
                         player.ObservedPickups == economyRound.Events.Count(e =>
                            e.SteamId == player.SteamId && e.Kind == HudEconomyEventKind.Pickup) &&
                         player.ObservedRemovals == economyRound.Events.Count(e =>
                            e.SteamId == player.SteamId && e.Kind == HudEconomyEventKind.Removal))));
                // A carried weapon must come from the previous round, so in round 5 FromRound is
                // 4. Confirmed weapons need a 64-character identity, and Derived ones must have
                // none.
                foreach (var weapon in player.CarriedWeapons)
                    Require(weapon is not null && weapon.FromRound == economyRound.Number - 1 &&
                        weapon.Item is { Length: > 0 and <= 80 } &&
                        weapon.Evidence is HudEvidence.Confirmed or HudEvidence.Derived &&
                        (weapon.Evidence != HudEvidence.Confirmed ? weapon.WeaponIdentity is null :
                            weapon.WeaponIdentity is { Length: 64 }));
            }
            // This runs after the player loop has filled the set, so each event's Steam id must
            // belong to a player listed in the same round.
            Require(economyRound.Events.All(e => players.Contains(e.SteamId)));
            // Only the rule versions "force-observed-v1" and "force-observed-v2" are accepted, and
            // the buyer count may not exceed the team's player count.
            foreach (var team in economyRound.Teams)
            {
                // Each side appears at most once. A ForceLikely or NoForceSignal classification must be
                // Derived, with every money figure present, at least one buyer and at least one
                // player; Unknown must pair with Unknown evidence.
                Require(team is not null && team.Side is TeamSide.Terrorists or TeamSide.CounterTerrorists &&
                    teams.Add(team.Side) && team.RuleVersion is "force-observed-v1" or "force-observed-v2" && team.Players >= 0 &&
                    team.FirstObservedMoney is null or >= 0 && team.LastObservedMoney is null or >= 0 &&
                    team.ObservedCashDecrease is null or >= 0 &&
                    team.EquipmentValue is null or >= 0 &&
                    team.ObservedBuyers is null or >= 0 &&
                    (team.ObservedBuyers is null || team.ObservedBuyers <= team.Players) &&
                    (team.Classification == HudForceBuyKind.Unknown
                        ? team.Evidence == HudEvidence.Unknown
                        : (team.Classification is HudForceBuyKind.ForceLikely or HudForceBuyKind.NoForceSignal) &&
                          team.Evidence == HudEvidence.Derived &&
                          team.FirstObservedMoney is not null && team.LastObservedMoney is not null &&
                          team.ObservedCashDecrease is not null && team.EquipmentValue is not null &&
                          team.ObservedBuyers is > 0 && team.Players > 0));
            }
        }
    }

}
