/*
 * Declares immutable records for one map of a managed match and for one radar frame of player
 * positions.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

public sealed record ManagedMatchMap(
    string Id,
    string Name,
    string GameName,
    int Number)
{
    /// <summary>
    /// These init-only properties lie outside the constructor, so they stay null unless an object
    /// initializer sets them, and they still count in record equality.
    /// </summary>
    public MapKind? Kind { get; init; }
    public MapResultStatus? Status { get; init; }
    public int? ScoreA { get; init; }
    public int? ScoreB { get; init; }
    public string? WinnerTeamId { get; init; }
}

/// <summary>
/// Record equality compares Players through ImmutableArray's own equality, which checks the
/// reference of the underlying array, not its elements.
/// </summary>
public sealed record RadarState(
    Guid ConnectionId,
    long Epoch,
    long Sequence,
    double GameTimeSeconds,
    DateTimeOffset ReceivedAt,
    ImmutableArray<RadarPlayer> Players);

public sealed record RadarPlayer(
    string SteamId,
    uint PawnHandle,
    Vector3State Position,
    Vector3State Forward,
    int Health);
