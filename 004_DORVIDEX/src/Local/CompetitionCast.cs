/*
 * Plain data records for seasons and competition sections, tied to a competition through
 * CompetitionId; a section may also point to a season and a parent section.
 */
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

public sealed class CastSeason
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CompetitionId { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>Leben ausschließlich in DORVIDEX.Maui: KO-Baum, Gruppe oder Crossover.</summary>
public sealed class CastCompetitionSection
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CompetitionId { get; set; } = "";
    public string? SeasonId { get; set; }
    public string? ParentId { get; set; }
    public string Name { get; set; } = "";
    public CompetitionSectionKind Kind { get; set; } = CompetitionSectionKind.Group;
}
