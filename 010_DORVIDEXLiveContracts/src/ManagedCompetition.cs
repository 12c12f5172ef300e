/*
 * Declares immutable records that describe a managed competition (its identity, season, sections
 * and round, an optional logo, sponsors and full season/section structure) and the map veto
 * entries.
 */
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Live.Contracts;

public sealed record ManagedCompetitionStructureSection(
    string Id,
    string CompetitionId,
    string SeasonId,
    string? ParentId,
    string Name,
    CompetitionSectionKind Kind);

public sealed record ManagedCompetitionStructure(
    IReadOnlyList<ManagedCompetitionSeason> Seasons,
    IReadOnlyList<ManagedCompetitionStructureSection> Sections);

public sealed record ManagedCompetition(
    string Id,
    string Name,
    string? SeasonId,
    string? SeasonName,
    IReadOnlyList<ManagedCompetitionSection> Sections,
    string Round)
{
    /// <summary>
    /// These optional members are init-only properties, not constructor parameters, so they stay
    /// null unless an object initializer sets them.
    /// </summary>
    public string? Logo { get; init; }
    public IReadOnlyList<ManagedCompetitionSponsor>? Sponsors { get; init; }
    public string? SectionId { get; init; }
    public ManagedCompetitionStructure? Structure { get; init; }
}

public sealed record ManagedVeto(
    string MapId,
    string Name,
    string GameName,
    MapDecisionKind Type,
    string TeamId,
    int Number,
    int? PlayNumber);
