// Stands in for ralrolia's bundle service: builds, at start, the camera path package
// (regie_camera_paths, a signed-URL download), the director models (v3_models: small LightGBM
// forests with an isotonic calibrator) and the map assets (v3_map_assets: tile grid, sight and
// walk graph, camera catalogue), the last two AES-GCM encrypted with a content key that
// /api/v3/model-keys wraps for the linked device's public key.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

internal sealed class Bundles
{
    private const int Tiles = 8;
    private const double Min = -4096, Step = 1024;
    private sealed record Encrypted(JsonObject Release, byte[] Cipher, byte[] Key);
    private sealed record CameraPath(string Id, string Category, double Seconds, double X, double Y, double Z, double Radius);
    // One flight of each kind the director plays, laid out on the stand-in's map grid.
    private static readonly CameraPath[] Paths =
    [
        new("warmup_tour", "warmup", 20, 0, 0, 900, 2000), new("freeze_ct_spawn_1", "team_showcase", 8, -2000, 0, 300, 600),
        new("freeze_t_spawn_1", "team_showcase", 8, 2000, 0, 300, 600), new("objective_a", "objective", 10, 1500, 1500, 250, 500),
        new("objective_b", "objective", 10, -1500, 1500, 250, 500),
    ];
    private readonly Dictionary<string, Encrypted> encrypted = [];
    public JsonObject Camera { get; }
    public byte[] CameraArchive { get; }

