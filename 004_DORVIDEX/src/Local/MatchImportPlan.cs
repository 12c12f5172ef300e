using DORVIDEX.Localization;

namespace DORVIDEX.Local;

/// <summary>A pure import preview plus the exact copy that may be committed after confirmation.</summary>
public sealed class MatchImportPlan
{
    /// <summary>
    /// Both libraries are internal; Teams and Players require After to be set or they throw.
    /// </summary>
    internal CastLibrary? Before { get; init; }
    internal CastLibrary? After { get; init; }
    /// <summary>The selected Match only; no sibling Matches or tournament data are copied.</summary>
    public required CastMatch Match { get; init; }
    /// <summary>Translatable user messages, for example missing Maps or optional referenced records.</summary>
    public required IReadOnlyList<string> Notes { get; init; }

    /// <summary>The referenced Teams; identity and bans intentionally remain in the imported Match.</summary>
    public IEnumerable<CastTeam> Teams => new[] { Match.TeamA, Match.TeamB }.Select(id => After!.Teams.Single(t => t.Id == id));
    /// <summary>Roster entries for the referenced Teams. Substitutes are never added.</summary>
    public IEnumerable<CastPlayer> Players => After!.Players.Where(p => p.TeamId == Match.TeamA || p.TeamId == Match.TeamB);
}
