/*
 * Ranks director candidates and condenses them into one feature row per tick for two classifiers,
 * and keeps a hash-named file cache for encrypted bundles. Predict scores each candidate row with
 * the owner model and sorts by that score. It passes the ranking to BuildTick, which merges it
 * with per-team and per-role aggregates. The decision and scene models then classify the resulting
 * tick row. EncryptedBundleCache is independent of the director: it stores opaque byte arrays and
 * replaces them whole through a temporary file and a move.
 */
using System.Text.Json;

namespace Ralrolia.Hud;

public sealed class DirectorRuntime
{
    /// <summary>
    /// Each of these keys is copied for the previous owner, the best candidate and the challenger
    /// under a role prefix, with 0 when the row or key is absent, so the tick row always carries
    /// the same columns.
    /// </summary>
    private static readonly string[] SummaryKeys = "score_0_8 score_1_5 score_3_0 score_sum score_mean top_pair_score_0_8 top_pair_score_1_5 top_pair_score_3_0 top_pair_share_0_8 top_pair_share_1_5 top_pair_share_3_0 top_pair_gap_0_8 top_pair_gap_1_5 top_pair_gap_3_0 candidate_top1_count_2s candidate_top1_count_5s candidate_owned_count_5s candidate_owned_count_10s candidate_time_since_last_owned_s same_top_enemy_as_prev_tick_0_8 same_top_enemy_as_prev_tick_1_5 same_top_enemy_as_prev_tick_3_0 same_top_enemy_count_2s_0_8 same_top_enemy_count_2s_1_5 same_top_enemy_count_2s_3_0 shot_at_player_now shots_at_player_now shots_at_player_last_500ms time_since_last_shot_at_player_s shot_target_is_top_enemy_0_8 is_current_shot_target being_shot_at_last_500ms time_since_last_being_shot_at_s".Split(' ');
    private readonly ArtifactModel owner;
    private readonly ArtifactModel decision;
    private readonly ArtifactModel scene;

    public DirectorRuntime(
        IArtifacts artifacts,
        string ownerRoot = "models/director_v2",
        string decisionRoot = "models/director_switch_v2",
        string sceneRoot = "models/director_scene_v2")
    {
        owner = new ArtifactModel(artifacts, ownerRoot, false);
        decision = new ArtifactModel(artifacts, decisionRoot, false);
        scene = new ArtifactModel(artifacts, sceneRoot, false);
    }

    /// <summary>
    /// Needs at least one candidate. Ranks candidates by the owner model's first output, then
    /// builds the tick from that ranking and the current owner.
    /// </summary>
    public DirectorPrediction Predict(DirectorFeatureFrame frame, string currentOwner)
    {
        if (frame.Candidates.Count == 0) throw new ArgumentException("No director candidates.");
        // Each candidate is copied before director_score is added, so the frame's own rows are
        // left unchanged.
        var ranked = frame.Candidates
            .Select(row => new Dictionary<string, object?>(row) { ["director_score"] = owner.Predict(row)[0] })
            .OrderByDescending(r => DirectorFeatureBuilder.N(r, "director_score"))
            .ToArray();
        var tick = BuildTick(frame, ranked, currentOwner);
        // If the top-ranked player already owns the view, the decision model is skipped and a
        // fixed "hold" with probability 1 is returned; the scene model runs in either case.
        var decide = DirectorFeatureBuilder.S(ranked[0], "player_id") == currentOwner
            ? new ModelClassification("hold", 1, new Dictionary<string, double> { ["hold"] = 1 })
            : decision.Classify(tick);
        return new DirectorPrediction(ranked, tick, decide, scene.Classify(tick));
    }

