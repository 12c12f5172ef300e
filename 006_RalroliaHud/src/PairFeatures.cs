/*
 * Turns a stream of game frames into feature rows, one dictionary for each living player paired
 * with each living opponent, holding distance, visibility, motion, equipment and round-state
 * values. Build keeps state between calls: smoothed motion per player id and the last five rows
 * per ordered pair. Both are cleared whenever the map or round changes. Each row also carries lag
 * copies of selected features, taken only from earlier calls for the same pair, so frames should
 * arrive in time order.
 */
namespace Ralrolia.Hud;

/// <summary>
/// Result of one Build call: the input frame, the pair rows, the tile found for each player that
/// appears in a pair, and the smoothed motion of every player in the frame.
/// </summary>
public sealed record PairFeatureFrame(
    GameFrame Game,
    IReadOnlyList<Dictionary<string, object>> Rows,
    IReadOnlyDictionary<string, MapTile> Tiles,
    IReadOnlyDictionary<string, PlayerMotion> Motion);

/// <summary>Online feature builder, including causal five-step lag features.</summary>
public sealed class PairFeatureBuilder
{
    /// <summary>
    /// Also nulls the context, so the next Build treats its frame as a new map and round.
    /// </summary>
    public void Reset()
    {
        context = null;
        previous.Clear();
        history.Clear();
    }