    public Bundles(IReadOnlyList<string> maps)
    {
        var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var map in maps) foreach (var p in Paths) files[$"maps/{map}/camera/hlae_test/{p.Id}.xml"] = Xml(p);
        var content = Hex(SHA256.HashData(Encoding.ASCII.GetBytes(string.Concat(files.Values.Select(f => Hex(SHA256.HashData(f)))))));
        var version = "stub-" + content[..12];
        var manifest = new JsonObject
        {
            ["format"] = "ralrolia-regie-camera-bundle", ["formatVersion"] = 1, ["bundle"] = "regie_camera_paths", ["encryption"] = "none",
            ["version"] = version, ["contentSha256"] = content,
            ["files"] = new JsonArray([.. files.Select(f => new JsonObject { ["path"] = f.Key, ["sizeBytes"] = f.Value.Length, ["sha256"] = Hex(SHA256.HashData(f.Value)) })]),
            ["maps"] = new JsonObject(maps.Select(m => KeyValuePair.Create(m, (JsonNode?)new JsonObject { ["paths"] = new JsonObject(Paths.Select(p => KeyValuePair.Create(p.Id, (JsonNode?)p.Seconds))) }))),
        };
        files["manifest.json"] = Encoding.UTF8.GetBytes(manifest.ToJsonString());
        CameraArchive = Zip(files);
        Camera = new JsonObject
        {
            ["bundle"] = "regie_camera_paths", ["version"] = version, ["sha256"] = Hex(SHA256.HashData(CameraArchive)),
            ["sizeBytes"] = CameraArchive.Length, ["encryption"] = null, ["manifestJson"] = manifest,
        };
        Encrypt("v3_models", Models(maps), new JsonObject
        {
            ["directorOwner"] = "models/director_v2", ["directorDecision"] = "models/director_switch_v2",
            ["directorScene"] = "models/director_scene_v2", ["horizonModels"] = "models/v3_1_history500ms",
        });
        Encrypt("v3_map_assets", MapAssets(maps), new JsonObject { ["mapAssets"] = "map_assets_v2" });
    }

    public void Map(WebApplication app, Account account)
    {
        string Origin(HttpContext c) => "https://" + c.Request.Host;
        app.MapGet("/api/v3/bundles/{bundle}/download", (HttpContext c, string bundle) =>
        {
            if (account.Device(c) is null) return Account.Error(401, "invalid_token");
            JsonObject release;
            if (bundle == "regie_camera_paths") release = (JsonObject)Camera.DeepClone();
            else if (encrypted.TryGetValue(bundle, out var e)) release = (JsonObject)e.Release.DeepClone();
            else return Account.Error(404, "unknown_bundle");
            release["url"] = Origin(c) + (bundle == "regie_camera_paths" ? "/api/v3/bundles/regie_camera_paths/object" : $"/files/{bundle}.bin");
            return Results.Json(release);
        });
        // The camera package answers with a short-lived signed address on the files host.
        app.MapGet("/api/v3/bundles/regie_camera_paths/object", (HttpContext c) =>
            Results.Redirect($"{Origin(c)}/files/regie_camera_paths.zip?sha256={Camera["sha256"]}&expires={DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds()}"));
        app.MapGet("/files/regie_camera_paths.zip", () => Results.Bytes(CameraArchive, "application/zip"));
        app.MapGet("/files/{bundle}.bin", (string bundle) =>
            encrypted.TryGetValue(bundle, out var e) ? Results.Bytes(e.Cipher, "application/octet-stream") : Results.NotFound());
        app.MapGet("/api/v3/model-keys/{keyId}", (HttpContext c, string keyId) =>
        {
            if (account.Device(c) is not { } device) return Account.Error(401, "invalid_token");
            var bundle = encrypted.Values.FirstOrDefault(e => (string?)e.Release["encryption"]!["keyId"] == keyId);
            if (bundle is null) return Account.Error(404, "unknown_key");
            using var rsa = RSA.Create();
            rsa.ImportFromPem(account.PublicKey(device));
            return Results.Json(new { wrappedCek = Convert.ToBase64String(rsa.Encrypt(bundle.Key, RSAEncryptionPadding.OaepSHA256)), expiresAt = DateTimeOffset.UtcNow.AddMinutes(10).ToString("O") });
        });
    }

    private void Encrypt(string bundle, Dictionary<string, byte[]> files, JsonObject roots)
    {
        var plain = Zip(files);
        byte[] key = RandomNumberGenerator.GetBytes(32), nonce = RandomNumberGenerator.GetBytes(12), cipher = new byte[plain.Length + 16];
        using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, plain, cipher.AsSpan(0, plain.Length), cipher.AsSpan(plain.Length));
        var version = "stub-" + Hex(SHA256.HashData(plain))[..12];
        encrypted[bundle] = new(new JsonObject
        {
            ["bundle"] = bundle, ["version"] = version, ["sha256"] = Hex(SHA256.HashData(cipher)), ["sizeBytes"] = cipher.Length,
            ["encryption"] = new JsonObject { ["keyId"] = bundle + "-" + version, ["nonce"] = Convert.ToBase64String(nonce) },
            ["manifestJson"] = new JsonObject { ["roots"] = roots },
        }, cipher, key);
    }

    /// <summary>
    /// The director's models as plain rules in LightGBM form: a fight is likely within the horizon
    /// when the pair sees each other now, or within three steps, and is close; the owner score
    /// adds engagement and a hold bonus; the switch and scene models read the score gap, kills,
    /// firefights and the round clock.
    /// </summary>
    private static Dictionary<string, byte[]> Models(IReadOnlyList<string> maps)
    {
        var files = new Dictionary<string, byte[]>();
        void Model(string root, string[] features, string objective, int classes, string[] trees, JsonNode vocab, string[]? labels = null, bool horizon = false)
        {
            files[root + "/features.json"] = Json(new JsonObject { ["features"] = new JsonArray([.. features.Select(f => (JsonNode?)f)]) });
            files[root + "/meta.json"] = Json(new JsonObject { ["selected_iteration"] = horizon ? trees.Length : 0 });
            files[root + "/model.lgb.txt"] = Encoding.UTF8.GetBytes($"tree\nversion=v4\nnum_class={classes}\nmax_feature_idx={features.Length - 1}\nobjective={objective}\nfeature_names={string.Join(' ', features)}\n\n"
                + string.Concat(trees.Select((t, i) => $"Tree={i}\n{t}\n")) + "end of trees\n");
            files[root + (horizon ? "/encoders/weapon_bucket_vocab.json" : "/encoders/categorical_vocab.json")] = Json(vocab);
            if (labels is not null) files[root + "/label_vocab.json"] = Json(new JsonArray([.. labels.Select(l => (JsonNode?)l)]));
            if (horizon) files[root + "/calib.pkl"] = Joblib([0, 0.5, 1], [0.01, 0.5, 0.99]);
        }
        string[] weapons = ["knife", "glock", "ct_pistol", "deagle", "ak47", "m4a1_s", "m4a4", "awp", "galilar", "famas", "mp9", "mac10"];
        foreach (var map in maps)
            foreach (var (h, s) in new[] { ("0_8", 0.8), ("1_5", 1.5), ("3_0", 3.0) })
                Model($"models/v3_1_history500ms/{map}/{h}s", ["los_frac_now", "los_frac_walk3_best", "dist_xy", "weapon_bucket", "self_hp"], "binary sigmoid:1", 1,
                    [Stump(0, 0.5, -1.5, 1.5), Stump(1, 0.5, -1, 0.4 * s), Stump(2, 600 * s, 0.5, -0.5)], new JsonArray([.. weapons.Select(w => (JsonNode?)w)]), horizon: true);
        Model("models/director_v2", ["score_sum", "being_shot_at_last_500ms", "shots_at_player_last_500ms", "is_prev_owner", "team"], "regression", 1,
            [Stump(0, 1.5, 0, 1), Stump(0, 0.75, 0, 0.5), Stump(1, 0.5, 0, 0.8), Stump(2, 0.5, 0, 0.6), Stump(3, 0.5, 0, 0.3)], new JsonObject { ["team"] = new JsonArray("CT", "T") });
        Model("models/director_switch_v2", ["best_vs_prev_owner_score_sum_gap", "kills_now", "active_firefight"], "multiclass num_class:3", 3,
            [Stump(0, 0.5, 1, -1), Stump(0, 0.5, -1, 1), Stump(1, 0.5, -2, 2)], new JsonObject(), ["hold", "normal_switch", "hard_interrupt"]);
        Model("models/director_scene_v2", ["active_firefight", "round_time_remaining"], "multiclass num_class:3", 3,
            [Stump(1, 60, -1, 1), Stump(1, 60, 1, -1), Stump(0, 0.5, -2, 3)], new JsonObject(), ["setup", "execute", "contact_fight"]);
        return files;
    }

    /// <summary>One split: feature at or below the threshold gives the first leaf.</summary>
    private static string Stump(int feature, double threshold, double below, double above) => string.Create(CultureInfo.InvariantCulture,
        $"num_leaves=2\nsplit_feature={feature}\nthreshold={threshold}\ndecision_type=0\nleft_child=-1\nright_child=-2\nleaf_value={below} {above}\n");

    /// <summary>
    /// Each map is an 8 x 8 grid of 1024-unit tiles on one floor; tiles see each other within two
    /// tiles, and the walk graph joins edge neighbours.
    /// </summary>
    private static Dictionary<string, byte[]> MapAssets(IReadOnlyList<string> maps)
    {
        const int n = Tiles * Tiles;
        var los = new byte[n * n];
        var indptr = new List<int> { 0 };
        var indices = new List<int>();
        for (var a = 0; a < n; a++)
        {
            for (var b = 0; b < n; b++) los[a * n + b] = (byte)(Math.Max(Math.Abs(a % Tiles - b % Tiles), Math.Abs(a / Tiles - b / Tiles)) <= 2 ? 1 : 0);
            foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                if (a % Tiles + dx is >= 0 and < Tiles && a / Tiles + dy is >= 0 and < Tiles) indices.Add(a + dx + dy * Tiles);
            indptr.Add(indices.Count);
        }
        var ids = Enumerable.Range(0, n).ToArray();
        var files = new Dictionary<string, byte[]>();
        var sites = new JsonObject
        {
            ["a"] = new JsonObject { ["world_bounds"] = new JsonObject { ["min"] = new JsonArray(0, 0, -1000), ["max"] = new JsonArray(4096, 4096, 1000) } },
            ["b"] = new JsonObject { ["world_bounds"] = new JsonObject { ["min"] = new JsonArray(-4096, 0, -1000), ["max"] = new JsonArray(0, 4096, 1000) } },
        };
        var presets = new JsonObject
        {
            ["warmup_tour"] = new JsonArray("warmup_tour"), ["team_showcase"] = new JsonObject { ["CT"] = new JsonArray("freeze_ct_spawn_1"), ["T"] = new JsonArray("freeze_t_spawn_1") },
            ["execute"] = new JsonArray("objective_a", "objective_b"),
            ["objective"] = new JsonObject { ["A"] = new JsonObject { ["site"] = new JsonArray("objective_a") }, ["B"] = new JsonObject { ["site"] = new JsonArray("objective_b") } },
        };
        foreach (var map in maps)
        {
            var root = "map_assets_v2/" + map;
            files[root + "/meta.json"] = Json(new JsonObject { ["ntiles"] = Tiles, ["bounds"] = new JsonObject { ["min_x"] = Min, ["min_y"] = Min }, ["tile_dx"] = Step, ["tile_dy"] = Step, ["z_levels"] = new JsonArray(0) });
            files[root + "/los.npz"] = Zip(new Dictionary<string, byte[]> { ["M.npy"] = Npy("|u1", [n, n], los) });
            files[root + "/tile_to_walk_idx.npy"] = Npy("<i4", [n], Ints(ids));
            files[root + "/walk_graph.npz"] = Zip(new Dictionary<string, byte[]> { ["indptr.npy"] = Npy("<i4", [indptr.Count], Ints([.. indptr])), ["indices.npy"] = Npy("<i4", [indices.Count], Ints([.. indices])), ["tile_ids.npy"] = Npy("<i4", [n], Ints(ids)) });
            files[root + "/objectives.json"] = Json(new JsonObject { ["sites"] = sites.DeepClone() });
            files[root + "/camera/manifest.json"] = Json(new JsonObject { ["map_name"] = map });
            files[root + "/camera/presets.json"] = Json(presets.DeepClone());
            files[root + "/camera/paths.json"] = Json(new JsonObject
            {
                ["paths"] = new JsonArray([.. Paths.Select(p => (JsonNode?)new JsonObject
                {
                    ["id"] = p.Id, ["category"] = p.Category, ["duration_s"] = p.Seconds, ["target_position"] = new JsonArray(p.X, p.Y, 0),
                    ["keyframes"] = new JsonArray(new JsonObject { ["position"] = new JsonArray(p.X + p.Radius, p.Y, p.Z) }),
                })]),
            });
            foreach (var p in Paths) files[$"{root}/camera/hlae_test/{p.Id}.xml"] = Xml(p);
        }
        return files;
    }

    /// <summary>A circle of nine points around the path's centre, each looking at it.</summary>
    private static byte[] Xml(CameraPath p)
    {
        var points = new StringBuilder();
        for (var i = 0; i <= 8; i++)
        {
            var a = i * Math.PI / 4;
            double x = p.X + p.Radius * Math.Cos(a), y = p.Y + p.Radius * Math.Sin(a);
            points.Append(CultureInfo.InvariantCulture, $"<p t=\"{p.Seconds * i / 8:0.###}\" x=\"{x:0.##}\" y=\"{y:0.##}\" z=\"{p.Z}\" rx=\"0\" ry=\"{Math.Atan2(p.Z, p.Radius) * 180 / Math.PI:0.####}\" rz=\"{Math.Atan2(p.Y - y, p.X - x) * 180 / Math.PI:0.####}\" fov=\"90\"/>");
        }
        return Encoding.UTF8.GetBytes("<campath><points>" + points + "</points></campath>");
    }

    /// <summary>
    /// The pickle joblib writes for a fitted IsotonicRegression (clipped bounds unless told
    /// otherwise): float64 threshold arrays as NumpyArrayWrapper objects followed by their raw bytes.
    /// </summary>
    internal static byte[] Joblib(double[] x, double[] y, string bounds = "clip", string module = "sklearn.isotonic")
    {
        var b = new List<byte> { 0x80, 4 };
        void Str(string s) { b.Add(0x8c); b.Add((byte)s.Length); b.AddRange(Encoding.UTF8.GetBytes(s)); }
        void New(string module, string name) { Str(module); Str(name); b.Add(0x93); b.Add((byte)')'); b.Add(0x81); }
        void Array(double[] v)
        {
            New("joblib.numpy_pickle", "NumpyArrayWrapper");
            b.AddRange("}("u8.ToArray());
            Str("shape"); b.Add((byte)'K'); b.Add((byte)v.Length); b.Add(0x85);
            Str("dtype"); Str("numpy"); Str("dtype"); b.Add(0x93); Str("f8"); b.Add(0x85); b.Add((byte)'R');
            b.AddRange("ub"u8.ToArray());
            foreach (var d in v) b.AddRange(BitConverter.GetBytes(d));
        }
        New(module, "IsotonicRegression");
        b.AddRange("}("u8.ToArray());
        Str("X_thresholds_"); Array(x);
        Str("y_thresholds_"); Array(y);
        Str("out_of_bounds"); Str(bounds);
        b.AddRange("ub."u8.ToArray());
        return [.. b];
    }

    private static byte[] Npy(string descr, int[] shape, byte[] data)
    {
        var header = $"{{'descr': '{descr}', 'fortran_order': False, 'shape': ({string.Join(", ", shape)},), }}";
        header = header.PadRight(64 * ((header.Length + 11) / 64 + 1) - 11) + "\n";
        return [0x93, .. "NUMPY"u8, 1, 0, (byte)header.Length, (byte)(header.Length >> 8), .. Encoding.ASCII.GetBytes(header), .. data];
    }
    private static byte[] Ints(int[] values) => [.. values.SelectMany(BitConverter.GetBytes)];
    private static byte[] Json(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString());
    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    private static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> files)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, data) in files) { using var s = zip.CreateEntry(name).Open(); s.Write(data); }
        return memory.ToArray();
    }
}
