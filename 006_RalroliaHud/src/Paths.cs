/*
 * Turns world positions into tile ids, looks up visibility between tiles, and derives walk
 * features from a step-bounded search over a walk graph. The constructor loads metadata JSON and
 * numpy arrays through IArtifacts, then checks their shapes. Tile produces the ids that index the
 * visibility matrix and the tile-to-walk mapping. Walk combines Reachable and Visibility. Both
 * memoize results in caches that are emptied once they pass 20000 entries.
 */
namespace Ralrolia.Hud;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.IO;

public readonly record struct WorldPosition(double X, double Y, double Z);
public readonly record struct MapTile(int X, int Y, int Floor, int Id);
public readonly record struct WalkFeatures(int BestOneStep, int BestThreeSteps, int StepsAdvantage);

public sealed class MapGeometry
{
    readonly int tiles;
    readonly double minX, minY, dx, dy;
    readonly double[] thresholds, floors;
    readonly NumpyArray los, tileToWalk, offsets, neighbors, walkTiles;
    readonly Dictionary<(int, int), WalkFeatures> pairCache = new();
    readonly Dictionary<(int, int), Dictionary<int, int>> walkCache = new();

    public MapGeometry(IArtifacts artifacts, string root)
    {
        var meta = artifacts.Json($"{root}/meta.json");
        tiles = meta["ntiles"]!.GetValue<int>();
        minX = meta["bounds"]!["min_x"]!.GetValue<double>();
        minY = meta["bounds"]!["min_y"]!.GetValue<double>();
        dx = meta["tile_dx"]!.GetValue<double>();
        dy = meta["tile_dy"]!.GetValue<double>();
        floors = meta["z_levels"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
        thresholds = meta["floor_thresholds"]?.AsArray().Select(v => v!.GetValue<double>()).ToArray() ?? [];
        // Takes the array named "M" if present; otherwise Single throws unless the archive holds
        // exactly one array.
        var losArrays = NumpyArray.Unzip(artifacts.Read($"{root}/los.npz", 128L << 20), 256L << 20);
        los = losArrays.TryGetValue("M", out var matrix) ? matrix : losArrays.Values.Single();
        tileToWalk = new(artifacts.Read($"{root}/tile_to_walk_idx.npy", 128L << 20));
        var graph = NumpyArray.Unzip(artifacts.Read($"{root}/walk_graph.npz", 128L << 20), 256L << 20);
        (offsets, neighbors, walkTiles) =
            (graph["indptr"], graph["indices"], graph["tile_ids"]);

        // The visibility matrix must be square with side tiles*tiles*floors, matching the id
        // formula in Tile; checked throws OverflowException if that product overflows.
        if (tiles <= 0 || dx <= 0 || dy <= 0 || floors.Length == 0 ||
            los.Shape.Count != 2 || los.Shape[0] != los.Shape[1] || los.Shape[0] != checked(tiles * tiles * floors.Length) ||
            offsets.Length != walkTiles.Length + 1)
            throw new InvalidDataException("Invalid map geometry dimensions.");
        // The offsets must be nondecreasing and inside the neighbor array, and each neighbor a
        // valid walk index, so Reachable can index without further checks.
        for (var i = 0; i < offsets.Length; i++)
            if (offsets[i] < 0 || offsets[i] > neighbors.Length || (i > 0 && offsets[i] < offsets[i - 1]))
                throw new InvalidDataException("Invalid walk graph offsets.");
        for (var i = 0; i < neighbors.Length; i++)
            if (neighbors[i] < 0 || neighbors[i] >= walkTiles.Length)
                throw new InvalidDataException("Invalid walk neighbor.");
    }

    public MapTile Tile(WorldPosition p)
    {
        if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
            throw new ArgumentException("Nonfinite position.");
        // Worked example: minX=0, dx=2, X=5 gives floor(2.5)=2; positions outside the bounds clamp
        // to the edge tiles.
        var x = (int)Math.Clamp(Math.Floor((p.X - minX) / dx), 0, tiles - 1);
        var y = (int)Math.Clamp(Math.Floor((p.Y - minY) / dy), 0, tiles - 1);
        // With thresholds, the floor is how many leading thresholds Z exceeds; otherwise it is the
        // nearest z level, with ties going to the lowest index.
        var floor = thresholds.Length > 0
            ? thresholds.TakeWhile(t => p.Z > t).Count()
            : Enumerable.Range(0, floors.Length).MinBy(i => Math.Abs(p.Z - floors[i]));
        // Worked example: tiles=10, floor 1, y=3, x=2 gives 100+30+2=132.
        return new(x, y, floor, floor * tiles * tiles + y * tiles + x);
    }

    public int Visibility(int from, int to)
    {
        // The uint casts make negative indices fail the same bound check.
        if ((uint)from >= (uint)los.Shape[0] || (uint)to >= (uint)los.Shape[1]) throw new ArgumentOutOfRangeException(nameof(from));
        return (int)los[from * los.Shape[1] + to];
    }

    Dictionary<int, int> Reachable(int tile, int steps)
    {
        if (walkCache.TryGetValue((tile, steps), out var cached)) return cached;
        // A tile with no walk node reaches only itself; this result is not cached.
        if ((uint)tile >= (uint)tileToWalk.Length || tileToWalk[tile] < 0) return new() { [tile] = 0 };
        var start = (int)tileToWalk[tile];
        var distances = new Dictionary<int, int> { [start] = 0 };
        var queue = new Queue<int>();
        queue.Enqueue(start);
        while (queue.TryDequeue(out var node))
        {
            var distance = distances[node];
            // Breadth-first order with unit steps means TryAdd keeps each node's shortest
            // distance.
            if (distance >= steps) continue;
            for (var k = (int)offsets[node]; k < offsets[node + 1]; k++)
                if (distances.TryAdd((int)neighbors[k], distance + 1)) queue.Enqueue((int)neighbors[k]);
        }
        var result = distances.ToDictionary(v => (int)walkTiles[v.Key], v => v.Value);
        if (walkCache.Count > 20000) walkCache.Clear();
        walkCache[(tile, steps)] = result;
        return result;
    }

    public WalkFeatures Walk(int from, int to)
    {
        if (pairCache.TryGetValue((from, to), out var cached)) return cached;
        // e and d start at 4, one more than the largest distance a three-step search can return.
        var one = 0; var three = 0; var e = 4; var d = 4;
        foreach (var a in Reachable(from, 1)) foreach (var b in Reachable(to, 1)) one = Math.Max(one, Visibility(a.Key, b.Key));
        foreach (var a in Reachable(from, 3)) foreach (var b in Reachable(to, 3))
        {
            var visibility = Visibility(a.Key, b.Key);
            three = Math.Max(three, visibility);
            // e and d are minimized separately over all visible pairs. Worked example: visible
            // pairs at distances (2,0) and (1,3) give e=1, d=0, so the advantage is -1.
            if (visibility > 0) { e = Math.Min(e, a.Value); d = Math.Min(d, b.Value); }
        }
        var result = new WalkFeatures(one, three, three > 0 ? d - e : 0);
        if (pairCache.Count > 20000) pairCache.Clear();
        pairCache[(from, to)] = result;
        return result;
    }
}
