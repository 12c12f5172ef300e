/*
 * Validates a camera-path release and its zip archive before any of it is used. Describe checks
 * the release metadata's fields and limits and returns a normalized descriptor. ParseCore then
 * checks the downloaded bytes against that descriptor's size and SHA-256, requires the archive's
 * manifest.json to equal the manifest in the metadata, and checks every XML path file against the
 * manifest's file list and maps section. Failures surface as InvalidDataException; on success it
 * returns a CloudCameraAssets with one entry per map path.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Ralrolia.Hud;

internal static class CloudCameraBundle
{
    /// <summary>
    /// The limits are 16 MiB for the archive and 2 MiB for the serialized manifest.
    /// </summary>
    internal const int MaximumArchiveBytes = 16 * 1024 * 1024, MaximumManifestBytes = 2 * 1024 * 1024;
    internal sealed record Descriptor(string Version, string Sha256, int Size, JsonObject Manifest);
    /// <summary>
    /// Accepts 1–128 letters, digits or underscores and rejects Windows device names such as CON or
    /// com1, because map and path keys are built into entry names.
    /// </summary>
    private static bool Identifier(string value)
        => Regex.IsMatch(value, @"\A[A-Za-z0-9_]{1,128}\z") && !Regex.IsMatch(value, @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static bool Hash(string value) => Regex.IsMatch(value, @"\A[0-9a-fA-F]{64}\z");
    private static void Require(bool valid)
    {
        if (!valid) throw new InvalidDataException("Invalid camera package contract.");
    }
    /// <summary>
    /// A missing or null value becomes "", which fails every check that needs text; a value that is
    /// not a string throws InvalidOperationException.
    /// </summary>
    private static string String(JsonNode? value) => value?.GetValue<string>() ?? "";
    internal static Descriptor Describe(JsonObject release)
    {
        Require(String(release["bundle"]) == "regie_camera_paths" && release.ContainsKey("encryption") && release["encryption"] is null);
        var version = String(release["version"]); var archiveSha256 = String(release["sha256"]);
        // sizeBytes is deserialized as a long, so a fractional value throws instead of being
        // truncated; a missing size counts as 0 and is rejected.
        var size = release["sizeBytes"] is { } node ? JsonSerializer.Deserialize<long>(node.ToJsonString()) : 0L;
        Require(!string.IsNullOrWhiteSpace(version) && version.Length <= 256 && !version.Any(char.IsControl) && Hash(archiveSha256) && size > 0 && size <= MaximumArchiveBytes);
        var manifest = release["manifestJson"] as JsonObject ?? throw new InvalidDataException("Camera manifest missing.");
        // The manifest must repeat the release's bundle name and version; a release with version
        // "7" and a manifest with version "8" is rejected.
        Require(String(manifest["format"]) == "ralrolia-regie-camera-bundle" && manifest["formatVersion"]?.GetValue<int>() == 1 && String(manifest["bundle"]) == "regie_camera_paths" && String(manifest["encryption"]) == "none" && String(manifest["version"]) == version && Hash(String(manifest["contentSha256"])));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
        Require(bytes.Length <= MaximumManifestBytes);
        // The hash is lowercased, and the manifest is reparsed from its own bytes, so the
        // descriptor holds a separate copy that is not attached to the release object.
        return new(version, archiveSha256.ToLowerInvariant(), (int)size, (JsonObject)JsonNode.Parse(bytes)!);
    }
    internal static CloudCameraAssets Parse(byte[] bytes, JsonObject release)
    {
        try { return ParseCore(bytes, release); }
        catch (Exception e) when (e is JsonException or XmlException or InvalidOperationException or ArgumentException or FormatException or OverflowException or NotSupportedException)
        { throw new InvalidDataException("Invalid camera package.", e); }
    }
    private static CloudCameraAssets ParseCore(byte[] bytes, JsonObject release)
    {
        var descriptor = Describe(release);
        // Size and whole-archive hash are checked before the zip is opened.
        Require(bytes.Length == descriptor.Size && Convert.ToHexString(SHA256.HashData(bytes)).Equals(descriptor.Sha256, StringComparison.OrdinalIgnoreCase));
        using var memory = new MemoryStream(bytes, false);
        using var zip = new ZipArchive(memory, ZipArchiveMode.Read);
        // The archive needs at least two entries (manifest plus one file) and at most 64 MiB of
        // declared uncompressed data, and names must stay unique when case is ignored.
        Require(zip.Entries.Count is > 1 and <= 8192 && zip.Entries.Sum(e => e.Length) <= 64L * 1024 * 1024 && zip.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() == zip.Entries.Count);
        var entries = zip.Entries.ToDictionary(e => e.FullName, StringComparer.Ordinal);
        // Every entry other than manifest.json must follow the layout
        // maps/<map>/camera/hlae_test/<path>.xml.
        foreach (var name in entries.Keys) Require(name == "manifest.json" || Regex.IsMatch(name, @"\Amaps/[A-Za-z0-9_]{1,128}/camera/hlae_test/[A-Za-z0-9_]{1,128}\.xml\z"));
        var manifest = JsonNode.Parse(Read(entries.GetValueOrDefault("manifest.json") ?? throw new InvalidDataException("Camera manifest missing."), MaximumManifestBytes)) as JsonObject
                       ?? throw new InvalidDataException("Invalid camera manifest.");
        // The manifest inside the archive must equal the metadata's manifest node for node.
        Require(JsonNode.DeepEquals(manifest, descriptor.Manifest));
        if (manifest["files"] is not JsonArray manifestFiles) throw new InvalidDataException("Camera files missing.");
        var files = new Dictionary<string, (int Size, string Sha256)>(StringComparer.Ordinal);
        foreach (JsonNode? file in manifestFiles)
        {
            var path = String(file?["path"]);
            var size = file?["sizeBytes"]?.GetValue<long>() ?? 0;
            var fileHash = String(file?["sha256"]);
            Require(path != "manifest.json" && entries.ContainsKey(path) && size > 0 && size <= 512 * 1024 && Hash(fileHash));
            // TryAdd fails when a path is listed twice.
            Require(files.TryAdd(path, ((int)size, fileHash)));
        }
        // Every listed path is an existing entry other than the manifest, so this count check
        // means each XML entry is listed exactly once.
        Require(files.Count == entries.Count - 1);
        if (manifest["maps"] is not JsonObject maps) throw new InvalidDataException("Camera maps missing.");
        Require(maps.Count is > 0 and <= 64);
        var assets = new CloudCameraAssets(descriptor.Version, descriptor.Sha256, (JsonObject)manifest.DeepClone());
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var map in maps)
        {
            Require(Identifier(map.Key));
            if (map.Value?["paths"] is not JsonObject paths) throw new InvalidDataException("Camera paths missing.");
            Require(paths.Count > 0 && paths.Count <= 96);
            foreach (var path in paths)
            {
                Require(Identifier(path.Key));
                var duration = path.Value?.GetValue<double>() ?? 0;
                Require(double.IsFinite(duration) && duration is > 0 and <= 3600);
                var name = "maps/" + map.Key + "/camera/hlae_test/" + path.Key + ".xml";
                // used.Add lets each file be claimed by only one map path; the final count check
                // makes sure no listed file is left unclaimed.
                Require(files.TryGetValue(name, out var meta) && used.Add(name));
                var data = Read(entries[name], 512 * 1024);
                Require(data.Length == meta.Size && Convert.ToHexString(SHA256.HashData(data)).Equals(meta.Sha256, StringComparison.OrdinalIgnoreCase));
                // DTDs are prohibited, there is no resolver, and documents are capped at 512K
                // characters.
                using (var stream = new MemoryStream(data, false))
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1024 * 512 }))
                {
                    var document = XDocument.Load(reader);
                    Require(document.Root?.Name == "campath");
                    var points = document.Root.Element("points")?.Elements().ToArray() ?? [];
                    // A path needs at least two points.
                    Require(points.Length is > 1 and <= 16384);
                    foreach (var point in points)
                    {
                        Require(point.Name == "p");
                        // Each point must have all eight attributes as finite invariant-culture
                        // numbers, so "1,5" fails.
                        foreach (string attribute in new[] { "t", "x", "y", "z", "rx", "ry", "rz", "fov" })
                            Require(double.TryParse(point.Attribute(attribute)?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value));
                    }
                }
                CinematicPlayer.ScaleDuration(data, duration);
                // The kind comes from the key prefix: "freeze_ct" gives team_showcase, "warmup_a"
                // gives warmup, and anything unmatched gives other.
                var kind = path.Key.StartsWith("freeze_", StringComparison.Ordinal) ? "team_showcase" : path.Key.StartsWith("warmup_", StringComparison.Ordinal) ? "warmup" : path.Key.StartsWith("objective_", StringComparison.Ordinal) ? "objective" : "other";
                assets.Add(map.Key, path.Key, kind, duration, data);
            }
        }
        Require(used.Count == files.Count);
        return assets;
    }
    private static byte[] Read(ZipArchiveEntry entry, int limit)
    {
        // The header's declared length is checked first, then the bytes actually read are counted
        // against the same limit.
        Require(entry.Length <= limit);
        using var input = entry.Open();
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        for (int read; (read = input.Read(buffer)) != 0;)
        {
            Require(output.Length + read <= limit);
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
}
