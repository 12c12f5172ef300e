/*
 * Immutable records describing recorded matches, received frames and per-player cash changes, all
 * compared by value and carrying no behaviour.
 */
namespace DORVIDEX.Local.Recordings;

/// <summary>
/// Two keys are equal only when all three strings match.
/// </summary>
internal readonly record struct RecordingKey(string Workspace, string MatchId, string Map);

public sealed record MatchRecordingInfo(
    string Id,
    string Workspace,
    string MatchId,
    string MatchName,
    string? Map,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt,
    string Status,
    RecordingGame Latest);

public sealed record RecordingFrame(
    Guid SessionId,
    string Workspace,
    string MatchId,
    string? MatchName,
    string? ProviderSteamId,
    DateTimeOffset ReceivedAt,
    double? SourceTimestamp,
    long Sequence,
    bool Interrupted,
    long DroppedFrames,
    int Attempt,
    RecordingGame Game)
{
    /// <summary>
    /// Not a positional parameter, so it stays false unless set by an initializer or
    /// with-expression.
    /// </summary>
    public bool StartsRound { get; init; }
}

public sealed record RecordingCashFlow(
    string SteamId,
    long Decrease,
    long Increase,
    int Changes,
    bool HasGap);
