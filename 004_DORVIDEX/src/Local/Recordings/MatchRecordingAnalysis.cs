/*
 * Turns a recorded match into a HUD map analysis. Each recorded round is projected from its
 * checkpoints and per-round statistics into per-player and per-side figures, and ended rounds are
 * then pooled into per-player, per-side totals. Round takes buy state from the round's
 * "freeze-last" checkpoint and survival from its "round-end" checkpoint, and calls FinalKills only
 * when no confirmed or consistent kill sample exists. Build then stamps a revision: a SHA-256 of
 * the serialized analysis with UpdatedAt cleared, so a change to UpdatedAt alone leaves the
 * revision unchanged.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local.Recordings;

public static class MatchRecordingAnalysis
{
    /// <summary>
    /// Used only to serialize for the revision hash, so changing these options changes every
    /// revision.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Carries only the given status, with no revision, update time or method string and with empty
    /// player, round and gap lists.
    /// </summary>
    public static HudMapAnalysis Empty(string match, string map, HudRoundHistoryStatus status) =>
        new(HudMapAnalysisProtocol.SchemaVersion,match,map,status,null,null,null,ImmutableArray<HudPlayerSideStatistics>.Empty,ImmutableArray<HudAnalyzedRound>.Empty,ImmutableArray<HudRecordingGap>.Empty);

    public static HudMapAnalysis Build(MatchRecordingDetail detail,string? match=null,string? map=null)
    {
        // Ordering by Number keeps the round list and the hashed bytes stable whatever order the
        // recording stores rounds in.
        var rounds=detail.Rounds.OrderBy(r=>r.Number).Select(r=>Round(detail,r)).ToImmutableArray();
        // Latest roster names win over per-round names, and ToDictionary throws if the latest
        // snapshot lists a SteamId twice.
        var names=detail.Info.Latest.Players.ToDictionary(p=>p.SteamId,p=>p.Name,StringComparer.Ordinal);
        // Only ended rounds are pooled, and grouping by SteamId and Side gives a player who
        // switched sides one row per side, sorted for a deterministic hash.
        var players=rounds.Where(r=>r.Status==HudRecordedRoundStatus.Ended).SelectMany(r=>r.Players)
            .GroupBy(p=>(p.SteamId,p.Side)).OrderBy(g=>g.Key.SteamId,StringComparer.Ordinal).ThenBy(g=>g.Key.Side)
            .Select(group=>
            {
                var all=group.ToArray();
                // Each metric keeps its own sample set, because a round can know kills but not
                // headshots or damage.
                var samples=all.Where(p=>p.Kills is not null).ToArray();
                var headshots=all.Where(p=>p.HeadshotKills is not null).ToArray();
                var damages=all.Where(p=>p.Damage is not null).ToArray();
                // The headshot denominator counts kills only from rounds with known headshots:
                // samples of 2 of 3 and 0 of 2 give 2/5, so 40 percent.
                var sampleKills=headshots.Sum(p=>(long)p.HeadshotSampleKills!.Value);
                var knownHeadshots=headshots.Sum(p=>(long)p.HeadshotKills!.Value);
                long knownDamage=damages.Sum(p=>(long)p.Damage!.Value);
                double? pct=sampleKills==0?null:100.0*knownHeadshots/sampleKills;
                // Rounds without damage are left out rather than counted as zero: damages of 100
                // and 50 give an ADR of 75.
                double? adr=damages.Length==0?null:(double)knownDamage/damages.Length;
                // The complete flag needs all three metrics in every pooled round, and the last
                // four counts are rounds with 2, 3, 4 and 5 or more kills.
                return new HudPlayerSideStatistics(
                    group.Key.SteamId,names.GetValueOrDefault(group.Key.SteamId)??all[^1].Name,group.Key.Side,all.Length,samples.Length,
                    samples.Length==0?null:samples.Sum(p=>(long)p.Kills!.Value),headshots.Length,damages.Length,sampleKills,
                    knownHeadshots,knownDamage,pct,adr,samples.Length==all.Length&&headshots.Length==all.Length&&damages.Length==all.Length,
                    samples.Count(p=>p.Kills==2),samples.Count(p=>p.Kills==3),samples.Count(p=>p.Kills==4),samples.Count(p=>p.Kills>=5));
            }).ToImmutableArray();
        // The update time is the latest of Info.UpdatedAt and any combat event receive time.
        DateTimeOffset updated=detail.Economy is null?detail.Info.UpdatedAt:detail.Economy.SelectMany(r=>r.CombatEvents?.Select(e=>e.ReceivedAt)??Enumerable.Empty<DateTimeOffset>()).Append(detail.Info.UpdatedAt).Max();
        var analysis=new HudMapAnalysis(HudMapAnalysisProtocol.SchemaVersion,match??detail.Info.MatchId??"unassigned",map??detail.Info.Map,HudRoundHistoryStatus.Available,null,updated,"equipment-v1",players,rounds,MatchRoundHistory.ProjectGaps(detail));
        // Revision is still null here, so the hash covers neither the revision nor the update
        // time.
        byte[] revision=SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(analysis with{UpdatedAt=null},Json));
        return analysis with{Revision=Convert.ToHexStringLower(revision)};
    }

    private static HudAnalyzedRound Round(MatchRecordingDetail detail,RecordingRound round)
    {
        // Matching on Attempt as well keeps checkpoints from a replayed attempt of the same round
        // number apart.
        var points=detail.Checkpoints.Where(p=>p.Round==round.Number&&p.Attempt==round.Attempt).ToArray();
        bool ended=round.Status=="ended";
        var buy=points.FirstOrDefault(p=>p.Kind=="freeze-last");
        // A round that did not end gets no closing snapshot, so survival, saves and weapons stay
        // null.
        var end=ended?points.FirstOrDefault(p=>p.Kind=="round-end"):null;
        var samples=round.Statistics.ToDictionary(s=>s.SteamId,StringComparer.Ordinal);
        // Anyone seen in a checkpoint or in the statistics is listed, in ordinal order.
        var players=points.SelectMany(p=>p.Game.Players).Select(p=>p.SteamId).Concat(samples.Keys)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Select(id=>
        {
            var observations=points.SelectMany(p=>p.Game.Players).Where(p=>p.SteamId==id).ToArray();
            // Side and scoreboard team are reported only when exactly one distinct value was seen.
            var teams=observations.Select(p=>p.Side).Where(s=>s is TeamSide.CounterTerrorists or TeamSide.Terrorists).Distinct().ToArray();
            var scoreboardTeams=observations.Select(p=>p.TeamId).Where(t=>!string.IsNullOrEmpty(t)).Distinct(StringComparer.Ordinal).ToArray();
            var openingPlayer=buy?.Game.Players.FirstOrDefault(p=>p.SteamId==id);
            var closingPlayer=end?.Game.Players.FirstOrDefault(p=>p.SteamId==id);
            var sample=samples.GetValueOrDefault(id);
            // A sample counts only when headshots are complete and 0 <= headshot kills <= kills.
            bool coldSample=ended&&sample!=null&&sample.HeadshotsComplete&&
                sample.Kills is >=0&&sample.HeadshotKills is not null and >=0&&sample.HeadshotKills<=sample.Kills;
            bool coldDamage=ended&&sample!=null&&sample.DamageComplete&&sample.Damage is >=0;
            // Kills come from ConfirmedKills, then the consistent sample, then FinalKills. A round
            // that did not end skips the first two, and FinalKills then returns null because end
            // is null.
            int? kills=ended&&sample?.ConfirmedKills is >=0?
                sample.ConfirmedKills:
                (coldSample?sample!.Kills:FinalKills(detail,points,end,id));
            var name=closingPlayer?.Name??openingPlayer?.Name??observations.LastOrDefault()?.Name;
            return new HudAnalyzedPlayer(id,name,teams.Length==1?teams[0]:null,scoreboardTeams.Length==1?scoreboardTeams[0]:null,
                kills,coldSample?sample!.Kills:null,coldSample?sample!.HeadshotKills:null,coldDamage?sample!.Damage:null,
                Buy(openingPlayer),Nonnegative(openingPlayer?.EquipmentValue),Survived(closingPlayer),Saved(closingPlayer),
                Survived(closingPlayer) switch{true=>closingPlayer!.Weapons,false=>ImmutableArray<WeaponState>.Empty,null=>null});
        }).ToImmutableArray();
        var teams=new[]{TeamSide.CounterTerrorists,TeamSide.Terrorists}.Select(side=>
        {
            var buyPlayers=buy?.Game.Players.Where(p=>p.Side==side).ToArray()??Array.Empty<RecordingPlayer>();
            var closingPlayers=end?.Game.Players.Where(p=>p.Side==side).ToArray()??Array.Empty<RecordingPlayer>();
            var buyClasses=buyPlayers.Select(Buy).Distinct().ToArray();
            var scoreboardTeams=buyPlayers.Concat(closingPlayers).Select(p=>p.TeamId).Where(t=>!string.IsNullOrEmpty(t)).Distinct(StringComparer.Ordinal).ToArray();
            // A side's buy class is Unknown if no buyer exists or any buyer is unknown, otherwise
            // the single class or Mixed. Its alive count is null unless every closing player's
            // health is known.
            return new HudAnalyzedTeam(side,scoreboardTeams.Length==1?scoreboardTeams[0]:null,buyPlayers.Length,Sum(buyPlayers,p=>Nonnegative(p.Money)),Sum(buyPlayers,p=>Nonnegative(p.EquipmentValue)),
                buyClasses.Length==0||buyClasses.Contains(HudBuyClass.Unknown)?HudBuyClass.Unknown:buyClasses.Length==1?buyClasses[0]:HudBuyClass.Mixed,
                closingPlayers.Length,closingPlayers.Length==0||!closingPlayers.All(p=>Survived(p).HasValue)?null:closingPlayers.Count(p=>Survived(p).GetValueOrDefault()),
                Sum(closingPlayers,p=>Saved(p)));
        }).ToImmutableArray();
        return new HudAnalyzedRound(round.Number,round.Status switch{"ended"=>HudRecordedRoundStatus.Ended,"recording"=>HudRecordedRoundStatus.Recording,_=>HudRecordedRoundStatus.Incomplete},
            buy?.ReceivedAt,end?.ReceivedAt,players,teams)
        {
            // Combat is looked up by round number only, not by attempt.
            Combat=MatchCombatAnalysis.Round(detail,round.Number)
        };
    }

    /// <summary>
    /// Trusts the round-end RoundKills only when a zero-kill freeze-time baseline exists and no
    /// interruption gap follows it before the round end.
    /// </summary>
    private static int? FinalKills(MatchRecordingDetail detail,RecordingCheckpoint[] points,RecordingCheckpoint? end,string id)
    {
        // Null or negative round-end kills, or a missing end checkpoint, yields null.
        if(end?.Game.Players.FirstOrDefault(p=>p.SteamId==id)?.RoundKills is not >= 0)
            return null;
        var live=points.Where(p=>p.Kind is "freeze-start" or "freeze-last")
            .Where(p=>p.Game.Players.Any(player=>player.SteamId==id)).ToArray();
        // The earliest freeze checkpoint showing the player at zero kills is the baseline.
        var baseline=live.Where(p=>p.Game.Players.Any(player=>player.SteamId==id&&player.RoundKills==0))
            .MinBy(p=>p.ReceivedAt);
        if(baseline is null)
        {
            // Otherwise a live-start checkpoint showing zero kills lets the earliest freeze
            // checkpoint at or before it serve, whatever kills that checkpoint shows.
            var liveStart=points.FirstOrDefault(p=>p.Kind=="live-start"
                &&p.Game.Players.Any(player => player.SteamId == id && player.RoundKills == 0));
            baseline=live.Where(p=>liveStart is not null&&p.ReceivedAt<=liveStart.ReceivedAt).MinBy(p=>p.ReceivedAt);
        }
        // Treat any writer or source interruption in the baseline-to-round-end interval as non-endorsable.
        if(baseline is null||detail.Gaps.Any(g=>
            g.At>baseline.ReceivedAt&&g.At<=end!.ReceivedAt&&
            g.Reason is "source-gap" or "writer-overflow" or "app-restart"))
            return null;
        // end is non-null here, because the first check returned null otherwise.
        return end!.Game.Players.First(p=>p.SteamId==id).RoundKills;
    }

    private static int? Nonnegative(int? value)=>value is >= 0 ? value : null;

    /// <summary>
    /// Health above 0 means alive and exactly 0 means dead. Negative or missing health gives null.
    /// </summary>
    private static bool? Survived(RecordingPlayer? player)=>player?.Health is > 0 ? true : player?.Health == 0 ? false : null;

    /// <summary>
    /// Survivors save their equipment value, the dead save 0, and unknown survival gives null.
    /// </summary>
    private static int? Saved(RecordingPlayer? player)=>Survived(player)is true?Nonnegative(player!.EquipmentValue):Survived(player)==false?0:null;

    /// <summary>
    /// All or nothing: an empty array or any missing or negative value makes the total null.
    /// </summary>
    private static long? Sum(RecordingPlayer[] players,Func<RecordingPlayer,int?> value)=>
        players.Length==0||!players.All(p=>value(p)is >= 0)?null:players.Sum(p=>(long)value(p)!.Value);

    private static HudBuyClass Buy(RecordingPlayer? player){
        // Dead or absent players, or an unknown equipment value, cannot be classed.
        if(player is not { Health: > 0 } living||living.EquipmentValue is not >= 0) return HudBuyClass.Unknown;
        // Below LightBuyMinimum is Eco, below FullBuyMinimum is Light, and otherwise Full.
        return living.EquipmentValue<HudMapAnalysisProtocol.LightBuyMinimum?HudBuyClass.Eco:living.EquipmentValue<HudMapAnalysisProtocol.FullBuyMinimum?HudBuyClass.Light:HudBuyClass.Full;
    }
}
