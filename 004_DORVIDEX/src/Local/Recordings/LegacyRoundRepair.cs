/*
 * Detects recordings whose rows use the older round numbering and rebuilds their detail by
 * replaying every row into a throwaway in-memory database. Affected decides whether a repair is
 * needed at all. Repair then runs Replay and reads the rebuilt recording back, keeping the
 * original's identity, timestamps, status and gaps. Replay normalizes each row's round number,
 * recomputes player and round statistics with one PlayerStatsRecorder across the whole sequence,
 * and writes one frame per row in input order.
 */
using System.Collections.Immutable;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local.Recordings;

static internal class LegacyRoundRepair
{

    /// <summary>
    /// Returns true on the first legacy row (format below 2) that enters Over straight from Live or
    /// FreezeTime, with a round number one above the previous row's, while the scores only add up
    /// to the round before. For example, previous round 5 Live and current round 6 Over with scores
    /// 3 and 2 (sum 5 = 6 − 1) triggers it.
    /// </summary>
    static bool Affected(IReadOnlyList<RecordingObservation> rows)
    {
        RecordingGame? previous = null;
        foreach (RecordingObservation row in rows)
        {
            RecordingGame current = row.Game;

            if (current.RoundNumberFormat < 2
                && current.RoundPhase == RoundPhase.Over
                && previous?.RoundPhase is RoundPhase.Live or RoundPhase.FreezeTime
                && current.Round == previous.Round + 1
                && current.CtScore is { } ct
                && current.TScore is { } t
                && ct + t == current.Round - 1)
            {
                return true;
            }

            // Updated for every row, so only adjacent rows are ever compared.
            previous = current;
        }

        return false;
    }

    static internal MatchRecordingDetail Repair(MatchRecordingDetail original, IReadOnlyList<RecordingObservation> rows)
    {
        // Unaffected recordings are returned as the same instance, unchanged.
        if (!Affected(rows)) return original;
        using MatchRecordingDatabase shadow = new(":memory:");
        Replay(shadow, rows.Select(row => (original, row)));
        string? id = shadow.CurrentRecordingId;
        // If the replay left no current recording, the original is kept.
        if (id is null) return original;
        // A recording that is still open stays open in the shadow; any other status is applied so
        // the replay reads back with the same status.
        if (original.Info.Status != "recording") shadow.CloseRecording(original.Info.Status);
        MatchRecordingDetail replay = shadow.ReadCurrent(id, original.Info.Workspace);
        // The replay supplies rounds and statistics, but id, times, status and gaps come from the
        // original so the result can stand in for it; the flag marks it as repaired.
        return replay with
        {
            Info = replay.Info with
            {
                Id = original.Info.Id,
                StartedAt = original.Info.StartedAt,
                UpdatedAt = original.Info.UpdatedAt,
                Status = original.Info.Status
            },
            Gaps = original.Gaps,
            RoundAssignmentRepaired = true
        };
    }

