/*
 * Turns successive recording states for one match, map and selection into numbered push messages.
 * It compares each state's per-round JSON with the last accepted state and sends either a full
 * reset or only the changed and removed rounds, split across batches. Nothing runs, not even the
 * subscription check, until the result is enumerated.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace DORVIDEX.Live.Contracts;

public sealed class HudRecordingEncoder
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Guid stream = Guid.NewGuid();
    private long sequence;
    private HudRecordingState? previous;

    public IEnumerable<HudRecordingMessage> Encode(HudRecordingState value)
    {
        // Any status change resends every round as a new baseline, not only the first call.
        var reset = previous is null || previous.Status != value.Status;
        if (previous is not null && (previous.MatchId != value.MatchId || previous.Map != value.Map || previous.Selection != value.Selection))
            throw new HudV3SyncException("Recording subscription changed.");
        // An unchanged status and revision yields no messages and leaves the remembered state as
        // it is.
        if (previous?.Status == value.Status && previous.Revision == value.Revision) yield break;
        var before = Rows(previous);
        var after = Rows(value);
        var removed = reset ? Array.Empty<int>() : before.Keys.Except(after.Keys).ToArray();
        var present = after.Keys.Where(n => reset || before.GetValueOrDefault(n) != after[n]).ToArray();
        var numbers = present.Concat(removed).Order().ToArray();
        // One round goes in each message once any round has combat events, otherwise 32. For
        // example, 70 changed rounds at 32 give (70 + 31) / 32 = 3 messages, and zero changed
        // rounds still give one message so a status change reaches the client.
        var rows = value.MapAnalysis?.Rounds.Any(r => r.Combat?.Events.Length > 0) == true ? 1 : 32;
        var messages = Math.Max(1, (numbers.Length + rows - 1) / rows);
        for (var m = 0; m < messages; m++)
        {
            var selected = numbers.Skip(m * rows).Take(rows).ToHashSet();
            sequence++;
            if (sequence > HudV3Protocol.MaximumSafeInteger) throw new HudV3SyncException("Recording stream sequence exhausted.");
            yield return new HudRecordingMessage(
                1,
                stream,
                sequence,
                value.MatchId,
                value.Map,
                value.Selection,
                reset && m == 0,
                m == messages - 1,
                reset ? null : previous?.Revision,
                value.Revision,
                value.Status,
                value.UpdatedAt,
                after.Count,
                [.. removed.Where(selected.Contains).Order()],
                value.RoundHistory is null ? null : value.RoundHistory with { Rounds = [.. value.RoundHistory.Rounds.Where(r => selected.Contains(r.Number))] },
                value.MapAnalysis is null ? null : value.MapAnalysis with { Rounds = [.. value.MapAnalysis.Rounds.Where(r => selected.Contains(r.Number))] },
                value.EconomyHistory is null ? null : value.EconomyHistory with { Rounds = [.. value.EconomyHistory.Rounds.Where(r => selected.Contains(r.Number))] });
        }
        // This runs only if the caller enumerates every message; stopping early keeps the old
        // state for the next diff.
        previous = value;
    }

    /// <summary>
    /// Maps each round number to the concatenated JSON of its entries in all three sections, so a
    /// change in any one section marks the whole round as changed.
    /// </summary>
    private static Dictionary<int, string> Rows(HudRecordingState? value)
    {
        var result = new Dictionary<int, string>();
        void Add(int number, object row) => result[number] = result.GetValueOrDefault(number, "") + JsonSerializer.Serialize(row, row.GetType(), Json);
        foreach (var r in value?.RoundHistory?.Rounds ?? [])
            Add(r.Number, r);
        foreach (var r in value?.MapAnalysis?.Rounds ?? [])
            Add(r.Number, r);
        foreach (var r in value?.EconomyHistory?.Rounds ?? [])
            Add(r.Number, r);
        return result;
    }
}
