using System.Text.Json.Nodes;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

/// <summary>Lokale Cast-Stammdaten. Keine HUD-Renderer und keine Webcam-Zustände.</summary>
public sealed class CastLibrary
{
    /// <summary>
    /// Schema version of the stored library; new instances start at 1.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>Wurde ein einmalig editierbares HUD-Template nach Server-/*.hudstyle.json-Änderungen erneuert?</summary>
    public int MapDefaultsVersion { get; set; }
    /// <summary>
    /// Id of a match in Matches, or null when no match is active.
    /// </summary>
    public string? ActiveMatchId { get; set; }
    public List<CastPanelTemplate> PanelTemplates { get; set; } = [];
    public List<CastTeam> Teams { get; set; } = [];
    public List<CastPlayer> Players { get; set; } = [];
    public List<CastMatch> Matches { get; set; } = [];
    public List<CastCompetition> Competitions { get; set; } = [];
    public List<CastSeason> Seasons { get; set; } = [];
    public List<CastCompetitionSection> CompetitionSections { get; set; } = [];
    public List<CastMap> Maps { get; set; } = [];
    public List<CastMapPool> MapPools { get; set; } = [];
}

/// <summary>
/// Stored values for one HUD, keyed by HudId and the template Version the values were written for.
/// </summary>
public sealed class CastPanelTemplate
{
    public string Id { get; set; } = "";
    public string HudId { get; set; } = "";
    public string Version { get; set; } = "";
    public JsonObject Values { get; set; } = [];
}

public sealed class CastMatch
{
    /// <summary>
    /// Defaults to a fresh 32-character hex GUID without dashes, so every new match gets a distinct
    /// id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset? DelayedStartsAt { get; set; }
    public string? CompetitionId { get; set; }
    public string? SeasonId { get; set; }
    public string? CompetitionSectionId { get; set; }
    public string? CompetitionRound { get; set; }
    /// <summary>Manuell gesetztes CT-Team; CT/T-Starter kommt danach aus dem gelesenen DemoHeader wie bei FACEit.</summary>
    public string? ManualCtTeamId { get; set; }
    public string? FaceitId { get; set; }
    public string? DachcsId { get; set; }
    /// <summary>
    /// TeamA and TeamB pair with WinsA and WinsB, which count maps won in the series.
    /// </summary>
    public string TeamA { get; set; } = "";
    public string TeamB { get; set; } = "";
    /// <summary>
    /// Number of maps in the series; a new match defaults to best of three.
    /// </summary>
    public int BestOf { get; set; } = 3;
    /// <summary>Veraltete Einzel-Map-Live-Bindung ohne Serienkontext. Serien verwalten Maps über MapPoolId/MapDecisions.</summary>
    public string? MapPoolId { get; set; }
    public int WinsA { get; set; }
    public int WinsB { get; set; }
    /// <summary>Initialzustand eines direkt geladenen Matches (z. B. veto-only). Wird nach dem ersten Live-Sync verworfen.</summary>
    public List<CastMapResult>? MapResults { get; set; }
    public List<string> MapIds { get; set; } = [];
    public List<CastVeto> Vetos { get; set; } = [];
}


/// <summary>
/// One pick or ban; TeamId is null when no team made the decision.
/// </summary>
public sealed class CastVeto
{
    public MapDecisionKind Type { get; set; }
    public string? TeamId { get; set; }
    public string MapId { get; set; } = "";
}