    public PairFeatureFrame Build(GameFrame frame, MapGeometry map)
    {
        // A null context never equals a tuple, so the first call always resets and records the
        // context.
        if (context != (frame.Map, frame.Round)) { Reset(); context = (frame.Map, frame.Round); }
        var motion = new Dictionary<string, PlayerMotion>();
        foreach (var player in frame.Players)
        {
            // A player seen for the first time gets zero velocity and speed, and yaw 0 when none
            // is reported.
            var item = new PlayerMotion(0, 0, 0, player.Yaw ?? 0);
            if (previous.TryGetValue(player.Id, out var old))
            {
                // Clamping to one millisecond avoids division by zero on repeated or backward
                // timestamps; with equal timestamps, a 1-unit move reads as 1000 units per second.
                double dt = Math.Max(frame.Timestamp - old.Timestamp, .001);
                double vx = (player.Position.X - old.Position.X) / dt, vy = (player.Position.Y - old.Position.Y) / dt;
                // Halves the sum of the new estimate and the previous smoothed value, e.g.
                // previous Vx 100 and instantaneous 200 give 150; yaw keeps the last value when
                // missing.
                item = new((vx + old.Motion.Vx) * .5, (vy + old.Motion.Vy) * .5,
                    (Math.Sqrt(vx * vx + vy * vy) + old.Motion.Speed) * .5,
                    player.Yaw ?? old.Motion.Yaw);
            }
            // Stores the raw position but the smoothed motion, so the next velocity is measured
            // from this frame's position.
            previous[player.Id] = new(player.Position, frame.Timestamp, item);
            motion[player.Id] = item;
        }
        var rows = new List<Dictionary<string, object>>();
        // Only players with team exactly "CT" or "T" and positive health form pairs; others still
        // get motion entries.
        var ct = frame.Players.Where(p => p.Team == "CT" && p.Health > 0).ToArray();
        var t = frame.Players.Where(p => p.Team == "T" && p.Health > 0).ToArray();
        var tiles = new Dictionary<string, MapTile>();
        // Pairs are ordered, so each opposing couple yields two rows with separate histories.
        foreach (var self in ct.Concat(t))
        {
            var enemies = self.Team == "CT" ? t : ct;
            foreach (var enemy in enemies)
            {
                var selfTile = map.Tile(self.Position); var enemyTile = map.Tile(enemy.Position);
                tiles[self.Id] = selfTile; tiles[enemy.Id] = enemyTile;
                double dx = enemy.Position.X - self.Position.X, dy = enemy.Position.Y - self.Position.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                // The epsilon makes coincident players give a zero direction instead of NaN.
                double ux = dx / (dist + 1e-9), uy = dy / (dist + 1e-9);
                // Align is the cosine between a velocity and the direction to the enemy; Aim
                // converts yaw degrees to a facing unit vector, so 1 means facing straight at the
                // enemy.
                double Align(PlayerMotion m) => Math.Clamp((m.Vx * ux + m.Vy * uy) / (m.Speed + 1e-6), -1, 1);
                double Aim(PlayerMotion m) => Math.Clamp(Math.Cos(m.Yaw * Math.PI / 180) * ux + Math.Sin(m.Yaw * Math.PI / 180) * uy, -1, 1);
                var sm = motion[self.Id]; var em = motion[enemy.Id];
                var walk = map.Walk(selfTile.Id, enemyTile.Id);
                int visibility = map.Visibility(selfTile.Id, enemyTile.Id);
                // exp_dist_xy is e^-1, about 0.37, at 800 units; approach_speed_rel is positive
                // when the relative velocity points from self toward the enemy.
                var row = new Dictionary<string, object>
                {
                    ["self_steamid"] = self.Id, ["enemy_steamid"] = enemy.Id,
                    ["self_name"] = self.Name, ["enemy_name"] = enemy.Name,
                    ["self_slot"] = self.Slot, ["enemy_slot"] = enemy.Slot,
                    ["self_team"] = self.Team, ["enemy_team"] = enemy.Team,
                    ["self_tile_id3d"] = selfTile.Id, ["enemy_tile_id3d"] = enemyTile.Id,
                    ["self_floor"] = selfTile.Floor, ["enemy_floor"] = enemyTile.Floor,
                    ["los_frac_now"] = visibility, ["los_now"] = visibility >= 1,
                    ["pre_visible"] = walk.BestOneStep > 0,
                    ["los_frac_1hop_best"] = walk.BestOneStep,
                    ["pre_visible_walk3"] = walk.BestThreeSteps > 0,
                    ["los_frac_walk3_best"] = walk.BestThreeSteps,
                    ["walk_steps_advantage_walk3"] = walk.StepsAdvantage,
                    ["dist_xy"] = dist, ["inv_dist_xy"] = 1.0 / (dist + 1e-6),
                    ["exp_dist_xy"] = Math.Exp(-dist / 800.0),
                    ["dist_floor"] = Math.Abs(selfTile.Floor - enemyTile.Floor),
                    ["self_speed"] = sm.Speed, ["enemy_speed"] = em.Speed,
                    ["align_speed_dir"] = Align(sm), ["enemy_align_speed_dir"] = Align(em),
                    ["align_aim_dir"] = Aim(sm), ["enemy_align_aim_dir"] = Aim(em),
                    ["approach_speed_rel"] = (sm.Vx - em.Vx) * ux + (sm.Vy - em.Vy) * uy,
                    ["weapon_bucket"] = WeaponBucket(self.Weapon),
                    ["enemy_weapon_bucket"] = WeaponBucket(enemy.Weapon),
                    ["self_weapon_name"] = self.Weapon, ["enemy_weapon_name"] = enemy.Weapon,
                    ["self_hp"] = self.Health, ["enemy_hp"] = enemy.Health,
                    ["self_armor_value"] = self.Armor, ["enemy_armor_value"] = enemy.Armor,
                    ["self_has_helmet"] = self.Helmet, ["enemy_has_helmet"] = enemy.Helmet,
                    ["self_has_defuser"] = self.Defuser, ["enemy_has_defuser"] = enemy.Defuser,
                    ["is_blind_self"] = self.Blind, ["is_blind_enemy"] = enemy.Blind,
                    ["self_flash_duration"] = self.FlashDuration,
                    ["enemy_flash_duration"] = enemy.FlashDuration,
                    ["is_on_fire_enemy"] = false,
                    ["is_smoked_between"] = SmokeBlocks(self.Position, enemy.Position, frame.Smokes),
                    ["alive_ct"] = ct.Length, ["alive_t"] = t.Length,
                    ["round_time_remaining"] = frame.TimeRemaining,
                    ["is_bomb_planted"] = frame.BombState is "planted" or "defusing" or "defused" or "exploded",
                    ["map_name"] = frame.Map,
                };
                if (!history.TryGetValue((self.Id, enemy.Id), out var lags))
                    history[(self.Id, enemy.Id)] = lags = [];
                // Counts earlier rows only, since the current row is appended afterwards.
                row["history_valid_steps"] = lags.Count;
                row["has_full_history"] = lags.Count >= 5;
                foreach (string name in HistoryFeatures)
                    for (int lag = 1; lag <= 5; lag++)
                        row[$"{name}_lag{lag}"] = lags.Count < lag
                            ? row[name] is bool ? false : 0.0
                            : lags[^lag][name];
                // Appending after the lags are filled keeps a row out of its own lags; the list is
                // capped at five by dropping the oldest.
                lags.Add(row);
                if (lags.Count > 5) lags.RemoveAt(0);
                rows.Add(row);
            }
        }
        return new(frame, rows, tiles, motion);
    }

