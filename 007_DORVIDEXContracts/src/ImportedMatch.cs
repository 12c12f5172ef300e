/*
 * Records for a match fetched from a source: the request naming that source and its input, and the
 * resulting match with its teams, players, maps and start time.
 */
namespace DORVIDEX.Contracts;

public sealed record FetchMatchImportRequest(string Source, string Input, bool IncludeTeamMembers = false);
public sealed record ImportPlayer(string SteamId, string Name, string Image)
{
    /// <summary>
    /// Init-only and outside the positional list, so it stays false unless set.
    /// </summary>
    public bool IsSubstitute { get; init; }
}
public sealed record ImportTeam(
    string? FaceitId,
    string? DachcsId,
    string Name,
    string Image,
    ImportPlayer[] Players
);

public sealed record ImportedMatch(
    string? FaceitId,
    string? DachcsId,
    string Competition,
    int? BestOf,
    string[] Maps,
    ImportTeam[] Teams
)
{
    public DateTimeOffset? StartsAt { get; init; }
    /// <summary>The source's match state, such as FINISHED; empty when the source reports none.</summary>
    public string State { get; init; } = "";
}
