/*
 * Rebuilds recording state on the receiving side from the encoder's messages for one fixed match,
 * map and selection. Messages accumulate into a pending state that is committed only when a
 * batch's last message arrives. Stream id, sequence, base revision and round total are checked at
 * every step, and any mismatch throws so the caller has to start over from a reset.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace DORVIDEX.Live.Contracts;

public sealed class HudRecordingReducer
{
    private string match;
    private string map;
    private HudRecordingSelection selection;
    private Guid stream;
    private long sequence;
    /// <summary>
    /// committed is the last finished batch; pending is the batch being assembled and is null
    /// between batches.
    /// </summary>
    private HudRecordingState? committed;
    private HudRecordingState? pending;
    private string? batchBase;
    private bool baseline;
    private int total;
    /// <summary>
    /// Round numbers already seen in the current batch, across all of its messages.
    /// </summary>
    private readonly HashSet<int> batchRounds;

    public HudRecordingReducer(string match, string map, HudRecordingSelection selection)
    {
        this.match = match;
        this.map = map;
        this.selection = selection;
        batchRounds = [];
    }

    public HudRecordingState? Current => committed;

    /// <summary>
    /// Applies one pushed message of the encoder's batches. Returns the new committed state once
    /// the batch's last message arrives, otherwise null; a reset starts a fresh baseline.
    /// </summary>
    public HudRecordingState? Apply(HudRecordingMessage message)
    {
        // A section must be present exactly when the selection asks for it, even if its round list
        // is empty, and no array may be default.
        Check(message is { SchemaVersion: 1 } && message.MatchId == match && message.Map == map &&
            message.Selection == selection && message.StreamId != Guid.Empty &&
            !message.RemovedRounds.IsDefault && message.TotalRounds >= 0 &&
            (message.RoundHistory is not null) == selection.RoundHistory &&
            (message.MapAnalysis is not null) == selection.MapAnalysis &&
            (message.EconomyHistory is not null) == selection.EconomyHistory &&
            message.RoundHistory?.Rounds.IsDefault != true && message.MapAnalysis?.Rounds.IsDefault != true &&
            message.EconomyHistory?.Rounds.IsDefault != true);
        if (message.Reset)
        {
            // On the same stream a reset still has to follow the last sequence number.
            Check(message.StreamId != stream || message.Sequence == sequence + 1);
            stream = message.StreamId;
            // The baseline starts with every section empty, so rounds from the earlier committed
            // state are dropped.
            pending = new(match, map, selection, stream, null, message.Status, null, true, null, null, null);
            baseline = true;
            batchBase = null;
            batchRounds.Clear();
        }
        else if (pending is null)
        {
            // A delta batch extends exactly the committed revision of the same stream.
            Check(committed is not null && message.StreamId == stream && message.Sequence == sequence + 1 &&
                message.BaseRevision == committed.Revision);
            pending = committed;
            batchBase = message.BaseRevision;
            batchRounds.Clear();
        }
        else
            Check(message.StreamId == stream && message.Sequence == sequence + 1 &&
                message.BaseRevision == batchBase && message.Revision == pending.Revision && message.TotalRounds == total);
        sequence = message.Sequence;
        total = message.TotalRounds;
        // Each round number may be sent or removed only once per batch.
        var numbers = new HashSet<int>(message.RemovedRounds);
        numbers.UnionWith((message.RoundHistory?.Rounds ?? []).Select(r => r.Number));
        numbers.UnionWith((message.MapAnalysis?.Rounds ?? []).Select(r => r.Number));
        numbers.UnionWith((message.EconomyHistory?.Rounds ?? []).Select(r => r.Number));
        // Numbers go into a set first, so a round that appears in several sections of one message
        // counts once. A round already used by an earlier message of the batch throws.
        foreach (var number in numbers) Check(batchRounds.Add(number));
        var state = pending;
        pending = state with
        {
            Revision = message.Revision,
            Status = message.Status,
            UpdatedAt = message.UpdatedAt,
            RoundHistory = message.RoundHistory is { } history
                ? history with { Rounds = Rows(state.RoundHistory?.Rounds, history.Rounds, numbers, r => r.Number) } : null,
            MapAnalysis = message.MapAnalysis is { } analysis
                ? analysis with { Rounds = Rows(state.MapAnalysis?.Rounds, analysis.Rounds, numbers, r => r.Number) } : null,
            EconomyHistory = message.EconomyHistory is { } economy
                ? economy with { Rounds = Rows(state.EconomyHistory?.Rounds, economy.Rounds, numbers, r => r.Number) } : null,
        };
        if (!message.Complete) return null;
        // The finished batch must hold exactly the announced number of rounds.
        var rounds = new HashSet<int>((pending.RoundHistory?.Rounds ?? []).Select(r => r.Number));
        rounds.UnionWith((pending.MapAnalysis?.Rounds ?? []).Select(r => r.Number));
        rounds.UnionWith((pending.EconomyHistory?.Rounds ?? []).Select(r => r.Number));
        // Counts distinct round numbers across the sections, which matches the total the encoder
        // took from its per-round rows.
        Check(rounds.Count == total);
        // IsSnapshot is true only for a batch that began with a reset.
        committed = pending with { IsSnapshot = baseline };
        pending = null;
        baseline = false;
        return committed;
    }

    /// <summary>
    /// Drops every old row whose number this message sends or removes, then appends the new rows
    /// and sorts them. For example, old rounds 1, 2, 3 with round 3 removed and round 2 resent
    /// become 1 and the new 2.
    /// </summary>
    private static ImmutableArray<T> Rows<T>(ImmutableArray<T>? old, ImmutableArray<T> part, HashSet<int> numbers, Func<T, int> number) =>
        [.. (old ?? []).Where(r => !numbers.Contains(number(r))).Concat(part).OrderBy(number)];

    /// <summary>
    /// The attribute lets nullable analysis rely on the checked condition after a passing call,
    /// such as committed being non-null.
    /// </summary>
    internal static void Check([DoesNotReturnIf(false)] bool valid)
    {
        if (!valid) throw new HudV3SyncException("Invalid, incomplete or mismatched recording push; reconnect for a fresh baseline.");
    }
}
