/*
 * Immutable record giving a competition section an id, name and kind.
 */
namespace DORVIDEX.Live.Contracts;

public sealed record ManagedCompetitionSection(
    string Id,
    string Name,
    CompetitionSectionKind Kind);
