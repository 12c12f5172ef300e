/*
 * Loads one map's camera data from an artifact store, chooses pools of cinematic path ids and
 * builds playable XML for them. The constructor checks the map name and manifest before it reads
 * presets, objectives and the bundled path list. It keeps only paths whose XML file exists, so
 * every later lookup works on that filtered Paths set. Pool, ResolveSite and FarthestSuccessor
 * choose ids from this data. Prepare reads a path's XML and hands it to CinematicPlayer to
 * retarget, chain and rescale it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ralrolia.Hud;

public sealed record CinematicPath(string Id, string Category, double Duration, WorldPosition? Target, WorldPosition? Start);
public sealed record PreparedCinematic(string Id, byte[] Xml, double Duration);

public sealed class CinematicCatalog
{
    private readonly IArtifacts artifacts;
    private readonly string root;
    private readonly JsonNode presets, objectives;

    public IReadOnlyDictionary<string, CinematicPath> Paths { get; }

    public CinematicCatalog(IArtifacts artifacts, string map, string mapRoot = "map_assets_v2")
    {
        // The map name becomes part of every artifact path, so only letters, digits, underscore
        // and hyphen are accepted; a slash or dot is rejected.
        if (!Regex.IsMatch(map, "^[A-Za-z0-9_-]+$")) throw new ArgumentException("Invalid map name.");
        this.artifacts = artifacts;
        root = mapRoot.TrimEnd('/') + "/" + map + "/camera";
        var manifest = artifacts.Json($"{root}/manifest.json");
        if (manifest["map_name"]?.GetValue<string>() != map) throw new InvalidDataException("Camera manifest map mismatch.");
        presets = artifacts.Json($"{root}/presets.json");
        objectives = artifacts.Json($"{mapRoot.TrimEnd('/')}/{map}/objectives.json");
        var bundled = artifacts.Json($"{root}/paths.json");
        var paths = new Dictionary<string, CinematicPath>();
        foreach (var v in bundled["paths"]!.AsArray())
        {
            var id = v!["id"]!.GetValue<string>();
            if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]+$")) throw new InvalidDataException("Invalid camera path identifier.");
            // A listed path with no XML file is skipped without error, so Paths holds only ids
            // that Prepare can read.
            if (!artifacts.Paths.Contains($"{root}/hlae_test/{id}.xml")) continue;
            var d = v["duration_s"]?.GetValue<double>() ?? 0;
            // A missing duration becomes 0 and is rejected here, along with negative, NaN and
            // infinite values.
            if (!double.IsFinite(d) || d <= 0) throw new InvalidDataException("Invalid camera path duration.");
            paths.Add(id, new CinematicPath(id, v["category"]?.GetValue<string>() ?? "other", d,
                Position(v["target_position"]), Position(v["keyframes"]?.AsArray().FirstOrDefault()?["position"])));
        }
        Paths = paths;
    }

    public IReadOnlyList<string> Pool(string category, string? side = null, WorldPosition? target = null, string? site = null)
    {
        var node = category switch
        {
            "warmup" => presets["warmup_tour"],
            "freezetime" => presets["team_showcase"]?[side ?? ""],
            "execute" => presets["execute"],
            _ => null
        };
        // Every category except "objective" returns the flat preset list; an unknown category
        // gives an empty list.
        if (category != "objective") return Ids(node);
        // A site passed in wins over one resolved from the target. With neither, the key is "",
        // which normally matches no preset.
        site ??= target is { } t ? ResolveSite(t) : "";
        var nested = presets["objective"]?[site]?.AsObject()
            .Select(v => Ids(v.Value))
            .ToArray() ?? [];
        // Each child of the site's preset object is one group of ids. A group is scored by the XY
        // squared distance from the first Target found among its paths to the aim. A group with no
        // Target scores infinity. The nearest whole group is returned, not a single id.
        if (target is { } aim && nested.Length > 0)
            return nested.MinBy(ids => ids.Select(id => Paths.GetValueOrDefault(id)?.Target)
                .FirstOrDefault(p => p is not null) is { } first ? Distance2(first, aim) : double.PositiveInfinity)!;
        return nested.SelectMany(g => g).ToArray();
    }

    /// <summary>
    /// Bounds checks are inclusive and use only X and Y. The first matching site wins, its key is
    /// upper-cased, and "" means no match.
    /// </summary>
    public string ResolveSite(WorldPosition target)
    {
        foreach (var site in objectives["sites"]!.AsObject())
        {
            var min = Position(site.Value?["world_bounds"]?["min"]);
            var max = Position(site.Value?["world_bounds"]?["max"]);
            if (min is { } a && max is { } b &&
                target.X >= a.X && target.X <= b.X &&
                target.Y >= a.Y && target.Y <= b.Y) return site.Key.ToUpperInvariant();
        }
        return "";
    }

    public PreparedCinematic Prepare(string id, WorldPosition? target = null,
        string? successor = null, double? switchAt = null, double? targetDuration = null)
    {
        if (!Paths.TryGetValue(id, out _)) throw new KeyNotFoundException("Unknown cinematic.");
        var xml = artifacts.Read($"{root}/hlae_test/{id}.xml", 128L << 20);
        // The aim point is raised by 12 units on Z before retargeting.
        if (target is not null) xml = CinematicPlayer.Retarget(xml, target.Value with { Z = target.Value.Z + 12 });
        var duration = Paths[id].Duration;
        if (successor is not null && switchAt is not null)
        {
            // The successor is prepared with the same target, but not chained or scaled itself.
            // With switchAt 3 and a 5 s successor, the duration becomes 8.
            var next = Prepare(successor, target);
            xml = CinematicPlayer.Chain(xml, next.Xml, switchAt.Value);
            duration = switchAt.Value + next.Duration;
        }
        if (targetDuration is { } d)
        {
            // A target duration overrides any chained total.
            xml = CinematicPlayer.ScaleDuration(xml, d);
            duration = d;
        }
        return new PreparedCinematic(id, xml, duration);
    }

    public string FarthestSuccessor(string id, IEnumerable<string> candidates)
    {
        var values = candidates.Where(p => p != id && Paths.ContainsKey(p)).ToArray();
        if (values.Length == 0) return id;
        // The score is squared 3D distance. A candidate with no Start scores -1, so it is only
        // picked when no candidate has a Start.
        if (Paths[id].Start is not { } origin) return values[0];
        return values.MaxBy(p => Paths[p].Start is { } start ? Distance2(start, origin) + Math.Pow(start.Z - origin.Z, 2) : -1)!;
    }
    public static IReadOnlyList<string> LeastRecent(IEnumerable<string> pool, IReadOnlyList<string> recent)
    {
        // Age is the last index where an id appears in recent, or -1 if it never does. Example:
        // recent [a,b,a] and pool [a,b,c] give ages 2, 1 and -1, so only c is returned. Ties all
        // come back.
        var ranked = pool.Select(id => (id, age: Enumerable.Range(0, recent.Count).Where(i => recent[i] == id).DefaultIfEmpty(-1).Max())).ToArray();
        if (ranked.Length == 0) return [];
        var oldest = ranked.Min(v => v.age);
        return ranked.Where(v => v.age == oldest).Select(v => v.id).ToArray();
    }

    private string[] Ids(JsonNode? node) => node is not JsonArray values ? [] : values.Select(v => v!.GetValue<string>())
        .Where(Paths.ContainsKey).ToArray();
    private static double Distance2(WorldPosition a, WorldPosition b) => Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2);
    /// <summary>
    /// A node that is not an array of exactly three numbers gives null.
    /// </summary>
    private static WorldPosition? Position(JsonNode? node) => node is JsonArray v && v.Count == 3
        ? new WorldPosition(v[0]!.GetValue<double>(), v[1]!.GetValue<double>(), v[2]!.GetValue<double>()) : null;
}
