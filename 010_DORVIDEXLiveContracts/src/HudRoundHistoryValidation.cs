/*
 * Checks a deserialized round-history response against the expected match, map and retention
 * limit, and throws InvalidDataException at the first rule that fails. Header fields are checked
 * first. A response whose status is not Available must carry no rounds, no gaps and no revision.
 * An Available response is then walked round by round, checkpoint by checkpoint and player by
 * player.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace DORVIDEX.Live.Contracts;

/// <summary>Shared validation for identity-bound round-history responses.</summary>
public static class HudRoundHistoryValidation {
    /// <summary>Validates an untrusted, serializer-produced response before consumers use it.</summary>
    /// <param name="value">Response to validate.</param>
    /// <param name="matchId">Expected match identity.</param>
    /// <param name="map">Expected map identity.</param>
    /// <param name="maximumRounds">Retention limit against which the rounds are checked.</param>
    /// <exception cref="InvalidDataException">The response is malformed or belongs elsewhere.</exception>
    public static void Response(
        HudRoundHistory value,
        string matchId,
        string map,
        int maximumRounds) {
        // Every rule goes through this helper, so all mismatches share one message; only null
        // rounds and null checkpoints get their own.
        void Require(bool valid) {
            if (!valid)
                throw new InvalidDataException("Invalid or mismatched round history response.");
        }

        // The IsDefault checks come before anything reads Length or enumerates the arrays, because
        // a default ImmutableArray throws on those reads.
        Require(value.SchemaVersion == HudRoundHistoryProtocol.SchemaVersion
            && value.MatchId == matchId
            && value.Map == map
            && !value.Rounds.IsDefault
            && !value.Gaps.IsDefault
            && value.Status != HudRoundHistoryStatus.Unknown);
        Require(value.Gaps.All(gap => gap is not null));

        if (value.Status is not HudRoundHistoryStatus.Available) {
            Require(value.Rounds.IsEmpty && value.Gaps.IsEmpty && value.Revision is null);
            return;
        }

        Require(!string.IsNullOrEmpty(value.Revision)
            && value.Revision.Length <= 128
            && value.UpdatedAt is not null
            && value.Rounds.Length <= maximumRounds);
        // Starting at zero and requiring strictly greater numbers makes round numbers positive and
        // strictly increasing. For example, 1, 2, 5 passes, while 1, 1 or a first round of 0
        // fails; gaps between numbers are allowed.
        var previous = 0;
        foreach (var record in value.Rounds) {
            if (record is null)
                throw new InvalidDataException("Null recorded round.");
            Require(record.Number > previous
                && record.Status != HudRecordedRoundStatus.Unknown
                && !record.Checkpoints.IsDefault
                && record.Checkpoints.Length <= 4);
            previous = record.Number;
            var kinds = new HashSet<HudRoundCheckpointKind>();
            foreach (var checkpoint in record.Checkpoints) {
                if (checkpoint is null)
                    throw new InvalidDataException("Null round checkpoint.");
                // kinds.Add returns false for a repeated kind, so each checkpoint kind appears at
                // most once per round; a timestamp, if present, must not be NaN or infinite.
                Require(checkpoint.Kind != HudRoundCheckpointKind.Unknown
                    && kinds.Add(checkpoint.Kind)
                    && !checkpoint.Players.IsDefault
                    && (checkpoint.SourceTimestamp is null || double.IsFinite(
                        checkpoint.SourceTimestamp.Value)));
                // SteamIds are compared ordinally, so ids that differ only in case count as
                // different players.
                var players = new HashSet<string>(StringComparer.Ordinal);
                foreach (var player in checkpoint.Players) {
                    Require(player is not null
                        && !string.IsNullOrEmpty(player.SteamId)
                        && players.Add(player.SteamId));
                }
            }
        }
    }
}
