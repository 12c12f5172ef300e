using System.Collections.Immutable;

namespace DORVIDEX.Local.Recordings;

/// <summary>Minimal replay metadata from one recorded round statistics event.</summary>
public sealed record RecordingCheckpoint(int Round, int Attempt, string Kind, DateTimeOffset ReceivedAt, double? SourceTimestamp, RecordingGame Game);

/// <summary>One locally recorded match round.</summary>
public sealed record RecordingRound(int Number, int Attempt, string Status, ImmutableArray<Live.RoundPlayerStatistics> Statistics);

/// <summary>A locally recorded explanation for missing data.</summary>
public sealed record RecordingGap(DateTimeOffset At, string Reason);

/// <summary>Complete local match recording loaded from disk.</summary>
public sealed record MatchRecordingDetail(MatchRecordingInfo Info, IReadOnlyList<RecordingRound> Rounds, IReadOnlyList<RecordingCheckpoint> Checkpoints, IReadOnlyList<RecordingGap> Gaps)
{
    /// <summary>True when the assignment of round statistics was repaired.</summary>
    public bool RoundAssignmentRepaired { get; init; }

    /// <summary>Item transaction telemetry, or <c>null</c> when none is available.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RecordingEconomyRound>? Economy { get; init; }
}

/// <summary>One economy transaction, normalized for replay serialization.</summary>
public sealed record RecordingEconomyEvent(
    string Source, long Timeline, long Id, double GameTimeSeconds, DateTimeOffset ReceivedAt,
    string Phase, string Kind, string? SteamId, string? Item);