    /// <summary>
    /// Starts from a copy of the first candidate in frame order, not ranked order, and then adds or
    /// overwrites aggregate keys. Any caller's ranking works, but Predict passes its descending
    /// director_score order.
    /// </summary>
    public static Dictionary<string, object?> BuildTick(
        DirectorFeatureFrame frame,
        IReadOnlyList<Dictionary<string, object?>> ranked,
        string owner)
    {
        var rows = frame.Candidates;
        if (rows.Count == 0) throw new ArgumentException("No director candidates.");
        var top = ranked.FirstOrDefault();
        var second = ranked.Skip(1).FirstOrDefault();
        // The previous owner is looked up by player id, so an owner absent from the frame leaves
        // prev null.
        var prev = rows.FirstOrDefault(r => S(r, "player_id") == owner);
        // The challenger is the highest-ranked player who is not the owner, which is the runner-up
        // when the owner is ranked first.
        var challenger = ranked.FirstOrDefault(r => S(r, "player_id") != owner);
        var row = new Dictionary<string, object?>(rows[0]);
        var mass = rows.Sum(r => N(r, "score_sum"));
        row["candidate_count"] = rows.Count;
        // For each horizon suffix h the gaps use score_h. Example: best 0.9, second 0.6, previous
        // owner 0.5 gives score_gap_h_top2 = 0.3 and best_vs_prev_owner_score_gap_h = 0.4.
        foreach (var horizon in HorizonRuntime.Horizons)
        {
            var score = N(top, "score_" + horizon);
            var prevScore = N(prev, "score_" + horizon);
            var secondScore = N(second, "score_" + horizon);
            row["prev_owner_score_" + horizon] = prevScore;
            row["best_score_" + horizon] = score;
            row["second_score_" + horizon] = secondScore;
            row["score_gap_" + horizon + "_top2"] = score - secondScore;
            row["best_vs_prev_owner_score_gap_" + horizon] = score - prevScore;
            row["challenger_vs_prev_owner_score_gap_" + horizon] = N(challenger, "score_" + horizon) - prevScore;
        }
        row["prev_owner_score_sum"] = N(prev, "score_sum");
        row["kills_now"] = frame.KillsNow;
        row["shots_at_player_now_total"] = rows.Sum(r => N(r, "shots_at_player_now"));
        row["owner_shot_at_player_recently"] = N(prev, "shots_at_player_last_500ms") > 0;
        row["owner_is_being_shot_at_recently"] = N(prev, "being_shot_at_last_500ms") > 0;
        row["active_firefight"] = rows.Any(r => N(r, "shots_at_player_last_500ms") > 0 || N(r, "being_shot_at_last_500ms") > 0);
        row["top_score_sum"] = N(top, "score_sum");
        row["second_score_sum"] = N(second, "score_sum");
        row["score_sum_mass"] = mass;
        // Guarded against zero mass. Example: a top score_sum of 3 out of a total of 12 gives a
        // share of 0.25.
        row["score_sum_top_share"] = mass == 0 ? 0 : N(top, "score_sum") / mass;
        // Team aggregates use the lowercase prefixes "ct" and "t".
        foreach (var team in new[] { "CT", "T" })
        {
            var group = rows.Where(r => S(r, "team") == team).ToArray();
            var prefix = team.ToLowerInvariant();
            row[prefix + "_score_mass"] = group.Sum(r => N(r, "score_sum"));
            // DefaultIfEmpty makes the best score 0 when a team has no candidates.
            row["best_" + prefix + "_score_sum"] = group.Select(r => N(r, "score_sum")).DefaultIfEmpty().Max();
            row[prefix + "_unique_tile_count"] = group.Select(r => N(r, "tile_id")).Distinct().Count();
            row[prefix + "_holding_utility_count"] = group.Sum(r => N(r, "is_holding_utility"));
            row[prefix + "_total_utility_inventory_count"] = group.Sum(r => N(r, "total_utility_count"));
            foreach (var u in new[] { "smoke", "flash", "molotov", "he", "decoy" })
                row[prefix + "_" + u + "_count"] = group.Sum(r => N(r, u + "_count"));
            // For each player, counts teammates on the same floor within one tile in x and y,
            // which is a 3x3 window that includes the player. Example: (0,0), (1,1) and (3,0) give
            // sizes 2, 2 and 1, so the max is 2 and the mean is about 1.67.
            var clusterSizes = group.Select(r => group.Count(o =>
                N(r, "tile_floor") == N(o, "tile_floor") &&
                Math.Abs(N(r, "tile_x") - N(o, "tile_x")) <= 1 &&
                Math.Abs(N(r, "tile_y") - N(o, "tile_y")) <= 1)).ToArray();
            row[prefix + "_tile_cluster_max_3x3"] = clusterSizes.DefaultIfEmpty().Max();
            row[prefix + "_tile_cluster_mean_3x3"] = clusterSizes.Length == 0 ? 0 : clusterSizes.Average();

            // Keeps the three most crowded tile ids. OrderByDescending is stable, so ties keep
            // first-seen order.
            var tiles = group.GroupBy(r => N(r, "tile_id")).OrderByDescending(g => g.Count()).Take(3).ToArray();
            for (var index = 0; index < 3; index++)
            {
                // Slots beyond the number of occupied tiles get id -1 and zero counts, so all
                // three slots are always written.
                var tile = tiles.ElementAtOrDefault(index);
                var id = $"{prefix}_top_tile_{index + 1}";
                row[id + "_key"] = S(tile?.First(), "map_tile_key");
                row[id + "_id"] = tile?.Key ?? -1;
                row[id + "_count"] = tile?.Count() ?? 0;
                row[id + "_utility_count"] = tile?.Sum(r => N(r, "total_utility_count")) ?? 0;
                row[id + "_holding_utility_count"] = tile?.Sum(r => N(r, "is_holding_utility")) ?? 0;
                foreach (var u in new[] { "smoke", "flash", "molotov" })
                    row[id + "_" + u + "_count"] = tile?.Sum(r => N(r, u + "_count")) ?? 0;
            }
        }
        // Reads the team masses written in the loop above, so it must stay after that loop.
        row["score_mass_balance"] = N(row, "ct_score_mass") - N(row, "t_score_mass");
        row["prev_owner_team"] = S(prev, "team");
        row["score_sum_gap_top2"] = N(top, "score_sum") - N(second, "score_sum");
        row["best_vs_prev_owner_score_sum_gap"] = N(top, "score_sum") - N(prev, "score_sum");
        row["challenger_vs_prev_owner_score_sum_gap"] = challenger is null ? 0 : N(challenger, "score_sum") - N(prev, "score_sum");
        // With no matching bomb carrier, the tile id is -1.
        var bomb = rows.FirstOrDefault(r => S(r, "player_id") == frame.BombCarrier);
        row["bomb_carrier_tile_id"] = bomb is null ? -1 : N(bomb, "tile_id");
        row["bomb_carrier_tile_key"] = S(bomb, "map_tile_key");
        foreach (var u in new[] { "total_utility_count", "smoke_count", "flash_count", "molotov_count" })
            row["bomb_carrier_" + u] = N(bomb, u);
        // The >= 0 check yields no players when there is no carrier tile. A carrier on team T
        // counts itself.
        var terrorists = rows.Where(r => S(r, "team") == "T" && N(row, "bomb_carrier_tile_id") >= 0 && N(r, "tile_id") == N(row, "bomb_carrier_tile_id")).ToArray();
        row["t_players_on_bomb_carrier_tile"] = terrorists.Length;
        row["t_utility_on_bomb_carrier_tile"] = terrorists.Sum(r => N(r, "total_utility_count"));
        // Writes identical column sets for the three roles, so a missing previous owner or
        // challenger still fills every summary key with 0.
        foreach (var item in new[] { ("prev_owner_live", prev), ("best_candidate", top), ("challenger", challenger) })
        {
            var name = item.Item1;
            var values = item.Item2;
            row[name + "_id"] = S(values, "player_id");
            row[name + "_team"] = S(values, "team");
            row[name + "_is_prev_owner"] = N(values, "is_prev_owner");
            foreach (var key in SummaryKeys) row[name + "_" + key] = values?.GetValueOrDefault(key) ?? 0;
        }
        return row;
    }

