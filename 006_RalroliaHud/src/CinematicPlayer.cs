/*
 * Validates, rewrites and plays camera-path XML, and keeps a hash-checked catalogue of such paths
 * read from a zip archive. CinematicPlayer runs PlayAsync, StopAsync and CutAsync through one
 * semaphore, so their command sends and IsPlaying updates never interleave. Its static Retarget,
 * Chain and ScaleDuration methods each parse bytes, edit point attributes and return new UTF-8
 * bytes. The archive constructor of CloudCameraAssets checks size, hash, entry inventory and
 * manifest, runs every listed path through ScaleDuration, and stores the raw XML per map. Prepare
 * returns a copy rescaled to a requested length, which a caller can pass to PlayAsync.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Ralrolia.Hud;

/// <summary>
/// IsPlaying is set only after a command send returns without throwing, so it records what this
/// class sent, not a state read back from camera.
/// </summary>
public sealed class CinematicPlayer(IHudCameraControl camera) {
    private readonly SemaphoreSlim gate = new(1, 1);
    public bool IsPlaying { get; private set; }
    /// <summary>
    /// Parse runs before the gate is taken, so malformed XML or a bad delay throws before anything
    /// is published. With replace false, the sequence first ends input and disables and clears the
    /// current path; with replace true it only clears. The default delay is 0.25 s, or 0 when
    /// replacing.
    /// </summary>
    public async ValueTask PlayAsync(string name, byte[] xml, bool replace = false, CancellationToken ct = default, double? startDelaySeconds = null) {
        Parse(xml);
        if (startDelaySeconds is { } seconds && (!double.IsFinite(seconds) || seconds < 0 || seconds > 30d))
            throw new ArgumentOutOfRangeException(nameof(startDelaySeconds));
        await gate.WaitAsync(ct);
        try {
            string publishedPath = (await camera.PublishCameraPathAsync(name, xml, ct)).Replace('\\', '/');
            // The published path is spliced into a quoted, semicolon-separated command string,
            // where these characters could end the argument or begin another command.
            if (publishedPath.IndexOfAny(['"', '\r', '\n', ';', '\0']) >= 0)
                throw new InvalidDataException("Invalid published camera path.");
            double delay = startDelaySeconds ?? (replace ? 0 : 0.25);
            // The format gives up to six decimals with no trailing zeros and a '.' separator, e.g.
            // 0.25 becomes "delta+0.25" and 30 becomes "delta+30".
            string entryDelay = delay > 0 ? "mirv_campath edit start delta+" + delay.ToString("0.######", Invariant) + "; " : "";
            string command = (replace ? "mirv_campath clear; " : "mirv_input end; mirv_campath enabled 0; mirv_campath clear; ") +
                $"mirv_campath load \"{publishedPath}\"; mirv_campath edit start; " + entryDelay + "spec_mode 4; mirv_campath enabled 1";
            await camera.SendCommandAsync(command, ct);
            // If any earlier step throws, the flag keeps its previous value and the finally block
            // still releases the gate.
            IsPlaying = true;
        } finally { gate.Release(); }
    }

    /// <summary>
    /// IsPlaying is cleared between the two sends, so if the second send throws the flag is already
    /// false.
    /// </summary>
    public async ValueTask StopAsync(CancellationToken ct = default) {
        await gate.WaitAsync(ct);
        try {
            await camera.SendCommandAsync("mirv_campath enabled 0; mirv_campath clear", ct);
            IsPlaying = false;
            await camera.SendCommandAsync("spec_mode 6", ct);
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Runs a caller-supplied check while holding the gate, so no Play or Stop can interleave with
    /// it. Only a true result clears IsPlaying; an exception from observe propagates and leaves the
    /// flag unchanged.
    /// </summary>
    internal async ValueTask<bool> CutAsync(Func<CancellationToken, ValueTask<bool>> observe, CancellationToken ct) {
        await gate.WaitAsync(ct);
        try {
            if (!await observe(ct)) return false;
            IsPlaying = false;
            return true;
        } finally { gate.Release(); }
    }


    /// <summary>
    /// Positions and times are kept; only rotations change. Pitch is the negated elevation angle
    /// toward target and roll is zero. Example: a point at the origin with target (100, 0, 100)
    /// gets pitch -45 and yaw 0.
    /// </summary>
    public static byte[] Retarget(byte[] xml, WorldPosition target) {
        if (!double.IsFinite(target.X) || !double.IsFinite(target.Y) || !double.IsFinite(target.Z))
            throw new ArgumentException("Invalid cinematic target.");
        var doc = Parse(xml);
        double? previousYawRaw = null;
        foreach (var point in doc.Root!.Element("points")!.Elements()) {
            double dx = target.X - Number(point, "x"), dy = target.Y - Number(point, "y"), dz = target.Z - Number(point, "z");
            double pitch = -Math.Atan2(dz, Math.Sqrt(dx * dx + dy * dy)) * 180 / Math.PI;
            double yawRaw = Math.Atan2(dy, dx) * 180 / Math.PI;
            // Unwrap yaw against the previous point so interpolation between
            // neighbouring points does not flip direction across -180/180.
            if (previousYawRaw is { } previous)
                yawRaw += Math.Round((previous - yawRaw) / 360d) * 360d;
            // Example: previous 170 and raw -170 give round(340/360) = 1, so yaw becomes 190, a
            // 20-degree step. Storing the unwrapped value lets yaw run past ±180 across many
            // points.
            previousYawRaw = yawRaw;
            point.SetAttributeValue("ry", pitch.ToString("F4", Invariant));
            point.SetAttributeValue("rz", yawRaw.ToString("F4", Invariant));
            point.SetAttributeValue("rx", "0.0");
        }
        return Serialize(doc);
    }

    /// <summary>
    /// Rescales the first path so its last point lands just before switchAtSeconds, then appends
    /// the second path's points shifted by switchAtSeconds. Example: first ends at 4 and switch is
    /// 2, so firstTarget is 1.99, a point at t=2 becomes 0.995, and a second-path point at t=0
    /// becomes 2.
    /// </summary>
    public static byte[] Chain(byte[] first, byte[] second, double switchAtSeconds) {
        if (!double.IsFinite(switchAtSeconds) || switchAtSeconds <= .5)
            throw new ArgumentOutOfRangeException(nameof(switchAtSeconds));
        var doc = Parse(first);
        var paired = Parse(second);
        var firstPoints = doc.Root!.Element("points")!;
        var secondPoints = paired.Root!.Element("points")!;
        if (firstPoints.Elements().Count() < 2 || secondPoints.Elements().Count() < 2)
            throw new InvalidDataException("Chaining needs two points per path.");
        // The floor avoids dividing by zero or a negative value when the last point's time is 0 or
        // below.
        double firstEnd = Math.Max(Number(firstPoints.Elements().Last(), "t"), .001);
        // Reserve a short margin so the first path's end is not present at the
        // exact hand-off instant.
        double firstTarget = Math.Max(.5, switchAtSeconds - .01);
        // Because switchAtSeconds must exceed 0.5, firstTarget is always below it; first-path
        // times are multiplied, not shifted, so a point at 0 stays at 0.
        foreach (var point in firstPoints.Elements()) point.SetAttributeValue("t", (Number(point, "t") / firstEnd * firstTarget).ToString("F4", Invariant));
        foreach (var point in secondPoints.Elements()) {
            // Copying the element means setting t below leaves the second document's point
            // unchanged.
            var shifted = new XElement(point);
            shifted.SetAttributeValue("t", (Number(point, "t") + switchAtSeconds).ToString("F4", Invariant));
            firstPoints.Add(shifted);
        }
        return Serialize(doc);
    }

    /// <summary>
    /// Times map linearly so the first point lands at 0 and the last at durationSeconds. Example:
    /// times 2, 3, 6 with duration 8 give span 4 and values 0, 2, 8.
    /// </summary>
    public static byte[] ScaleDuration(byte[] xml, double durationSeconds) {
        if (!double.IsFinite(durationSeconds) || durationSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(durationSeconds));
        var doc = Parse(xml);
        var points = doc.Root!.Element("points")!.Elements().ToArray();
        if (points.Length < 2) throw new InvalidDataException("Duration scaling needs at least two points.");
        var times = points.Select(p => Number(p, "t")).ToArray();
        if (times.Zip(times.Skip(1)).Any(pair => pair.First >= pair.Second))
            throw new InvalidDataException("Camera point times must be strictly increasing.");
        double span = times[^1] - times[0];
        if (!double.IsFinite(span) || span <= 0) throw new InvalidDataException("Invalid camera time span.");
        double previous = double.NegativeInfinity;
        for (int i = 0; i < points.Length; ++i) {
            // The last point gets durationSeconds directly, so rounding cannot leave it slightly
            // off the requested length.
            double value = i == points.Length - 1 ? durationSeconds : (times[i] - times[0]) / span * durationSeconds;
            // A duration too small to keep neighbouring times apart as doubles is rejected, so
            // times stay strictly increasing.
            if (!double.IsFinite(value) || value <= previous) throw new InvalidDataException("Target duration cannot represent distinct camera points.");
            // G17 round-trips the double, unlike the F4 used elsewhere, so the increasing check
            // still holds when the output is parsed again.
            points[i].SetAttributeValue("t", value.ToString("G17", Invariant));
            previous = value;
        }
        return Serialize(doc);
    }

    /// <summary>
    /// DTDs are prohibited and no resolver is set, and input over 16 Mi characters fails while
    /// reading. Callers get a root whose points element is non-empty, with finite t, x, y and z on
    /// every point; other attributes are not checked.
    /// </summary>
    private static XDocument Parse(byte[] xml) {
        using var stream = new MemoryStream(xml, false);
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16L * 1024 * 1024 };
        using var reader = XmlReader.Create(stream, settings);
        var doc = XDocument.Load(reader);
        var points = doc.Root?.Element("points")?.Elements().ToArray();
        if (points is null or { Length: 0 }) throw new InvalidDataException("Cinematic has no points.");
        foreach (var point in points)
            foreach (var name in new[] { "t", "x", "y", "z" }) Number(point, name);
        return doc;
    }
    /// <summary>
    /// A missing attribute gives TryParse null, which fails, so absence, unparsable text, NaN and
    /// infinities all raise the same error.
    /// </summary>
    private static double Number(XElement point, string name) {
        if (!double.TryParse(point.Attribute(name)?.Value, NumberStyles.Float, Invariant, out var value) || !double.IsFinite(value))
            throw new InvalidDataException("Invalid camera coordinate.");
        return value;
    }
    /// <summary>
    /// XDocument.ToString omits the XML declaration, and GetBytes adds no byte-order mark.
    /// </summary>
    private static byte[] Serialize(XDocument doc) => System.Text.Encoding.UTF8.GetBytes(doc.ToString());
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
}


public sealed record CloudCameraPath(string Id, string Category, double Duration);

/// <summary>Verified client-side copy of the cloud camera catalogue. No network I/O.</summary>
public sealed class CloudCameraAssets {
    /// <summary>
    /// Map returns whichever key enumerates first and throws when no map has been added.
    /// </summary>
    private readonly Dictionary<string, MapCatalog> maps = new(StringComparer.Ordinal);

    /// <summary>
    /// Expected SHA-256 hex digest of the bundled archive, compared case-insensitively by the
    /// archive constructor.
    /// </summary>
    public const string InfernoArchiveSha256 =
        "0743d01bf9661457520a18745717c5024093a30105ed0576c03992d8eff11d00";
    public string Map => maps.Keys.First();
    public string Version { get; }
    public string ArchiveSha256 { get; }
    internal JsonObject? Manifest { get; }
    public IReadOnlyCollection<string> Maps => maps.Keys.ToArray();
    public IReadOnlyCollection<string> PathIds => maps[Map].Paths.Keys;
    public IReadOnlyList<CloudCameraPath> Paths => PathsFor(Map);
    public IReadOnlyList<CloudCameraPath> PathsFor(string map) =>
        maps.TryGetValue(map, out var catalog) ? catalog.Catalog.AsReadOnly() : [];

    /// <summary>
    /// Every map reports the single package Version.
    /// </summary>
    public IReadOnlyDictionary<string, string> Versions =>
        maps.Keys.ToDictionary(map => map, _ => Version, StringComparer.Ordinal);

    /// <summary>
    /// Starts with an empty catalogue, so Map and PathIds throw until Add has run once.
    /// </summary>
    internal CloudCameraAssets(string version, string archiveSha256, JsonObject? manifest) {
        Version = version; ArchiveSha256 = archiveSha256; Manifest = manifest;
    }
    /// <summary>
    /// A duplicate id throws before Catalog changes, keeping Paths and Catalog in step; the same id
    /// under different maps is allowed.
    /// </summary>
    internal void Add(string map, string id, string category, double duration, byte[] xml) {
        if (!maps.TryGetValue(map, out var catalog))
            maps.Add(map, catalog = new MapCatalog());
        if (!catalog.Paths.TryAdd(id, (xml, duration)))
            throw new InvalidDataException("Duplicate camera identifier.");
        catalog.Catalog.Add(new CloudCameraPath(id, category, duration));
    }
    public static CloudCameraAssets FromPackage(byte[] archive, JsonObject release) =>
        CloudCameraBundle.Parse(archive, release);

    /// <summary>
    /// The archive constructor sets no manifest, so its instances cannot be installed. The
    /// directory must already exist because manifest.json is written first. Raw unscaled XML is
    /// written, overwriting existing files.
    /// </summary>
    internal async Task WriteInstalledAsync(string directory, CancellationToken ct) {
        if (Manifest is null) throw new InvalidDataException("Only versioned API packages can be installed.");
        await File.WriteAllTextAsync(Path.Combine(directory, "manifest.json"), Manifest.ToJsonString(), ct);
        foreach (var map in maps) {
            var folder = Path.Combine(directory, "maps", map.Key, "camera", "hlae_test");
            Directory.CreateDirectory(folder);
            foreach (var file in map.Value.Paths)
                await File.WriteAllBytesAsync(Path.Combine(folder, file.Key + ".xml"), file.Value.Xml, ct);
        }
    }

    /// <summary>
    /// The embedded zip is copied into memory and checked against the built-in digest, so a
    /// resource with a different hash is rejected.
    /// </summary>
    public static CloudCameraAssets LoadBundled() {
        using var source = typeof(CloudCameraAssets).Assembly.GetManifestResourceStream(
            "Ralrolia.Hud.Camera.de_inferno.2026-11-02.zip") ?? throw new InvalidDataException("Bundled cloud camera assets missing.");
        using var copy = new MemoryStream();
        source.CopyTo(copy);
        return new CloudCameraAssets(copy.ToArray(), InfernoArchiveSha256);
    }

    /// <summary>
    /// Limits run before any content is read: archive size, then optional hash, then at most 1024
    /// entries, 8 MiB of declared uncompressed size, and names unique ignoring case.
    /// </summary>
    internal CloudCameraAssets(byte[] archive, string? expectedSha256 = null) {
        if (archive.Length > 2L * 1024 * 1024 ||
            expectedSha256 is not null && !Convert.ToHexString(SHA256.HashData(archive))
                .Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Camera archive hash/size mismatch.");
        using var stream = new MemoryStream(archive, false);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        if (zip.Entries.Count > 1024 || zip.Entries.Sum(e => e.Length) > 8L * 1024 * 1024 ||
            zip.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != zip.Entries.Count)
            throw new InvalidDataException("Invalid camera archive inventory.");
        // Every entry is checked, including ones the manifest never references.
        foreach (var entry in zip.Entries)
            if (entry.FullName.Contains('\\') || entry.FullName.StartsWith('/') ||
                entry.FullName.Split('/').Any(p => p is "." or ".."))
                throw new InvalidDataException("Invalid camera archive path.");
        using var doc = JsonDocument.Parse(Read(zip.GetEntry("de_inferno/paths.json") ?? throw new InvalidDataException("Missing camera manifest."), 128 * 1024));
        var root = doc.RootElement;
        var map = root.GetProperty("map").GetString()!;
        Version = root.GetProperty("version").GetString()!;
        // Always the lowercase digest of the actual bytes, even when no expected hash was given.
        ArchiveSha256 = Convert.ToHexString(SHA256.HashData(archive)).ToLowerInvariant();
        if (root.GetProperty("schema_version").GetInt32() != 1 || map != "de_inferno" ||
            !Regex.IsMatch(Version, @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}\z") ||
            root.GetProperty("coordinate_system").GetString() != "cs2_world_xyz_degrees")
            throw new InvalidDataException("Unsupported cloud camera manifest.");
        foreach (var entry in root.GetProperty("paths").EnumerateArray()) {
            var id = entry.GetProperty("id").GetString()!;
            double duration = entry.GetProperty("duration_s").GetDouble();
            // The id pattern allows only letters, digits, underscore and hyphen, so ids cannot add
            // path separators to the zip lookup or to file names written on install.
            if (!Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{1,128}\z") || !double.IsFinite(duration) ||
                duration <= 0 || duration > 3600 ||
                entry.GetProperty("file").GetString() != $"campaths/{id}.xml")
                throw new InvalidDataException("Invalid cloud camera entry.");
            byte[] xml = Read(zip.GetEntry($"{map}/campaths/{id}.xml") ?? throw new InvalidDataException("Missing camera XML."), 512 * 1024);
            // Reject bad XML at package-load time too, not only at first use.
            CinematicPlayer.ScaleDuration(xml, duration);
            // A null category becomes an empty string.
            Add(map, id, entry.GetProperty("category").GetString() ?? "", duration, xml);
        }
        // An empty paths array would leave Map throwing later, so it is rejected here.
        if (maps.Count == 0) throw new InvalidDataException("Empty camera catalog.");
    }
    /// <summary>
    /// Checks the declared length first, then counts real bytes while streaming, since decompressed
    /// output need not match the header.
    /// </summary>
    private static byte[] Read(ZipArchiveEntry entry, int maximum) {
        if (entry.Length > maximum) throw new InvalidDataException("Camera asset too large.");
        using var stream = entry.Open();
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = stream.Read(buffer)) > 0) {
            if (output.Length + read > maximum) throw new InvalidDataException("Camera asset too large.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    public bool Contains(string map, string pathId) =>
        maps.TryGetValue(map, out var catalog) && catalog.Paths.ContainsKey(pathId);

    /// <summary>
    /// ScaleDuration parses into a new document, so the stored XML is never modified. Non-positive
    /// or non-finite durations throw ArgumentOutOfRangeException; durations too short to keep point
    /// times distinct throw InvalidDataException.
    /// </summary>
    public PreparedCinematic Prepare(string map, string pathId, double durationSeconds) {
        if (!maps.TryGetValue(map, out var catalog) || !catalog.Paths.TryGetValue(pathId, out var path))
            throw new KeyNotFoundException("Unknown cloud camera path.");
        return new PreparedCinematic(pathId, CinematicPlayer.ScaleDuration(path.Xml, durationSeconds), durationSeconds);
    }

    /// <summary>
    /// Paths serves lookup by id, while Catalog keeps insertion order for listing.
    /// </summary>
    private sealed class MapCatalog {
        public readonly Dictionary<string, (byte[] Xml, double Duration)> Paths = new(StringComparer.Ordinal);
        public readonly List<CloudCameraPath> Catalog = [];
    }
}
