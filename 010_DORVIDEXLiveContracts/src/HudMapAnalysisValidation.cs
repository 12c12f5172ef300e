/*
 * Checks a deserialized map analysis response against the match and map it was requested for, and
 * against its own arithmetic. It throws InvalidDataException at the first broken rule. Response
 * first checks identity and status, then either demands an empty payload or walks the player
 * summaries, then each round with its players and teams. Summary percentages and averages are
 * recomputed from their counts and compared with a relative tolerance. IsValidRatio is shared
 * inside the assembly.
 */
using System.Collections.Immutable;
using System.IO;

namespace DORVIDEX.Live.Contracts;

public static class HudMapAnalysisValidation {
    public static void Response(
        HudMapAnalysis value,
        string matchId,
        string map,
        int maximumRounds) {
        // Every rule reports through this single message, so a caller cannot tell which check
        // failed.
        void Require(bool valid) {
            if (!valid)
                throw new InvalidDataException("Invalid or mismatched map analysis response.");
        }
        bool Side(TeamSide? side) =>
            side is null or TeamSide.CounterTerrorists or TeamSide.Terrorists;
        // Two nulls match. Otherwise both must be present and differ by at most 1e-9 times the
        // expected magnitude, floored at 1. Expected 75 therefore allows a difference of 7.5e-8,
        // and expected 0.5 allows 1e-9.
        bool Same(double? actual, double? expected) =>
            (!actual.HasValue && !expected.HasValue) ||
            (actual.HasValue && expected.HasValue &&
                Math.Abs(actual.Value - expected.Value) <=
                1e-9 * Math.Max(1, Math.Abs(expected.Value)));
        // The IsDefault tests must come before Gaps.All and the loops below, because enumerating a
        // default ImmutableArray throws instead of yielding nothing.
        Require(value.SchemaVersion == HudMapAnalysisProtocol.SchemaVersion &&
            value.MatchId == matchId &&
            value.Map == map &&
            value.Status != HudRoundHistoryStatus.Unknown &&
            !value.Players.IsDefault &&
            !value.Rounds.IsDefault &&
            !value.Gaps.IsDefault &&
            value.Gaps.All(gap => gap is not null));
        // Unknown was already rejected, so any other non-Available status must carry no players,
        // rounds, gaps, revision or buy-rule version.
        if (value.Status != HudRoundHistoryStatus.Available) {
            Require(value.Players.IsEmpty &&
                value.Rounds.IsEmpty &&
                value.Gaps.IsEmpty &&
                value.Revision is null &&
                value.BuyRuleVersion is null);
            return;
        }
        Require(value.BuyRuleVersion == "equipment-v1" &&
            !string.IsNullOrEmpty(value.Revision) &&
            value.Revision.Length <= 128 &&
            value.UpdatedAt.HasValue &&
            value.Rounds.Length <= maximumRounds);
        // The key is SteamId plus side, so one player may have one summary per side and one with a
        // null side, but never two with the same pair.
        var selectors = new HashSet<(string, TeamSide?)>();
        foreach (var player in value.Players) {
            if (player is null)
                throw new InvalidDataException("Null player side summary.");
            // Kills is null exactly when KillRounds is 0. For example, HeadshotKills 3 of
            // HeadshotSampleKills 4 requires HeadshotPercentage near 75, and Damage 450 over
            // DamageRounds 5 requires AverageDamagePerRound near 90. CoversObservedRounds must
            // match whether all three round counts equal Rounds. The multi-kill counts are summed
            // as long so four large ints cannot overflow before the comparison with KillRounds.
            Require(!string.IsNullOrEmpty(player.SteamId) &&
                Side(player.Side) &&
                selectors.Add((player.SteamId, player.Side)) &&
                player.Rounds > 0 &&
                player.KillRounds >= 0 &&
                player.KillRounds <= player.Rounds &&
                player.Kills is null or >= 0 &&
                (player.KillRounds == 0) == (player.Kills is null) &&
                player.HeadshotRounds >= 0 &&
                player.HeadshotRounds <= player.Rounds &&
                player.DamageRounds >= 0 &&
                player.DamageRounds <= player.Rounds &&
                player.Damage >= 0 &&
                player.HeadshotSampleKills >= 0 &&
                player.HeadshotKills >= 0 &&
                player.HeadshotKills <= player.HeadshotSampleKills &&
                IsValidRatio(player.HeadshotPercentage, 100) &&
                IsValidRatio(player.AverageDamagePerRound) &&
                (player.HeadshotRounds > 0 ||
                    (player.HeadshotSampleKills == 0 && player.HeadshotKills == 0)) &&
                (player.DamageRounds > 0 || player.Damage == 0) &&
                Same(player.HeadshotPercentage,
                    player.HeadshotSampleKills != 0
                        ? 100d * player.HeadshotKills / player.HeadshotSampleKills
                        : null) &&
                Same(player.AverageDamagePerRound,
                    player.DamageRounds != 0
                        ? (double)player.Damage / player.DamageRounds
                        : null) &&
                player.CoversObservedRounds ==
                    (player.KillRounds == player.Rounds &&
                        player.HeadshotRounds == player.Rounds &&
                        player.DamageRounds == player.Rounds) &&
                player.DoubleKills >= 0 &&
                player.TripleKills >= 0 &&
                player.QuadKills >= 0 &&
                player.FivePlusKills >= 0 &&
                (long)player.DoubleKills + player.TripleKills +
                    player.QuadKills + player.FivePlusKills <= player.KillRounds);
        }
        // Starting at 0 forces the first round number to be at least 1. Each later number must be
        // strictly greater, which also rules out duplicates.
        var previousNumber = 0;
        foreach (var round in value.Rounds) {
            if (round is null)
                throw new InvalidDataException("Null analyzed round.");
            // Combat detail is checked by HudCombatValidation before the round's own fields.
            if (round.Combat is not null)
                HudCombatValidation.Round(round.Combat);
            Require(round.Number > previousNumber &&
                round.Status != HudRecordedRoundStatus.Unknown &&
                !round.Players.IsDefault &&
                !round.Teams.IsDefault &&
                round.Teams.Length <= 2);
            Require(round.EndReceivedAt is null ||
                round.Status == HudRecordedRoundStatus.Ended);
            previousNumber = round.Number;
            // These sets are rebuilt for every round, so a SteamId or a side may repeat across
            // rounds but not within one. SteamIds are compared ordinally.
            var steamIds = new HashSet<string>(StringComparer.Ordinal);
            var teamSides = new HashSet<TeamSide>();
            foreach (var player in round.Players) {
                if (player is null)
                    throw new InvalidDataException("Null analyzed player.");
                // Player data is tied to round progress. Without EndReceivedAt there is no
                // survival or saved data. A round that is not Ended has no kills, headshots,
                // damage or survival. Without BuyReceivedAt the buy class must be Unknown and the
                // buy value null. A player with Survived false must show saved value 0 and an
                // empty SavedWeapons list. Mixed is never accepted as a player's buy class.
                Require(!string.IsNullOrEmpty(player.SteamId) &&
                    steamIds.Add(player.SteamId) &&
                    Side(player.Side) &&
                    player.Kills is null or >= 0 &&
                    player.HeadshotSampleKills is null or >= 0 &&
                    player.HeadshotKills is null or >= 0 &&
                    player.Damage is null or >= 0 &&
                    player.HeadshotSampleKills.HasValue == player.HeadshotKills.HasValue &&
                    (player.HeadshotKills is null ||
                        player.HeadshotKills <= player.HeadshotSampleKills) &&
                    player.BuyEquipmentValue is null or >= 0 &&
                    player.SavedEquipmentValue is null or >= 0 &&
                    player.BuyClass != HudBuyClass.Mixed &&
                    (player.SavedWeapons is not { } savedWeapons ||
                        (!savedWeapons.IsDefault &&
                            savedWeapons.All(weapon => weapon is not null))) &&
                    (player.Survived is not null ||
                        (player.SavedEquipmentValue is null && player.SavedWeapons is null)) &&
                    (player.Survived is not false ||
                        (player.SavedEquipmentValue == 0 &&
                            player.SavedWeapons is { IsEmpty: true })) &&
                    (round.EndReceivedAt is not null ||
                        (player.Survived is null &&
                            player.SavedEquipmentValue is null &&
                            player.SavedWeapons is null)) &&
                    (round.Status == HudRecordedRoundStatus.Ended ||
                        (player.Kills is null &&
                            player.HeadshotKills is null &&
                            player.Damage is null &&
                            player.Survived is null)) &&
                    (round.BuyReceivedAt is not null ||
                        (player.BuyClass == HudBuyClass.Unknown &&
                            player.BuyEquipmentValue is null)));
            }
            // A null team fails through Require's generic message, not a dedicated one. A team
            // with no end players has no survivor or saved figures. A team with no buy players has
            // no money, no equipment value and an Unknown buy class.
            foreach (var team in round.Teams) {
                Require(team is not null &&
                    Side(team.Side) &&
                    teamSides.Add(team.Side) &&
                    team.BuyPlayers >= 0 &&
                    team.EndPlayers >= 0 &&
                    team.Money is null or >= 0 &&
                    team.EquipmentValue is null or >= 0 &&
                    team.Survivors is null or >= 0 &&
                    (team.Survivors is null || team.Survivors <= team.EndPlayers) &&
                    team.SavedEquipmentValue is null or >= 0 &&
                    (team.EndPlayers > 0 ||
                        (team.Survivors is null && team.SavedEquipmentValue is null)) &&
                    (team.BuyPlayers > 0 ||
                        (team.Money is null &&
                            team.EquipmentValue is null &&
                            team.BuyClass == HudBuyClass.Unknown)));
            }
        }
    }

    /// <summary>
    /// Null passes. Otherwise the value must be finite and non-negative, and no more than maximum
    /// when one is given, so 100.5 fails against 100.
    /// </summary>
    internal static bool IsValidRatio(double? ratio, double? maximum = null) =>
        ratio is not { } value ||
        (double.IsFinite(value) && value >= 0 &&
            (maximum is null || value <= maximum));
}