    /// <summary>
    /// Sixteen names, so every row gets eighty lag columns.
    /// </summary>
    private static readonly string[] HistoryFeatures =
    [
        "los_frac_now","los_now","pre_visible","los_frac_1hop_best","dist_xy",
        "inv_dist_xy","exp_dist_xy","dist_floor","self_speed","enemy_speed",
        "align_speed_dir","enemy_align_speed_dir","align_aim_dir",
        "enemy_align_aim_dir","approach_speed_rel","is_smoked_between",
    ];

    public static bool SmokeBlocks(WorldPosition a, WorldPosition b, IEnumerable<WorldPosition> smokes)
    {
        foreach (var c in smokes)
        {
            // Skips a smoke whose center lies more than 600 units above or below both endpoints.
            if (Math.Max(a.Z, b.Z) < c.Z - 600 || Math.Min(a.Z, b.Z) > c.Z + 600) continue;
            double x = b.X - a.X, y = b.Y - a.Y;
            // Projects the smoke center onto the segment and clamps to its ends; a zero-length
            // segment uses the first point.
            double ratio = x * x + y * y <= 1e-9
                ? 0
                : Math.Clamp(((c.X - a.X) * x + (c.Y - a.Y) * y) / (x * x + y * y), 0, 1);
            double distance = Math.Sqrt(Math.Pow(c.X - (a.X + ratio * x), 2)
                + Math.Pow(c.Y - (a.Y + ratio * y), 2));
            // Example: a at (0,0), b at (1000,0) and a smoke at (500,150) give ratio 0.5 and
            // distance 150, so it blocks.
            if (distance <= 198) return true;
        }
        return false;
    }

    public static string WeaponBucket(string name)
    {
        // Trims and lowercases, then maps known aliases to one bucket; other listed names become
        // bucket names with hyphens turned to underscores, e.g. "Tec-9" gives "tec_9" while "tec9"
        // stays "tec9".
        string normalized = name.Trim().ToLowerInvariant();
        if (normalized.StartsWith("knife") || normalized == "bayonet") return "knife";
        if (normalized is "glock" or "glock-18") return "glock";
        if (normalized is "usp_silencer" or "hkp2000" or "usp-s" or "p2000" or "usp")
            return "ct_pistol";
        if (normalized is "galil" or "galil ar" or "galilar") return "galilar";
        if (normalized is "ak47" or "ak-47") return "ak47";
        if (KnownWeapons.Contains(normalized))
            return normalized.Replace(' ', '_').Replace('-', '_');
        return "unknown";
    }

    /// <summary>
    /// Built by splitting one lowercase string on single spaces.
    /// </summary>
    private static readonly HashSet<string> KnownWeapons =
    [
        ..("tec-9 dual_berettas revolver p250 elite tec9 deagle cz75a desert_eagle " +
        "cz75-auto five-seven fiveseven famas m4a1_s m4a1_silencer m4a1 m4a4 aug sg553 scar20 " +
        "ssg08 g3sg1 awp mp7 p90 mp5sd pp_bizon mac10 mp9 ump45 bizon mac-10 sawed_off " +
        "nova xm1014 sawedoff mag7 m249 negev").Split(' ')
    ];

    /// <summary>
    /// Last raw position, timestamp and smoothed motion per player id, kept until the next reset.
    /// </summary>
    private readonly Dictionary<string, (WorldPosition Position, double Timestamp, PlayerMotion Motion)> previous = [];
    private readonly Dictionary<(string Self, string Enemy), List<Dictionary<string, object>>> history = [];
    /// <summary>
    /// Map and round of the last built frame; null before the first Build.
    /// </summary>
    private (string Map, int Round)? context;
}
