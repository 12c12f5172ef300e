/*
 * Turns one game tick and the per-player model scores into one feature row per alive player, and
 * keeps the rolling state those rows need across ticks. Build first resets everything when the map
 * or round changes. It then infers events from differences with the previous tick: kills from a
 * drop in the alive count, bomb state changes, newly seen grenades, owner switches, and shots from
 * ammo drops aimed at the nearest enemy. Commit is meant to follow each Build with the same rows
 * and chosen owner, and it writes the score lags, windowed histories and shot records that the
 * next Build reads. Event lists are pruned to 10 s in Build and per-player lists in Commit.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Ralrolia.Hud;

public sealed class DirectorFeatureBuilder
{
    /// <summary>
    /// Per-player rolling memory: timestamped value lists for windowed sums and means, score lags
    /// per horizon that Commit caps at 8, and the last committed top enemy per horizon.
    /// </summary>
    private sealed class History
    {
        /// <summary>
        /// Keys follow "score_&lt;h&gt;", "pair_&lt;h&gt;", "enemy_&lt;h&gt;", "leader", "owner",
        /// "shot", "targeted" per player, and "kills", "utility", "switches" on the shared event
        /// history.
        /// </summary>
        public readonly Dictionary<string, List<(double T, double V)>> Values = [];
        public readonly Dictionary<string, List<double>> Lags = [];
        public readonly Dictionary<string, string> Enemies = [];
        public double? LastOwned, LastShot, LastTargeted;

        /// <summary>
        /// Creates and stores an empty list on first use, so windowed reads of a key never written
        /// yield nothing instead of throwing.
        /// </summary>
        public List<(double T, double V)> Get(string key)
        {
            if (!Values.TryGetValue(key, out var v)) Values[key] = v = [];
            return v;
        }
    }

    /// <summary>
    /// Keyed by player id and filled lazily through State.
    /// </summary>
    private readonly Dictionary<string, History> _states = [];
    /// <summary>
    /// Last seen active weapon and clip per player; a later drop in the clip on the same weapon is
    /// read as shots fired.
    /// </summary>
    private readonly Dictionary<string, (string Weapon, int Ammo)> _ammunition = [];
    /// <summary>
    /// Grenade ids already counted this round, so each thrown grenade raises the utility count
    /// exactly once.
    /// </summary>
    private readonly HashSet<string> _grenades = [];
    private readonly History _events = new();
    /// <summary>
    /// An empty value means no earlier tick, so the first tick never counts as a bomb state change.
    /// </summary>
    private string _bombState = "";
    private string _lastOwner = "";
    private (string Map, int Round)? _context;
    private int? _previousAlive;
    private double? _lastKill, _lastBomb, _lastPlant, _lastUtility, _lastSwitch, _lastCommit;

    internal static double N(IReadOnlyDictionary<string, object?>? row, string key)
        => row != null && row.TryGetValue(key, out var v) && v != null
            ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0.0;

    internal static string S(IReadOnlyDictionary<string, object?>? row, string key)
        => row?.GetValueOrDefault(key)?.ToString() ?? "";

    /// <summary>
    /// A time that was never set reports now + 1, and a recorded time later than now clamps to 0;
    /// last 12.0 and now 13.5 give 1.5.
    /// </summary>
    private static double Since(double? value, double now)
        => value is null ? now + 1.0 : Math.Max(0.0, now - value.Value);

    /// <summary>
    /// The window is inclusive, so with now 10 an entry at 8.0 falls inside a 2 s window.
    /// </summary>
    private static IEnumerable<double> Recent(History h, string key, double now, double window)
        => h.Get(key).Where(v => now - v.T <= window).Select(v => v.V);

    /// <summary>
    /// Sums the stored values, not the entries, so one tick with two kills counts as 2.
    /// </summary>
    private static double Count(History h, string key, double now, double window)
        => Recent(h, key, now, window).Sum();

    private History State(string id)
        => _states.TryGetValue(id, out var s) ? s : _states[id] = new History();

    /// <summary>
    /// Called from Build when the map or round changes; Build then stores the new context.
    /// </summary>
    public void Reset()
    {
        _states.Clear();
        _ammunition.Clear();
        _grenades.Clear();
        _events.Values.Clear();
        _context = null;
        _bombState = _lastOwner = "";
        _previousAlive = null;
        _lastKill = _lastBomb = _lastPlant = _lastUtility = _lastSwitch = _lastCommit = null;
    }

    public DirectorFeatureFrame Build(
        PairFeatureFrame pairs,
        IReadOnlyDictionary<string, Dictionary<string, object?>> scores,
        string? owner,
        double timeOnAir)
    {
        var g = pairs.Game;
        var now = g.Timestamp;
        // The context starts null, so the very first call also resets.
        if (_context != (g.Map, g.Round))
        {
            Reset();
            _context = (g.Map, g.Round);
        }
        var alive = g.Players.Where(p => p.Health > 0).ToArray();
        // On the first tick the previous count defaults to the current one, which gives 0; rises
        // in the count clamp to 0. Going from 5 alive to 3 gives 2 kills.
        var kills = Math.Max(0, (_previousAlive ?? alive.Length) - alive.Length);
        if (kills > 0) { _lastKill = now; _events.Get("kills").Add((now, kills)); }
        var bombChanged = _bombState.Length > 0 && _bombState != g.BombState;
        if (bombChanged) _lastBomb = now;
        // Set only on entering planted or defusing from another state, so planted then defusing
        // keeps the original plant time.
        if (g.BombState is "planted" or "defusing" && _bombState is not ("planted" or "defusing"))
            _lastPlant = now;
        var newGrenades = 0;
        var gren = GameJson.P(g.Raw, "grenades");
        // Only object-valued entries count, and a grenade name already in the set is skipped.
        if (gren.ValueKind == JsonValueKind.Object)
            foreach (var prop in gren.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.Object && _grenades.Add(prop.Name)) newGrenades++;
        if (newGrenades > 0) { _lastUtility = now; _events.Get("utility").Add((now, newGrenades)); }
        if (!string.IsNullOrEmpty(owner))
        {
            // A null or empty owner leaves the last owner as it was, and the first owner seen is
            // not a switch.
            if (_lastOwner.Length > 0 && _lastOwner != owner)
            { _lastSwitch = now; _events.Get("switches").Add((now, 1)); }
            _lastOwner = owner;
        }
        // Keeps 10 s of events; the windows read below are at most 5 s.
        foreach (var values in _events.Values.Values) values.RemoveAll(v => now - v.T > 10.0);

        var inventory = alive.ToDictionary(p => p.Id, p => Inventory(p.Raw));

        // Ammunition, shot inference and positional shot target.
        var shotsAt = new Dictionary<string, int>();
        var lastShot = new Dictionary<string, string>();
        var angles = new Dictionary<string, double>();
        var shotsReceived = new Dictionary<string, int>();
        foreach (var p in alive)
        {
            var inv = inventory[p.Id];
            var weapon = S(inv, "active_weapon_name");
            var ammo = (int)N(inv, "active_ammo");
            // Shots are the drop in clip on the same weapon. A weapon change, the first sight of a
            // player or a clip of -1 gives 0, and a reload clamps to 0; 30 then 27 gives 3.
            shotsAt[p.Id] = _ammunition.TryGetValue(p.Id, out var before)
                && before.Weapon == weapon && ammo >= 0 ? Math.Max(0, before.Ammo - ammo) : 0;
            _ammunition[p.Id] = (weapon, ammo);
            // A target is only sought when shots were fired and the yaw is known.
            if (shotsAt[p.Id] == 0 || p.Yaw is null) continue;
            // Angular offset between the shooter's yaw and the bearing to the enemy, folded into
            // 0..180. For bearing 0 and yaw 350: (0 - 350 + 180) % 360 = -170, plus 360 gives 190,
            // and |190 - 180| = 10.
            double Angle(LivePlayer enemy)
            {
                var a = Math.Atan2(enemy.Position.Y - p.Position.Y, enemy.Position.X - p.Position.X) * 180.0 / Math.PI;
                var d = (a - p.Yaw.Value + 180.0) % 360.0; if (d < 0) d += 360.0;
                return Math.Abs(d - 180.0);
            }
            // The enemy closest to the aim line wins; with no alive enemy the result is null.
            var best = alive.Where(e => e.Team != p.Team).MinBy(Angle);
            // The target must lie inside the weapon's cone, so a pistol shot 9° off aim has no
            // target.
            if (best is null || Angle(best) > ShotCone(weapon)) continue;
            lastShot[p.Id] = best.Id; angles[p.Id] = Angle(best);
            // Sums across shooters, so two players firing at the same enemy add up.
            shotsReceived[best.Id] = shotsReceived.GetValueOrDefault(best.Id) + shotsAt[p.Id];
        }

        // The bomb carrier holds the C4; fall back to the bomb's reported
        // player when no alive player holds it.
        var bomb = GameJson.P(g.Raw, "bomb");
        var bombPosition = GameJson.Vector(GameJson.P(bomb, "position"));
        // A C4 held in an alive player's inventory takes precedence over the bomb's reported
        // player field.
        var bombCarrier = alive.FirstOrDefault(p => N(inventory[p.Id], "has_c4") != 0)?.Id
            ?? GameJson.S(GameJson.P(bomb, "player"));
        var aliveCt = alive.Count(p => p.Team == "CT");
        var aliveT = alive.Count(p => p.Team == "T");
        var currentOwner = alive.FirstOrDefault(p => p.Id == owner);
        var ownerScore = scores.GetValueOrDefault(owner ?? "");
        // Highest sum of horizon scores among alive players, 0 when nobody is alive; rows within
        // 1e-6 of it count as leaders.
        var maxScore = alive.Select(p => HorizonRuntime.Horizons.Sum(h
            => N(scores.GetValueOrDefault(p.Id), h + "s"))).DefaultIfEmpty(0.0).Max();
        var rows = new List<Dictionary<string, object?>>();
        foreach (var p in alive)
        {
            var row0 = scores.GetValueOrDefault(p.Id);
            var state = State(p.Id);
            // Players without a tile get -1 in every tile field.
            var tile = pairs.Tiles.GetValueOrDefault(p.Id, new MapTile(-1, -1, -1, -1));
            var row = new Dictionary<string, object?>(inventory[p.Id])
            {
                ["player_id"] = p.Id,
                ["name"] = p.Name,
                ["slot"] = p.Slot,
                ["team"] = p.Team,
                ["timestamp_s"] = now,
                ["game_time"] = now,
                ["round"] = g.Round,
                ["round_time_elapsed"] = g.TimeRemaining != 0 ? Math.Max(0.0, 115.0 - g.TimeRemaining) : 0.0,
                ["round_time_remaining"] = g.TimeRemaining,
                ["ct_score"] = GameJson.N(GameJson.P(GameJson.P(GameJson.P(g.Raw, "map"), "team_ct"), "score")),
                ["t_score"] = GameJson.N(GameJson.P(GameJson.P(GameJson.P(g.Raw, "map"), "team_t"), "score")),
                ["alive_ct"] = aliveCt,
                ["alive_t"] = aliveT,
                ["bomb_x"] = bombPosition.X,
                ["bomb_y"] = bombPosition.Y,
                ["bomb_z"] = bombPosition.Z,
                ["alive"] = 1,
                ["x"] = p.Position.X,
                ["y"] = p.Position.Y,
                ["z"] = p.Position.Z,
                ["yaw"] = p.Yaw ?? 0.0,
                ["speed"] = pairs.Motion.GetValueOrDefault(p.Id)?.Speed ?? 0.0,
                ["hp"] = p.Health,
                ["tile_id"] = tile.Id,
                ["tile_x"] = tile.X,
                ["tile_y"] = tile.Y,
                ["tile_floor"] = tile.Floor,
                ["map_tile_key"] = g.Map + ":" + tile.Id,
                ["armor_value"] = p.Armor,
                ["has_helmet"] = p.Helmet,
                ["has_defuser"] = p.Defuser,
                ["is_blind"] = p.Blind,
                ["flash_duration"] = p.FlashDuration,
                ["distance_to_bomb"] = bombPosition == default
                    ? 0d : Math.Sqrt(Math.Pow(p.Position.X - bombPosition.X, 2)
                        + Math.Pow(p.Position.Y - bombPosition.Y, 2)
                        + Math.Pow(p.Position.Z - bombPosition.Z, 2)),
                ["shot_at_player_now"] = lastShot.ContainsKey(p.Id),
                ["shots_at_player_now"] = lastShot.ContainsKey(p.Id) ? shotsAt[p.Id] : 0,
                ["shot_target_angle_deg"] = angles.GetValueOrDefault(p.Id),
                ["shot_target_is_top_enemy_0_8"] = lastShot.GetValueOrDefault(p.Id) == S(row0, "top_enemy_id_0_8s"),
                ["is_current_shot_target"] = shotsReceived.GetValueOrDefault(p.Id) > 0,
                ["shots_received_now"] = shotsReceived.GetValueOrDefault(p.Id),
                ["is_ct"] = p.Team == "CT",
                ["is_bomb_carrier"] = p.Id == bombCarrier,
                ["same_team_alive"] = p.Team == "CT" ? aliveCt : aliveT,
                ["enemy_alive"] = p.Team == "CT" ? aliveT : aliveCt,
                ["is_prev_owner"] = p.Id == owner,
                ["prev_owner_alive"] = currentOwner != null,
                ["prev_owner_same_team"] = currentOwner?.Team == p.Team,
                ["time_on_air_current_owner_s"] = timeOnAir,
                ["time_since_last_switch_s"] = Since(_lastSwitch, now),
                ["switch_count_last_2s"] = Count(_events, "switches", now, 2.0),
                ["switch_count_last_5s"] = Count(_events, "switches", now, 5.0),
                ["time_since_last_kill_s"] = Since(_lastKill, now),
                ["kills_last_2s"] = Count(_events, "kills", now, 2.0),
                ["kills_last_5s"] = Count(_events, "kills", now, 5.0),
                ["bomb_state_changed_now"] = bombChanged,
                ["time_since_last_bomb_state_change_s"] = Since(_lastBomb, now),
                ["bomb_planted_age_s"] = g.BombState is "planted" or "defusing" ? Since(_lastPlant, now) : 0.0,
                ["utility_throw_count_now"] = newGrenades,
                ["time_since_last_utility_throw_s"] = Since(_lastUtility, now),
                ["utility_throws_last_2s"] = Count(_events, "utility", now, 2.0),
                ["utility_throws_last_5s"] = Count(_events, "utility", now, 5.0),
                ["candidate_count"] = alive.Length,
                ["map_name"] = g.Map,
                ["phase"] = GameJson.S(GameJson.P(GameJson.P(g.Raw, "round"), "phase"),
                    GameJson.S(GameJson.P(GameJson.P(g.Raw, "map"), "phase"))),
                ["bomb_state"] = g.BombState,
                ["bomb_site"] = GameJson.S(GameJson.P(bomb, "site")),
                ["weapon_bucket"] = PairFeatureBuilder.WeaponBucket(p.Weapon),
                ["active_weapon_bucket"] = PairFeatureBuilder.WeaponBucket(S(inventory[p.Id], "active_weapon_name"))
            };
            // Lag/delta and score-history features, from the builder's own
            // prior-tick accumulation.
            foreach (var h in HorizonRuntime.Horizons)
            {
                // Scores are read from the incoming row with an "s" suffix and written to the
                // output row without it.
                var score = N(row0, h + "s");
                var pair = N(row0, "top_pair_score_" + h + "s");
                var enemy = S(row0, "top_enemy_id_" + h + "s");
                row["score_" + h] = score;
                row["top_enemy_id_" + h] = enemy;
                foreach (var prefix in new[] { "top_pair_score_", "second_pair_score_", "top_pair_share_" })
                    row[prefix + h] = N(row0, prefix + h + "s");
                row["top_pair_gap_" + h] = pair - N(row0, "second_pair_score_" + h + "s");
                row["candidate_vs_prev_owner_score_gap_" + h] = score - N(ownerScore, h + "s");
                // The newest committed score sits last, so lag[^1] is the previous commit; with
                // fewer than n entries the lag is 0.
                var lag = state.Lags.GetValueOrDefault(h) ?? [];
                foreach (var n in new[] { 1, 4, 8 })
                    row[$"score_{h}_lag{n}"] = lag.Count >= n ? lag[^n] : 0;
                foreach (var n in new[] { 1, 4 })
                    row[$"score_{h}_delta_lag{n}"] = score - N(row, $"score_{h}_lag{n}");
                foreach (var n in new[] { 1, 2, 5 })
                    row[$"score_{h}_mean_{n}s"] = Recent(state, "score_" + h, now, n).Append(score).Average();
                row["top_pair_score_" + h + "_mean_2s"] = Recent(state, "pair_" + h, now, 2.0).Append(pair).Average();
                row["top_pair_score_" + h + "_max_5s"] = Recent(state, "pair_" + h, now, 5.0).Append(pair).Max();
                // 1 when the top enemy equals the one from the last commit for this horizon; an
                // empty enemy id always gives 0.
                var same = enemy.Length > 0 && state.Enemies.GetValueOrDefault(h) == enemy ? 1 : 0;
                row["same_top_enemy_as_prev_tick_" + h] = same;
                // Committed 1/0 flags in the window plus the current tick's flag.
                row["same_top_enemy_count_2s_" + h] = Count(state, "enemy_" + h, now, 2.0) + same;
            }
            row["score_sum"] = HorizonRuntime.Horizons.Sum(h => N(row, "score_" + h));
            row["score_mean"] = N(row, "score_sum") / 3.0;
            foreach (var n in new[] { 2, 5 })
                row[$"candidate_top1_count_{n}s"] = Count(state, "leader", now, n)
                    + (N(row, "score_sum") >= maxScore - 1e-6 ? 1 : 0);
            foreach (var n in new[] { 5, 10 })
                row[$"candidate_owned_count_{n}s"] = Count(state, "owner", now, n);
            row["candidate_time_since_last_owned_s"] = Since(state.LastOwned, now);
            // Adds this tick's shots because Commit has not recorded them yet.
            row["shots_at_player_last_500ms"] = Count(state, "shot", now, 0.5) + shotsAt[p.Id];
            row["time_since_last_shot_at_player_s"] = shotsAt[p.Id] > 0 ? 0.0
                : Since(state.LastShot, now);
            // Same pattern for shots received: the committed window plus the current count.
            row["being_shot_at_last_500ms"] = Count(state, "targeted", now, 0.5)
                + shotsReceived.GetValueOrDefault(p.Id);
            row["time_since_last_being_shot_at_s"] =
                shotsReceived.GetValueOrDefault(p.Id) > 0 ? 0.0
                : Since(state.LastTargeted, now);
            rows.Add(row);
        }
        // Stored only after every row is built, so the kill count compares to the previous tick.
        _previousAlive = alive.Length;
        _bombState = g.BombState;
        return new DirectorFeatureFrame(rows, kills, bombCarrier);
    }

    /// <summary>Commit score history after the model decision; capped
    /// histories, 10s windows.</summary>
    public void Commit(IReadOnlyList<Dictionary<string, object?>> rows, string? owner)
    {
        // With no rows nothing is recorded and the commit clock does not move.
        if (rows.Count == 0) return;
        var now = N(rows[0], "timestamp_s");
        var maxScore = rows.Max(r => N(r, "score_sum"));
        // Score, lag, leader and owner history is written at most once per 0.12 s: commits at
        // 10.00, 10.05 and 10.13 record the first and third.
        var committed = _lastCommit is null || now - _lastCommit.Value >= 0.12;
        foreach (var row in rows)
        {
            var state = State(S(row, "player_id"));
            // Pruning runs on every call, even when the throttle skips recording.
            foreach (var values in state.Values.Values) values.RemoveAll(p => now - p.T > 10.0);
            foreach (var h in HorizonRuntime.Horizons)
            {
                if (!committed) continue;
                var score = N(row, "score_" + h);
                var enemy = S(row, "top_enemy_id_" + h);
                if (!state.Lags.TryGetValue(h, out var lag)) state.Lags[h] = lag = [];
                lag.Add(score);
                // Eight entries are kept to serve the 1, 4 and 8 tick lags.
                if (lag.Count > 8) lag.RemoveAt(0);
                state.Get("score_" + h).Add((now, score));
                state.Get("pair_" + h).Add((now, N(row, "top_pair_score_" + h)));
                // The flag is computed before Enemies is overwritten, so it compares with the
                // previous commit.
                state.Get("enemy_" + h).Add((now, enemy.Length > 0 && state.Enemies.GetValueOrDefault(h) == enemy ? 1 : 0));
                state.Enemies[h] = enemy;
            }
            var isOwner = S(row, "player_id") == owner;
            if (committed)
            {
                // The leader is judged only among the rows passed in.
                state.Get("leader").Add((now, N(row, "score_sum") >= maxScore - 1e-6 ? 1 : 0));
                state.Get("owner").Add((now, isOwner ? 1 : 0));
            }
            var fired = N(row, "shots_at_player_now");
            var hit = N(row, "shots_received_now");
            // Shots are recorded on every call, outside the throttle, so the 500 ms windows see
            // every tick.
            if (fired > 0) { state.Get("shot").Add((now, fired)); state.LastShot = now; }
            if (hit > 0) { state.Get("targeted").Add((now, hit)); state.LastTargeted = now; }
            // Ownership time also ignores the throttle.
            if (isOwner) state.LastOwned = now;
        }
        if (committed) _lastCommit = now;
    }

    /// <summary>
    /// Flattens a player's weapon list into counts and active-weapon fields; defaults hold when no
    /// weapon is marked active.
    /// </summary>
    private static Dictionary<string, object?> Inventory(JsonElement player)
    {
        var row = new Dictionary<string, object?>
        {
            ["active_weapon_name"] = "unknown",
            ["active_utility_bucket"] = "",
            ["active_ammo"] = -1,
            ["has_c4"] = 0
        };
        string[] buckets = ["smoke", "flash", "molotov", "he", "decoy"];
        foreach (var b in buckets) row[b + "_count"] = 0;
        foreach (var weapon in GameJson.Values(GameJson.P(player, "weapons")))
        {
            // Lowercases and strips "weapon_" so names like "weapon_flashbang" reach the bucket
            // match as "flashbang".
            var name = GameJson.S(GameJson.P(weapon, "name", "weapon_name")).ToLowerInvariant().Replace("weapon_", "");
            var bucket = name switch
            {
                "smokegrenade" => "smoke", "flashbang" => "flash",
                "molotov" or "incgrenade" => "molotov", "hegrenade" => "he", "decoy" => "decoy", _ => ""
            };
            if (name == "c4") row["has_c4"] = 1;
            // Each entry adds its reserve, at least 1; two flashbang entries with reserve 1 give a
            // count of 2.
            if (bucket.Length > 0) row[bucket + "_count"] =
                N(row, bucket + "_count") + Math.Max(1.0, GameJson.N(GameJson.P(weapon, "ammo_reserve"), 1));
            // When several weapons report active, the last one in the list wins.
            if (GameJson.S(GameJson.P(weapon, "state")).ToLowerInvariant() == "active")
            {
                row["active_weapon_name"] = name;
                row["active_utility_bucket"] = bucket;
                row["active_ammo"] = (int)GameJson.N(GameJson.P(weapon, "ammo_clip"), -1);
            }
        }
        row["total_utility_count"] = buckets.Sum(u => N(row, u + "_count"));
        row["is_holding_utility"] = S(row, "active_utility_bucket").Length > 0;
        return row;
    }

    /// <summary>
    /// Allowed aim error in degrees for attributing a shot: 3 for snipers, 12 for shotguns, 8 for
    /// pistols and 6 otherwise, matched after WeaponBucket normalises the name.
    /// </summary>
    private static double ShotCone(string weapon) => PairFeatureBuilder.WeaponBucket(weapon) switch
    {
        "scar20" or "ssg08" or "g3sg1" or "awp" => 3,
        "xm1014" or "sawed_off" or "nova" or "mag7" or "sawedoff" => 12,
        "deagle" or "glock" or "cz75a" or "tec_9" or "ct_pistol" or "fiveseven"
            or "p250" or "tec9" or "revolver" or "five_seven" or "desert_eagle" => 8,
        _ => 6
    };
}
