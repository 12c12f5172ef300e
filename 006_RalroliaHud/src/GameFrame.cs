/*
 * Turns one game-state JSON snapshot into a read-only frame: the state is cloned, then map, round,
 * bomb state and countdown are read, each `allplayers` entry becomes a `LivePlayer`, and positions
 * of smoke grenades judged as deployed are collected. The `GameJson` helpers keep every lookup
 * tolerant, so missing or null keys give fallback values instead of exceptions, and vectors are
 * read from "x,y,z" strings, arrays or x/y/z objects.
 */
using System.Text.Json;
namespace Ralrolia.Hud;
public sealed class GameFrame {
    public JsonElement Raw { get; }
    public double Timestamp { get; }
    public string Map { get; }
    public int Round { get; }
    public string BombState { get; }
    public double TimeRemaining { get; }
    public IReadOnlyList<LivePlayer> Players { get; }
    public IReadOnlyList<WorldPosition> Smokes { get; }
    public GameFrame(GameSnapshot snapshot) {
        // Cloning detaches the element from the snapshot's `JsonDocument`, so `Raw` and every
        // `LivePlayer.Raw` stay usable after that document is disposed.
        Raw = snapshot.State.Clone();
        // Without `last_update`, the capture time in milliseconds is turned into seconds, e.g.
        // 1500 ms gives 1.5.
        Timestamp = Raw.P("last_update").N(snapshot.CapturedAt.ToUnixTimeMilliseconds() / 1000d);
        // Map name falls back to the map mode, then to an empty string.
        Map = Raw.P("map").P("name").S(Raw.P("map").P("mode").S("")).Trim();
        Round = (int)Raw.P("map").P("round").N();
        BombState = Raw.P("bomb").P("state").S("unknown").ToLowerInvariant();
        TimeRemaining = Raw.P("phase_countdowns").P("phase_ends_in").N();
        var players = new List<LivePlayer>();
        if (Raw.P("allplayers") is { ValueKind: JsonValueKind.Object } p)
            foreach (var kv in p.EnumerateObject()) {
                var player = kv.Value; var state = player.P("state");
                var team = player.P("team").S(player.P("side").S("")).ToUpperInvariant();
                // Team is reduced to "CT", "T" or empty, e.g. "TERRORIST" gives "T".
                team = team.StartsWith("CT") ? "CT" : team.StartsWith('T') ? "T" : "";
                var f = player.P("forward"); var forward = f.Vector();
                // Yaw is the forward vector's angle in degrees, e.g. forward (0,1,0) gives 90, and
                // it stays null when `forward` is absent.
                double? yaw = f.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : Math.Atan2(forward.Y, forward.X) * 180d / Math.PI;
                // With no active weapon this is a default element, so the weapon name below
                // becomes "unknown".
                var weapon = player.P("weapons").Values().ToArray().FirstOrDefault(w => w.P("state").S() == "active");
                // Health falls back to `hp`, the slot is null when absent, and "weapon_ak47"
                // becomes "ak47".
                players.Add(new LivePlayer(kv.Name, player.P("name").S(kv.Name), team, player.P("observer_slot").ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : (int)player.P("observer_slot").N(), (int)state.P("health").N(player.P("hp").N()), player.P("position", "pos").Vector(), yaw, weapon.P("name", "weapon_name").S("unknown").Replace("weapon_", ""), state.P("flashed").B() || state.P("is_blind").B(), state.P("flash_duration").N(), (int)state.P("armor").N(), state.P("helmet").B(), state.P("defusekit").B(), player));
            }
        Players = players;
        var smokes = new List<WorldPosition>();
        foreach (var g in Raw.P("grenades", "allgrenades").Values()) {
            if (g.P("type", "grenade_type").S("").Trim().ToLowerInvariant() != "smoke") continue;
            var v = g.P("velocity").Vector(); var et = g.P("effecttime");
            // With `effecttime` present, a smoke counts once it exceeds 0.05. Otherwise it needs
            // lifetime over 1 and speeds under 5, e.g. velocity (3,4,0) has horizontal speed 5 and
            // is skipped.
            if (et.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? g.P("lifetime").N() > 1 && Math.Sqrt(v.X * v.X + v.Y * v.Y) < 5 && Math.Abs(v.Z) < 5 : et.N() > .05) smokes.Add(g.P("position", "pos").Vector());
        }
        Smokes = smokes;
    }
}
/// <summary>
/// `P` tries the fallback key once at the same level, else returns an Undefined element. `N` parses
/// via the string form and gives the fallback for non-finite values. `Vector` needs exactly three
/// parts, so "1,2" gives the default position.
/// </summary>
internal static class GameJson { public static JsonElement P(this JsonElement e, string key, string? fallback=null)=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out var v)&&v.ValueKind!=JsonValueKind.Null?v:fallback is null?default:e.P(fallback); public static string S(this JsonElement e,string fallback="")=>e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null?fallback:e.ToString(); public static double N(this JsonElement e,double fallback=0)=>double.TryParse(e.S(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var result)&&double.IsFinite(result)?result:fallback; public static bool B(this JsonElement e)=>e.ValueKind==JsonValueKind.True||e.N()!=0; public static IEnumerable<JsonElement> Values(this JsonElement e)=>e.ValueKind==JsonValueKind.Object?e.EnumerateObject().Select(p=>p.Value):e.ValueKind==JsonValueKind.Array?e.EnumerateArray():Array.Empty<JsonElement>(); public static WorldPosition Vector(this JsonElement e)=>(e.ValueKind==JsonValueKind.String?e.GetString()!.Split(',').Select(v=>double.TryParse(v,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var n)&&double.IsFinite(n)?n:0).ToArray():e.ValueKind==JsonValueKind.Array?e.EnumerateArray().Select(v=>v.N()).ToArray():[e.P("x").N(),e.P("y").N(),e.P("z").N()]) is [var x,var y,var z]?new WorldPosition(x,y,z):default; }
