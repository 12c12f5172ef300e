/*
 * Settable models hold the HUD configuration: tournament labels, player profiles keyed by string,
 * team colours, display toggles and an optional match with two sides, a best-of count and vetoes.
 * PlayercamUrls.Viewer returns a camera URL unchanged when it fits one of two accepted shapes, and
 * null otherwise.
 */
using System.Text.RegularExpressions;
using Ralrolia.Hud;

namespace DORVIDEX.Local;

public sealed class DefaultHudOptions
{
    public string? TournamentName { get; set; }
    public string? TournamentStage { get; set; }
    public Dictionary<string, HudPlayerProfile> Players { get; set; } = [];
    public string? CtColor { get; set; }
    public string? TColor { get; set; }
    public bool UseAdvertisement { get; set; }
    public bool SharpCorners { get; set; }
    public bool DisableCompactMatchbar { get; set; }
    public bool DisableTeamModels { get; set; }
    public HudMatch? Match { get; set; }
}

public sealed class HudPlayerProfile
{
    public string? Name { get; set; }
    public string? Avatar { get; set; }
    public string? Camera { get; set; }
}

public sealed class HudMatch
{
    public HudTeamInfo Left { get; set; } = new();
    public HudTeamInfo Right { get; set; } = new();
    public bool RequireRosterIdentity { get; set; }
    public int BestOf { get; set; }
    /// <summary>
    /// Integer division rounds down, so BestOf 3 gives 3/2+1 = 2 and BestOf 5 gives 3; a BestOf of
    /// zero or below yields 0.
    /// </summary>
    public int MapsToWin => BestOf > 0 ? BestOf / 2 + 1 : 0;
    public List<HudVeto> Vetos { get; set; } = [];
}

public sealed class HudTeamInfo
{
    public string? ShortName { get; set; }
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Logo { get; set; }
    public int? Wins { get; set; }
    public List<string> SteamIds { get; set; } = [];
}

public sealed class HudVeto
{
    public string MapName { get; set; } = "";
    public HudVetoType Type { get; set; }
    public string? TeamId { get; set; }
    public string? Winner { get; set; }
    public Dictionary<string, int> Score { get; set; } = [];
}

public static class PlayercamUrls
{
    public static string? Viewer(string? url)
    {
        // The first accepted shape is a site-relative viewer path; \A and \z force a whole-string
        // match, and IgnoreCase lets the hex segments use either case.
        if (url is not null
            && Regex.IsMatch(
                url,
                @"\A/playercams/local/view/[a-f0-9]{32}#[a-f0-9]{32}:[a-f0-9]{64}\z",
                RegexOptions.IgnoreCase))
        {
            return url;
        }
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var source)) return null;
        // The second shape needs an absolute HTTPS URL on its default port, one of two hosts, no
        // user info, that exact path and no query; Uri.Fragment keeps its leading '#', which the
        // pattern expects.
        var viewer = source.Scheme == Uri.UriSchemeHttps && source.IsDefaultPort
            && source.Host is "camviewer.example" or "www.camviewer-app.example"
            && source.UserInfo.Length == 0
            && source.AbsolutePath == "/playercams/view"
            && source.Query.Length == 0
            && System.Text.RegularExpressions.Regex.IsMatch(
                source.Fragment,
                @"\A#[a-fA-F0-9]{32}:[a-fA-F0-9]{64}\z");
        return viewer ? url : null;
    }
}
