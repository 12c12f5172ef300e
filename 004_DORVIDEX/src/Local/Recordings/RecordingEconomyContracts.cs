/*
 * Immutable records: one carries a single round's economy update for a recording, and one reports
 * a match recording's error text with its dropped-frame and stored-observation counts.
 */
using System.Collections.Immutable;

namespace DORVIDEX.Local.Recordings;

internal sealed record RecordingEconomyUpdate(
    string Workspace,
    string MatchId,
    string Map,
    Guid GsiSession,
    int Round,
    string Source,
    long Timeline,
    long RoundToken,
    bool StartObserved,
    bool HasGap,
    string Phase,
    ImmutableArray<RecordingEconomyEvent> Events,
    RecordingEconomyWeapons Weapons)
{
    /// <summary>
    /// Left at 0 unless set in an object initializer.
    /// </summary>
    public long GsiSequence { get; init; }
    /// <summary>
    /// Nullable, so null (not set) differs from an empty array.
    /// </summary>
    public ImmutableArray<RecordingCombatEvent>? CombatEvents { get; init; }
}

public sealed record MatchRecordingStatus(
    string Error,
    long DroppedFrames,
    long StoredObservations);