    private static double N(IReadOnlyDictionary<string, object?> row, string key) => DirectorFeatureBuilder.N(row, key);
    private static string S(IReadOnlyDictionary<string, object?> row, string key) => DirectorFeatureBuilder.S(row, key);
}

public sealed record DirectorPrediction(
    IReadOnlyList<Dictionary<string, object?>> Ranked,
    IReadOnlyDictionary<string, object?> Tick,
    ModelClassification Decision,
    ModelClassification Scene);

/// <summary>
/// Does no encryption itself; it stores and returns whatever bytes it is given.
/// </summary>
public sealed class EncryptedBundleCache
{
    private readonly string root;

    public EncryptedBundleCache(string directory) => root = Path.GetFullPath(directory);

    /// <summary>
    /// Hashing the identity gives a fixed-length hex file name, so any identity string maps to one
    /// file directly under root, and the same identity always maps to the same file.
    /// </summary>
    private string FilePath(string identity)
    {
        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identity)));
        return Path.Combine(root, hash + ".bundle");
    }

    /// <summary>
    /// Returns null for a missing file, and deletes and returns null for a file larger than
    /// maxBytes. Other I/O errors propagate.
    /// </summary>
    public async Task<byte[]?> ReadAsync(string identity, long maxBytes, CancellationToken ct)
    {
        var path = FilePath(identity);
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            if (info.Length > maxBytes)
            {
                File.Delete(path);
                return null;
            }

            return await File.ReadAllBytesAsync(path, ct);
        }
        catch (FileNotFoundException) { return null; }
    }

    /// <summary>
    /// Writes to a uniquely named temp file and then moves it over the target, so a reader sees
    /// either the old bundle or the complete new one.
    /// </summary>
    public async Task WriteAsync(string identity, byte[] ciphertext, CancellationToken ct)
    {
        Directory.CreateDirectory(root);
        var path = FilePath(identity);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temp, ciphertext, ct);
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void Remove(string identity) => File.Delete(FilePath(identity));
}
