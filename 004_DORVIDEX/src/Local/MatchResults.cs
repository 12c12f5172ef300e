using System.IO;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;

/// <summary>A played map result. The stable MapId ties it to MatchMaker.MapIds, not a moving order number.</summary>
public sealed class CastMapResult
{
    public string MapId { get; set; } = "";
    public MapResultStatus Status { get; set; } = MapResultStatus.Pending;
    public int? ScoreA { get; set; }
    public int? ScoreB { get; set; }
}

/// <summary>Pure result validation and win derivation for one bounded Match.</summary>
public static partial class MatchResults
{
    /// <summary>
    /// Only a finished map with two unequal scores has a winner; running, open or tied maps count
    /// for nobody.
    /// </summary>
    public static string? Winner(CastMatch match, CastMapResult? result) =>
        result is { Status: MapResultStatus.Completed, ScoreA: { } a, ScoreB: { } b } && a != b
            ? a > b ? match.TeamA : match.TeamB
            : null;

    /// <summary>
    /// A result holds data once it has left Pending or carries a score; such a result is only
    /// removed by an explicit reset.
    /// </summary>
    public static bool HasData(CastMapResult result) =>
        result.Status != MapResultStatus.Pending || result.ScoreA is not null || result.ScoreB is not null;

    /// <summary>V2 score data supersedes the legacy two-number match result.</summary>
    public static int WinsA(CastMatch match) =>
        match.MapResults is null ? match.WinsA : match.MapResults.Count(r => Winner(match, r) == match.TeamA);
    /// <summary>
    /// Without per-map results the stored legacy totals are used; an empty list yields zero for
    /// both sides.
    /// </summary>
    public static int WinsB(CastMatch match) =>
        match.MapResults is null ? match.WinsB : match.MapResults.Count(r => Winner(match, r) == match.TeamB);

    public static void Validate(CastMatch match)
    {
        static void Require(bool ok, string message)
        {
            if (!ok)
            {
                throw new InvalidDataException(message);
            }
        }

        // Legacy matches without per-map results have nothing to check here.
        if (match.MapResults is null)
        {
            return;
        }

        // Each map may carry at most one result, since results are matched to maps by MapId.
        Require(match.MapResults.Select(r => r.MapId).Distinct().Count() == match.MapResults.Count,
            UiText.T("Eine Map darf nur ein Ergebnis haben."));
        foreach (var result in match.MapResults)
        {
            Require(match.MapIds.Contains(result.MapId), UiText.T("Ergebnisse sind nur für gespielte Maps erlaubt, nicht für Bans."));
            Require(result.Status is MapResultStatus.Pending or MapResultStatus.Live or MapResultStatus.Completed,
                UiText.T("Unbekannter Ergebnisstatus."));
            Require(result.ScoreA is null or >= 0 && result.ScoreB is null or >= 0,
                UiText.T("Rundenpunkte dürfen nicht negativ sein."));
            // Open maps must have no scores; running maps may hold partial or no scores.
            Require(result.Status != MapResultStatus.Pending || (result.ScoreA is null && result.ScoreB is null),
                UiText.T("Offene Maps dürfen noch keine Rundenpunkte enthalten."));
            Require(result.Status != MapResultStatus.Completed
                    || (result.ScoreA is { } finishedA && result.ScoreB is { } finishedB && finishedA != finishedB),
                UiText.T("Abgeschlossene Maps benötigen zwei Rundenpunkte und einen eindeutigen Sieger."));
        }

        Require(match.MapResults.Count(r => r.Status == MapResultStatus.Live) <= 1,
            UiText.T("Es kann nur eine Map gleichzeitig laufen."));
        // Apply finishes in the stable order the user sees: Ban, Pick, decider.
        // Reaching two wins ends the series; a saved/exported third finished map
        // would contradict the displayed result, so reject it instead.
        var wins = 0; var losses = 0; var needed = match.BestOf / 2 + 1;
        foreach (var mapId in match.MapIds)
        {
            var result = match.MapResults.Find(r => r.MapId == mapId);
            // A map holding data is only allowed while neither side has reached the needed wins
            // from earlier maps in MapIds order.
            Require(result is null || !HasData(result) || (wins < needed && losses < needed),
                UiText.T("Nach dem entscheidenden Mapsieg darf keine weitere Map gespielt werden."));
            var winner = Winner(match, result);
            // A map without a result or without a winner leaves both counts unchanged.
            if (winner == match.TeamA) wins++; else if (winner == match.TeamB) losses++;
        }
    }
}
