/*
 * Round-trips server messages through web-default JSON and back through HudSdkJson, whose options
 * enforce nullable annotations and required constructor parameters. The first test decodes a v3
 * diff and applies it to a new HudV3State. The second encodes two recording states and replays
 * them through HudRecordingReducer, which must accept a snapshot, apply a delta and refuse the
 * same delta a second time.
 */
using System.Text.Json;
using DORVIDEX.Hud.Sdk;
using DORVIDEX.Live.Contracts;
using Dorvidex.Tests.LiveContracts;
using Xunit;

namespace Dorvidex.Tests.HudSdk;

public class HudSdkJsonTests
{
    // The options HudClient reads v3 and recording pushes with.
    static readonly HudSdkJson Strict = new(new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    });

    [Fact]
    public void ServerV3MessageDecodesWithTheSdkContext()
    {
        var message = HudV3Diff.Create(null, HudV3SyncTests.Snapshot(1, HudV3SyncTests.Player("1", 100)));
        var json = JsonSerializer.Serialize(message, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var decoded = JsonSerializer.Deserialize(json, Strict.HudMessageV3)!;
        Assert.Equal(100, new HudV3State().Apply(decoded).Game.Players.Single().Health);
    }

    /// <summary>
    /// Builds a recording state tagged with the given revision, whose round history holds one ended
    /// round for each number.
    /// </summary>
    static HudRecordingState Recording(string revision, params int[] rounds) =>
        new("m1", "de_mirage", new(RoundHistory: true), Guid.Empty, revision, HudRoundHistoryStatus.Available,
            DateTimeOffset.UnixEpoch, false,
            new HudRoundHistory(1, "m1", "de_mirage", HudRoundHistoryStatus.Available, revision, DateTimeOffset.UnixEpoch,
                [.. rounds.Select(n => new HudRecordedRound(n, HudRecordedRoundStatus.Ended, []))], []), null, null);

    [Fact]
    public void RecordingPushesRebuildTheEncodedStateAndRejectASkippedMessage()
    {
        var encoder = new HudRecordingEncoder();
        var reducer = new HudRecordingReducer("m1", "de_mirage", new(RoundHistory: true));
        HudRecordingMessage Wire(HudRecordingMessage m) => JsonSerializer.Deserialize(
            JsonSerializer.Serialize(m, new JsonSerializerOptions(JsonSerializerDefaults.Web)), Strict.HudRecordingMessage)!;

        // Last() keeps the reducer's result after all baseline messages, and that result must be a
        // full snapshot.
        var baseline = encoder.Encode(Recording("r1", 1, 2)).Select(m => reducer.Apply(Wire(m))).Last()!;
        Assert.True(baseline.IsSnapshot);
        // Encoding after the baseline gives a single delta: round 2 removed, round 3 added,
        // revision r2.
        var delta = encoder.Encode(Recording("r2", 1, 3)).Select(Wire).ToList();
        Assert.Equal([2], delta.Single().RemovedRounds.ToArray());
        var next = reducer.Apply(delta.Single())!;
        Assert.False(next.IsSnapshot);
        Assert.Equal("r2", next.Revision);
        Assert.Equal([1, 3], next.RoundHistory!.Rounds.Select(r => r.Number));
        // Replaying that delta again is rejected with a HudV3SyncException.
        Assert.Throws<HudV3SyncException>(() => reducer.Apply(delta.Single()));
    }
}
