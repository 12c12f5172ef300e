/*
 * Builds the managed view of the library's active match. It decides which team plays CT and which
 * plays T by matching live players' Steam IDs against non-coach rosters, then attaches team,
 * competition, map and veto details. Side results are corrected in order: a team recognized on
 * both sides becomes conflicting, a lone recognition infers the other side, and a manual CT choice
 * applies only when neither side is known.
 */
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using System.Collections.Immutable;

namespace DORVIDEX.Local;

public static class TeamRecognition
{
    public static ManagedMatch Resolve(GameState game, CastLibrary library)
    {
        var match = library.Matches.Find(m => m.Id == library.ActiveMatchId);
        if (match is null) return null;
        // Single throws unless exactly one team has the match's ID.
        var a = library.Teams.Single(t => t.Id == match.TeamA);
        var b = library.Teams.Single(t => t.Id == match.TeamB);
        var rosterA = library.Players.Where(p => p.TeamId == a.Id && !p.IsCoach).Select(p => p.SteamId).ToHashSet(StringComparer.Ordinal);
        var rosterB = library.Players.Where(p => p.TeamId == b.Id && !p.IsCoach).Select(p => p.SteamId).ToHashSet(StringComparer.Ordinal);
        TeamSideResolution Side(TeamSide side)
        {
            // A null game counts as no players, players without a Steam ID are skipped, and a
            // repeated ID counts once.
            var ids = (game?.Players ?? ImmutableArray<PlayerState>.Empty)
                .Where(p => p.Side == side && !string.IsNullOrEmpty(p.SteamId)).Select(p => p.SteamId).ToHashSet(StringComparer.Ordinal);
            var ca = ids.Count(rosterA.Contains); var cb = ids.Count(rosterB.Contains);
            // E.g. CT has three roster-A players and one roster-B player, so it is Recognized for
            // team A. Two and two would be Tied, with no team.
            var status = ca == 0 && cb == 0 ? TeamRecognitionStatus.Unknown : ca == cb ? TeamRecognitionStatus.Tied : TeamRecognitionStatus.Recognized;
            return new(side, status, status == TeamRecognitionStatus.Recognized ? ca > cb ? a.Id : b.Id : null, ca, cb);
        }
        var ct = Side(TeamSide.CounterTerrorists);
        var t = Side(TeamSide.Terrorists);
        if (ct.TeamId is not null && ct.TeamId == t.TeamId) { ct = ct with { TeamId = null, Status = TeamRecognitionStatus.Conflicting }; t = t with { TeamId = null, Status = TeamRecognitionStatus.Conflicting }; }
        // Tied or conflicting sides never trigger inference. Only a Recognized side facing an
        // Unknown one does.
        if (ct.Status == TeamRecognitionStatus.Recognized && t.Status == TeamRecognitionStatus.Unknown)
            t = t with { TeamId = ct.TeamId == a.Id ? b.Id : a.Id, Status = TeamRecognitionStatus.Inferred };
        else if (t.Status == TeamRecognitionStatus.Recognized && ct.Status == TeamRecognitionStatus.Unknown)
            ct = ct with { TeamId = t.TeamId == a.Id ? b.Id : a.Id, Status = TeamRecognitionStatus.Inferred };
        // The manual team must be one of the match's two teams; otherwise it is ignored.
        if (ct.Status == TeamRecognitionStatus.Unknown && t.Status == TeamRecognitionStatus.Unknown && match.ManualCtTeamId is { } manual && (manual == a.Id || manual == b.Id))
        {
            ct = ct with { TeamId = manual, Status = TeamRecognitionStatus.Manual };
            t = t with { TeamId = manual == a.Id ? b.Id : a.Id, Status = TeamRecognitionStatus.Manual };
        }
        return new(match.Id, match.Name, match.BestOf, new(a.Id, a.Name, a.ShortName, a.Logo, MatchResults.WinsA(match)), new(b.Id, b.Name, b.ShortName, b.Logo, MatchResults.WinsB(match)), ct, t)
        {
            Competition = CompetitionCatalog.Resolve(library, match),
            StartsAt = match.StartsAt,
            DelayedStartsAt = match.DelayedStartsAt,
            Maps = match.MapIds.Select((id, index) =>
            {
                var map = library.Maps.Single(m => m.Id == id);
                // Maps are numbered from 1 in match order. Status is null when the match has no
                // results list, and Pending when only this map lacks an entry.
                return new ManagedMatchMap(map.Id, map.Name, map.GameName, index + 1)
                {
                    Kind = GsiContent.Map(map.GameName),
                    Status = match.MapResults is null ? null : match.MapResults.Find(r => r.MapId == id)?.Status ?? MapResultStatus.Pending,
                    ScoreA = match.MapResults?.Find(r => r.MapId == id)?.ScoreA,
                    ScoreB = match.MapResults?.Find(r => r.MapId == id)?.ScoreB,
                    WinnerTeamId = MatchResults.Winner(match, match.MapResults?.Find(r => r.MapId == id))
                };
            }).ToArray(),
            Vetos = match.Vetos.Select((v, index) =>
            {
                var map = library.Maps.Single(m => m.Id == v.MapId);
                // A vetoed map that is not among the match's maps gets no play order.
                var order = match.MapIds.IndexOf(v.MapId);
                return new ManagedVeto(map.Id, map.Name, map.GameName, v.Type, v.TeamId, index + 1, order >= 0 ? order + 1 : null);
            }).ToArray()
        };
    }
}
