/*
 * Immutable season record linked to its competition through CompetitionId.
 */
namespace DORVIDEX.Live.Contracts;

public sealed record ManagedCompetitionSeason(
    string Id,
    string CompetitionId,
    string Name);
