using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralrolia.Hud;
using Xunit;

namespace Dorvidex.Tests.Ralrolia;

public class FeatureBuilderTests
{
    const string Ct = "76561190000000001", T = "76561190000000002", T2 = "76561190000000003";

    sealed record P(string Id, string Team, double X, int Face = 1, string Weapon = "ak47", int Clip = 30, int Hp = 100, bool C4 = false);

    static GameFrame Frame(double time, int round, params P[] players)
    {
        var all = new JsonObject();
        foreach (var p in players)
        {
            var weapons = new JsonObject { ["weapon_0"] = new JsonObject { ["name"] = "weapon_" + p.Weapon, ["state"] = "active", ["ammo_clip"] = p.Clip } };
            if (p.C4) weapons["weapon_1"] = new JsonObject { ["name"] = "weapon_c4" };
            all[p.Id] = new JsonObject
            {
                ["name"] = "P" + p.Id[^1], ["team"] = p.Team, ["position"] = new JsonArray(p.X, 50, 0),
                ["forward"] = new JsonArray(p.Face, 0, 0), ["state"] = new JsonObject { ["health"] = p.Hp }, ["weapons"] = weapons,
            };
        }
        var state = new JsonObject { ["last_update"] = time, ["map"] = new JsonObject { ["name"] = "de_test", ["round"] = round }, ["allplayers"] = all };
        return new GameFrame(new GameSnapshot(0, DateTimeOffset.UnixEpoch, JsonSerializer.SerializeToElement(state)));
    }

    sealed class MemoryArtifacts(Dictionary<string, byte[]> files) : IArtifacts
    {
        public IReadOnlyList<string> Paths => [.. files.Keys];
        public byte[] Read(string path, long maxBytes = 128L << 20) => files[path];
    }

    static byte[] Npy(long[] values, params int[] shape)
    {
        var header = $"{{'descr': '<i8', 'fortran_order': False, 'shape': ({string.Concat(shape.Select(s => s + ","))}), }}\n";
        var bytes = new List<byte> { 0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y', 1, 0 };
        bytes.AddRange(BitConverter.GetBytes((ushort)header.Length));
        bytes.AddRange(Encoding.ASCII.GetBytes(header));
        foreach (var v in values) bytes.AddRange(BitConverter.GetBytes(v));
        return [.. bytes];
    }

    static byte[] Npz(params (string Name, byte[] Npy)[] arrays)
    {
        var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, npy) in arrays) { using var s = zip.CreateEntry(name + ".npy").Open(); s.Write(npy); }
        return memory.ToArray();
    }

    // A 2x2 grid of 100-unit tiles on one floor (ids 0 1 / 2 3), walkable to its edge neighbours.
    // Only tile 2 sees tile 3 and tile 0 sees tile 3, so the lines of sight are one-way.
    static MapGeometry Map()
    {
        var los = new long[16];
        los[2 * 4 + 3] = los[0 * 4 + 3] = 1;
        return new MapGeometry(new MemoryArtifacts(new()
        {
            ["m/meta.json"] = """{"ntiles":2,"bounds":{"min_x":0,"min_y":0},"tile_dx":100,"tile_dy":100,"z_levels":[0]}"""u8.ToArray(),
            ["m/los.npz"] = Npz(("M", Npy(los, 4, 4))),
            ["m/tile_to_walk_idx.npy"] = Npy([0, 1, 2, 3], 4),
            ["m/walk_graph.npz"] = Npz(("indptr", Npy([0, 2, 4, 6, 8], 5)), ("indices", Npy([1, 2, 0, 3, 0, 3, 1, 2], 8)), ("tile_ids", Npy([0, 1, 2, 3], 4))),
        }), "m");
    }

    [Fact]
    public void PairRowsCarryVisibilityWalkMotionAndLagsWithinARound()
    {
        var map = Map();
        var builder = new PairFeatureBuilder();
        builder.Build(Frame(10, 1, new P(Ct, "CT", 10), new P(T, "TERRORIST", 150, -1)), map);
        var rows = builder.Build(Frame(10.5, 1, new P(Ct, "CT", 50), new P(T, "T", 150, -1)), map).Rows;
        var ct = rows.Single(r => (string)r["self_steamid"] == Ct);
        var t = rows.Single(r => (string)r["self_steamid"] == T);
        Assert.Equal((false, true, 1, 1), ((bool)ct["los_now"], (bool)ct["pre_visible"], (int)ct["los_frac_walk3_best"], (int)ct["walk_steps_advantage_walk3"]));
        Assert.Equal((false, true, 1), ((bool)t["pre_visible"], (bool)t["pre_visible_walk3"], (int)t["walk_steps_advantage_walk3"]));
        // 40 units in 0.5 s is 80/s, smoothed with the first frame's zero to 40.
        Assert.Equal(40, (double)ct["self_speed"], 9);
        Assert.Equal(1, (double)ct["align_speed_dir"], 6);
        Assert.Equal(1, (double)ct["align_aim_dir"], 9);
        Assert.Equal((100d, 140d, 1), ((double)ct["dist_xy"], (double)ct["dist_xy_lag1"], (int)ct["history_valid_steps"]));
        Assert.Equal("ak47", ct["weapon_bucket"]);

        var next = builder.Build(Frame(11, 2, new P(Ct, "CT", 10), new P(T, "T", 150, -1)), map).Rows.Single(r => (string)r["self_steamid"] == Ct);
        Assert.Equal((0, 0d), ((int)next["history_valid_steps"], (double)next["self_speed"]));
    }

    [Theory]
    [InlineData("ak47", 27, 1, 3)]
    [InlineData("ak47", 27, -1, 0)]
    [InlineData("m4a1", 27, 1, 0)]
    [InlineData("ak47", 31, 1, 0)]
    public void ShotsAreInferredFromClipDropsAtTheEnemyInTheCone(string weapon, int clip, int face, int shots)
    {
        var builder = new DirectorFeatureBuilder();
        Build(builder, Frame(10, 1, new P(Ct, "CT", 0), new P(T, "T", 500, -1)));
        var rows = Build(builder, Frame(10.1, 1, new P(Ct, "CT", 0, face, weapon, clip), new P(T, "T", 500, -1))).Candidates;
        Assert.Equal(shots, rows.Single(r => (string)r["player_id"]! == Ct)["shots_at_player_now"]);
        Assert.Equal(shots, rows.Single(r => (string)r["player_id"]! == T)["shots_received_now"]);
    }

    [Fact]
    public void KillsComeFromTheAliveDropAndTheCarrierFromTheC4()
    {
        var builder = new DirectorFeatureBuilder();
        var first = Build(builder, Frame(10, 1, new P(Ct, "CT", 0), new P(T, "T", 500), new P(T2, "T", 600, C4: true)));
        var second = Build(builder, Frame(10.1, 1, new P(Ct, "CT", 0), new P(T, "T", 500), new P(T2, "T", 600, Hp: 0, C4: true)));
        Assert.Equal((0, T2, 3), (first.KillsNow, first.BombCarrier, first.Candidates.Count));
        Assert.Equal((1, 2), (second.KillsNow, second.Candidates.Count));
        Assert.Equal(1.0, second.Candidates[0]["kills_last_2s"]);
    }

    static DirectorFeatureFrame Build(DirectorFeatureBuilder builder, GameFrame frame) =>
        builder.Build(new PairFeatureFrame(frame, [], new Dictionary<string, MapTile>(), new Dictionary<string, PlayerMotion>()),
            new Dictionary<string, Dictionary<string, object?>>(), null, 0);
}
