/*
 * Immutable records describing a managed match with its teams, per-side resolutions, start times,
 * maps, vetos and competition, shaped for System.Text.Json serialization.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

public sealed record TeamSideResolution(
    TeamSide Side,
    TeamRecognitionStatus Status,
    string? TeamId,
    int TeamAScore,
    int TeamBScore);

public sealed record ManagedMatch(
    string Id,
    string Name,
    int BestOf,
    ManagedTeam TeamA,
    ManagedTeam TeamB,
    TeamSideResolution Ct,
    TeamSideResolution T)
{
    public DateTimeOffset? StartsAt { get; init; }

    /// <summary>
    /// A null delay is left out of JSON output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? DelayedStartsAt { get; init; }

    /// <summary>
    /// Computed rather than serialized, and a delay wins: StartsAt 18:00 with DelayedStartsAt 18:30
    /// gives 18:30, and both null gives null.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? EffectiveStartsAt => DelayedStartsAt ?? StartsAt;

    /// <summary>
    /// Collections start empty when not initialized.
    /// </summary>
    public IReadOnlyList<ManagedMatchMap> Maps { get; init; } = [];
    public IReadOnlyList<ManagedVeto> Vetos { get; init; } = [];
    public ManagedCompetition? Competition { get; init; }
}
