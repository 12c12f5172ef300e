/*
 * Each victim's rows are ranked per horizon, keeping the top enemy, top and second scores, and the
 * top score's share of all that victim's pair scores.
 */
using System.Text.Json;
namespace Ralrolia.Hud;
/// <summary>Loads all horizon artifacts for a map and emits one full row per player.</summary>
public sealed class HorizonRuntime {
    /// <summary>
    /// Each entry plus "s", e.g. "0_8s", names both the artifact folder and the row keys.
    /// </summary>
    public static IReadOnlyList<string> Horizons { get; } = ["0_8","1_5","3_0"];
    private IArtifacts assets; private string root; private readonly Dictionary<string,ArtifactModel[]> maps;
    public HorizonRuntime(IArtifacts artifacts, string root="models/v3_1_history500ms") => (assets,this.root,maps)=(artifacts,root,new());
    public IReadOnlyDictionary<string,Dictionary<string,object>> Predict(PairFeatureFrame frame) {
        // Models load lazily once per map, in `Horizons` order, so `models[i]` matches
        // `Horizons[i]`.
        var result=new Dictionary<string,Dictionary<string,object>>(); if(frame.Rows.Count==0) return result; if(!maps.TryGetValue(frame.Game.Map,out var models)) maps[frame.Game.Map]=models=[.. Horizons.Select(h=>new ArtifactModel(assets,$"{root}/{frame.Game.Map}/{h}s",true))];
        // Share divides by all pair scores, e.g. 0.6 and 0.2 give 0.75; a lone enemy gets second
        // score 0.
        foreach(var victim in frame.Rows.GroupBy(r=>(string)r["self_steamid"])){var row=new Dictionary<string,object>();for(int i=0;i<Horizons.Count;i++){var ranked=victim.Select(r=>(enemy:(string)r["enemy_steamid"],score:models[i].Predict(r)[0])).OrderByDescending(p=>p.score).ToArray();var suffix=Horizons[i]+"s";row[suffix]=ranked[0].score;row["top_enemy_id_"+suffix]=ranked[0].enemy;row["top_pair_score_"+suffix]=ranked[0].score;row["second_pair_score_"+suffix]=ranked.Length>1?ranked[1].score:0;row["top_pair_share_"+suffix]=ranked[0].score/ranked.Sum(v=>v.score);}result[victim.Key]=row;}return result;
    }
}
