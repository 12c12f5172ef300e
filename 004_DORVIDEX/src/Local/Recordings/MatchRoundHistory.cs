/*
 * Converts a stored match recording into the HUD round-history contract. Rounds are sorted by
 * number, and each one carries the checkpoints of its own attempt with their player snapshots; the
 * recording gaps are added alongside. Round status, checkpoint kind and gap reason arrive as
 * string codes and become enum values, and any unlisted code becomes Incomplete or Unknown instead
 * of failing. A missing recording yields an empty history marked Unavailable, while a present one
 * also gets a revision hashed from its content.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local.Recordings;

/// <summary>Projects local match recordings to the HUD round-history contract.</summary>
public static class MatchRoundHistory
{
    /// <summary>
    /// The web defaults only affect the bytes that get hashed, so changing these settings changes
    /// every revision value even when the content is the same.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static HudRoundHistory Empty(string match, string map, HudRoundHistoryStatus status) =>
        new(HudRoundHistoryProtocol.SchemaVersion, match, map, status, null, null, [], []);

    internal static HudRoundHistory Build(MatchRecordingDetail? detail, string match, string map)
    {
        if (detail is null) return Empty(match, map, HudRoundHistoryStatus.Unavailable);
        var rounds = detail.Rounds.OrderBy(r => r.Number).Select(round =>
        {
            var number = round.Number;
            var status = round.Status switch
            {
                "ended" => HudRecordedRoundStatus.Ended,
                "recording" => HudRecordedRoundStatus.Recording,
                _ => HudRecordedRoundStatus.Incomplete
            };
            // Checkpoints must match both the round number and the attempt, so a checkpoint from
            // an earlier attempt of round 5 is not attached to the current attempt of round 5.
            var checkpoints = detail.Checkpoints.Where(p => p.Round == round.Number && p.Attempt == round.Attempt)
                .Select(point =>
                {
                    var kind = point.Kind switch
                    {
                        "freeze-start" => HudRoundCheckpointKind.FreezeStart,
                        "freeze-last" => HudRoundCheckpointKind.FreezeLast,
                        "live-start" => HudRoundCheckpointKind.LiveStart,
                        "round-end" => HudRoundCheckpointKind.RoundEnd,
                        _ => HudRoundCheckpointKind.Unknown
                    };
                    return new HudRoundCheckpoint(kind, point.ReceivedAt, point.SourceTimestamp,
                        point.Game.CtScore, point.Game.TScore, point.Game.CtTeamId, point.Game.TTeamId,
                        [.. point.Game.Players.Select(p => new HudRoundPlayer(p.SteamId, p.Name,
                            p.Side, p.TeamId, p.Health, p.Money, p.EquipmentValue, p.Armor, p.Helmet,
                            p.DefuseKit, p.Weapons))]);
                });
            return new HudRecordedRound(number, status, [.. checkpoints]);
        }).ToImmutableArray();
        var gaps = ProjectGaps(detail);
        var ready = new HudRoundHistory(HudRoundHistoryProtocol.SchemaVersion, match, map,
            HudRoundHistoryStatus.Available, null, detail.Info.UpdatedAt, rounds, gaps);
        // The hash covers the history with UpdatedAt cleared and Revision still null. Two builds
        // with the same rounds and gaps but different update times therefore get the same
        // lowercase hex revision.
        var revision = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            ready with { UpdatedAt = null }, Json)));
        return ready with { Revision = revision };
    }

    /// <summary>
    /// Gaps keep the order in which the detail lists them, and any reason string outside the five
    /// listed maps to Unknown.
    /// </summary>
    internal static ImmutableArray<HudRecordingGap> ProjectGaps(MatchRecordingDetail detail) =>
        [.. detail.Gaps.Select(gap => new HudRecordingGap(gap.At, gap.Reason switch
        {
            "late-start" => HudRecordingGapReason.LateStart,
            "source-gap" => HudRecordingGapReason.SourceGap,
            "writer-overflow" => HudRecordingGapReason.WriterOverflow,
            "rounds-missing" => HudRecordingGapReason.RoundsMissing,
            "app-restart" => HudRecordingGapReason.AppRestart,
            _ => HudRecordingGapReason.Unknown
        }))];
}