    /// <summary>
    /// Observations may span several original recordings. Whenever the original Id differs from the
    /// previous row's, the per-recording state is cleared and a fresh attempt Guid is used, while
    /// the same recorder keeps running.
    /// </summary>
    static internal void Replay(MatchRecordingDatabase shadow, IEnumerable<(MatchRecordingDetail Original, RecordingObservation Row)> observations)
    {
        PlayerStatsRecorder recorder = new();
        Guid attempt = Guid.NewGuid();
        GameState? previous = null;
        int? previousRound = null;
        DateTimeOffset? previousAt = null;
        string? previousId = null;
        foreach ((MatchRecordingDetail original, RecordingObservation row) in observations)
        {
            bool newRecording = previousId != original.Info.Id;
            if (newRecording)
            {
                previous = null;
                previousAt = null;
                previousRound = null;
                attempt = Guid.NewGuid();
            }
            RecordingGame recorded = row.Game;
            ImmutableArray<PlayerState> players = recorded.Players.Select(p => new PlayerState(
                p.SteamId, p.Name, p.Side, PlayerActivity.Playing, p.Health)
            {
                Money = p.Money,
                EquipmentValue = p.EquipmentValue,
                Armor = p.Armor,
                Helmet = p.Helmet,
                DefuseKit = p.DefuseKit,
                Weapons = p.Weapons,
                Stats = p.MatchStats,
                RoundKills = p.RoundKills,
                RoundHeadshotKills = p.RoundHeadshotKills,
                RoundDamage = p.RoundDamage
            }).ToImmutableArray();
            // Legacy rows are read as one ahead, so their source index is Round − 1 (legacy round
            // 6 gives index 5); format 2 rows leave it null and keep their round as given.
            int? shiftedRound = recorded.RoundNumberFormat >= 2 ? null : recorded.Round - 1;
            GameState current = new(recorded.Map, recorded.Phase, recorded.Round, recorded.RoundPhase,
                new(null, recorded.CtScore), new(null, recorded.TScore), null, players)
            {
                Countdown = recorded.Freeze ? new(CountdownPhase.FreezeTime, null) : null
            };
            if (shiftedRound.HasValue)
            {
                // Normalization depends on the previous normalized state and previousRound, so
                // rows must arrive in recording order.
                current = GsiRoundNumber.Normalize(new GsiState(current, row.SourceTimestamp) { SourceRoundIndex = shiftedRound }, previous, previousRound);
            }
            // A gap counts only when it falls after the previous row and at or before this one,
            // and only for the three listed reasons. The first row of a recording has no
            // previousAt, so it never sees a gap.
            bool roundGap = previousAt is { } at && original.Gaps.Any(gap => gap.At > at && gap.At <= row.At
                && gap.Reason is "source-gap" or "writer-overflow" or "app-restart");
            // For legacy rows, a confirmed end counts only once the source index has reached the
            // normalized round; index 5 against normalized round 6 is not an end.
            bool roundEnded = recorded.RoundEndConfirmed && (!shiftedRound.HasValue || shiftedRound >= current.RoundNumber);
            // The recorder restarts its stats for a new recording, when the round number goes
            // backwards, or across a gap; a gap also marks the round as interrupted.
            GameState recordedState = recorder.Apply(
                current, reset: newRecording || previous?.RoundNumber > current.RoundNumber || roundGap,
                interrupted: roundGap, roundEndConfirmed: roundEnded);
            // Keyed by SteamId with ordinal comparison; duplicate SteamIds make ToDictionary
            // throw.
            Dictionary<string, PlayerState> byId = recordedState.Players.ToDictionary(p => p.SteamId, StringComparer.Ordinal);
            // The written row carries the normalized round and format 2, so the shadow recording
            // reads as new-format data.
            RecordingGame replayed = recorded with
            {
                Round = current.RoundNumber!.Value,
                RoundNumberFormat = 2,
                RoundEndConfirmed = roundEnded,
                Freeze = current.Phase is not MatchPhase.GameOver && recorded.Freeze,
                Players = recorded.Players.Select(p => p with { Statistics = byId[p.SteamId].RecordedStats }).ToImmutableArray(),
                RoundStatistics = recorder.CurrentRound
            };
            shadow.Write(new RecordingFrame(
                attempt, original.Info.Workspace, original.Info.MatchId, original.Info.MatchName, null,
                row.At, row.SourceTimestamp, row.Sequence, roundGap, 0, recorder.Attempt, replayed)
            { StartsRound = recorder.StartsRound });
            previous = current;
            previousAt = row.At;
            previousId = original.Info.Id;
            // Feeds the next Normalize call: the shifted index for legacy rows, otherwise Round
            // once the round is Over and Round − 1 while it is still running.
            previousRound = shiftedRound ?? (recorded.RoundPhase == RoundPhase.Over ? recorded.Round : recorded.Round - 1);
        }
    }
}
