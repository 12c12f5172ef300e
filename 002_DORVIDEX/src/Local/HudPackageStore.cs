/*
 * Manages HUD packages stored under a "hud-packages" folder, one folder per id and version holding
 * a hud.json manifest and a wwwroot folder of web files. The constructor scans existing installs
 * into an in-memory dictionary keyed "id/version". Install checks a zip, extracts it into a
 * staging folder and moves that into place. Delete moves the whole id folder aside before removing
 * it, and Resolve maps request paths to files. After construction, every read or change of the
 * dictionary takes the gate lock.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

public sealed class HudPackageStore
{
    /// <summary>
    /// A limit of 128 MiB applied three times: to the archive file, to the sum of declared entry
    /// sizes, and to the bytes actually written.
    /// </summary>
    private const long MaxBytes = 128L * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object gate = new();
    /// <summary>
    /// Keys come from Key, so "my-hud/1.2.0" identifies one installed version; ordinal comparison
    /// keeps ids and versions case-sensitive.
    /// </summary>
    private readonly Dictionary<string, InstalledHud> packages = new(StringComparer.Ordinal);
    private readonly string root;
    public Func<string, bool>? StartPermission { get; set; }
    public Func<string, string?>? SelectedVersion { get; set; }
    /// <summary>
    /// Only an explicit false from the callback blocks a start; with no callback set, or a true
    /// result, this returns true.
    /// </summary>
    public bool MayStart(string id) => StartPermission?.Invoke(id) != false;

    public HudPackageStore(string dataDirectory)
    {
        root = Path.GetFullPath(Path.Combine(dataDirectory, "hud-packages"));
        Directory.CreateDirectory(root);
        // A depth of 2 reaches root/id/version/hud.json, and reparse points are skipped so linked
        // folders are never scanned.
        foreach (var file in Directory.EnumerateFiles(root, "hud.json", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true, MaxRecursionDepth = 2 }))
            try
            {
                var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                // Only exactly three segments pass, for example "my-hud/1.0.0/hud.json"; deeper or
                // shallower manifests are ignored.
                if (rel.Split('/').Length != 3 || !SafeRelative(rel) || HasLink(file)) continue;
                var manifest = ReadManifest(File.ReadAllText(file));
                // The manifest's own id and version must match the folder it sits in, so renamed
                // folders and "_removed-…" leftovers from Delete stay hidden.
                if (rel != $"{manifest.Id}/{manifest.Version}/hud.json") continue;
                var dir = Path.GetDirectoryName(file)!;
                if (!File.Exists(Path.Combine(dir, "wwwroot", manifest.EntryPoint))) continue;
                // An unreadable or invalid panel.json throws inside the try, so that installation
                // is skipped as a whole.
                packages[Key(manifest.Id, manifest.Version)] = new(manifest, dir)
                {
                    Panel = HudPanelSchema.Read(Path.Combine(dir, "wwwroot", "panel.json"))
                };
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or ArgumentException)
            {
                // Beschädigte Installationen bleiben unsichtbar, statt den Host zu blockieren.
            }
    }
    /// <summary>
    /// Returns a snapshot, so callers can enumerate it without holding the lock; versions sort
    /// ordinally here, putting "1.10.0" before "1.9.0".
    /// </summary>
    public IReadOnlyList<InstalledHud> List()
    { lock (gate) return packages.Values.OrderBy(p => p.Manifest.Id).ThenBy(p => p.Manifest.Version).ToArray(); }

    /// <summary>
    /// Picks one version per id: the pinned one from SelectedVersion, or else the highest by
    /// CompareVersions. If the pinned version is not installed, FirstOrDefault yields null and
    /// OfType drops that id entirely.
    /// </summary>
    public IReadOnlyList<InstalledHud> ListLatest() => List()
        .GroupBy(p => p.Manifest.Id)
        .Select(g => SelectedVersion?.Invoke(g.Key) is { } selected
            ? g.FirstOrDefault(p => p.Manifest.Version == selected)
            : g.OrderByDescending(p => p.Manifest.Version, Comparer<string>.Create(CompareVersions)).First())
        .OfType<InstalledHud>()
        .ToArray();

    /// <summary>
    /// Unlike ListLatest, a pinned version that is not installed falls back to the highest version,
    /// so every installed id appears once.
    /// </summary>
    public IReadOnlyList<InstalledHud> ListForManagement() => List()
        .GroupBy(p => p.Manifest.Id)
        .Select(g => (SelectedVersion?.Invoke(g.Key) is { } selected
            ? g.FirstOrDefault(p => p.Manifest.Version == selected) : null)
            ?? g.OrderByDescending(p => p.Manifest.Version, Comparer<string>.Create(CompareVersions)).First())
        .ToArray();

    /// <summary>
    /// Returns a URL path only when the logo named in the manifest resolves to an existing,
    /// link-free file inside the package.
    /// </summary>
    public string? LogoPath(InstalledHud package)
    {
        var logo = package.Manifest.Logo;
        return logo is not null && Resolve(package.Manifest.Id, package.Manifest.Version, logo) is not null
            ? package.UrlPath + logo : null;
    }

    /// <summary>
    /// Both arguments must have three dot-separated numeric parts, as ReadManifest enforces;
    /// otherwise indexing or parsing throws.
    /// </summary>
    internal static int CompareVersions(string left, string right)
    {
        var leftParts = left.Split('-', 2);
        var rightParts = right.Split('-', 2);
        var leftCore = leftParts[0].Split('.');
        var rightCore = rightParts[0].Split('.');
        for (var i = 0; i < 3; i++)
        {
            // BigInteger compares arbitrarily long numeric parts without overflow.
            var comparison = System.Numerics.BigInteger.Parse(leftCore[i])
                .CompareTo(System.Numerics.BigInteger.Parse(rightCore[i]));
            if (comparison != 0) return comparison;
        }

        // A release ranks above its prerelease: "1.2.0" against "1.2.0-beta" returns 1.
        if (leftParts.Length != rightParts.Length) return leftParts.Length == 1 ? 1 : -1;
        // Equal cores can still differ in text, for example "01.0.0" and "1.0.0"; an ordinal
        // comparison keeps the order total.
        if (leftParts.Length == 1) return StringComparer.Ordinal.Compare(left, right);
        var leftNumeric = System.Numerics.BigInteger.TryParse(leftParts[1], out var leftValue);
        var rightNumeric = System.Numerics.BigInteger.TryParse(rightParts[1], out var rightValue);
        // Numeric prerelease tags compare by value, so "-2" < "-10". A numeric tag ranks below a
        // text tag, and two text tags compare ordinally as whole strings, for example "rc-1".
        return leftNumeric && rightNumeric ? leftValue.CompareTo(rightValue)
            : leftNumeric == rightNumeric ? StringComparer.Ordinal.Compare(leftParts[1], rightParts[1])
            : leftNumeric ? -1 : 1;
    }

    /// <summary>
    /// The caller passes the versions it believes are installed. Any mismatch with the current set
    /// throws, so a concurrent install is never deleted unseen.
    /// </summary>
    public bool Delete(string id, IReadOnlyCollection<string> expectedVersions)
    { lock (gate) {
        if (!Regex.IsMatch(id, "^[a-z][a-z0-9-]{0,63}$")) throw new InvalidDataException("Ungültige HUD-ID.");
        var versions = packages.Values.Where(p => p.Manifest.Id == id).ToArray();
        if (versions.Length == 0 || !versions.Select(p => p.Manifest.Version).ToHashSet(StringComparer.Ordinal).SetEquals(expectedVersions)) throw new InvalidDataException("Die installierten Versionen haben sich geändert. Bitte erneut löschen.");
        var directory = Path.GetFullPath(Path.Combine(root, id));
        var stagedDirectory = Path.GetFullPath(Path.Combine(root, $"_removed-{Guid.NewGuid():N}"));
        // Both the id folder and the staging name must be direct children of root, which rejects
        // ids that would escape it.
        if (Path.GetDirectoryName(directory) != root || Path.GetDirectoryName(stagedDirectory) != root || HasLink(directory)) throw new InvalidDataException("Unsicherer HUD-Pfad.");
        CheckTree(directory);
        // Moving first makes the package vanish from disk in one step, before any recursive delete
        // runs.
        Directory.Move(directory, stagedDirectory);
        foreach (var version in versions) packages.Remove(Key(id, version.Manifest.Version));
        // On failure this returns false with the entries already removed from the dictionary; the
        // "_removed-…" folder stays on disk, and the constructor's path check ignores it.
        try { CheckTree(stagedDirectory); Directory.Delete(stagedDirectory, true); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    } }
    /// <summary>
    /// Throws on any reparse point, including the start folder itself, so the recursive delete
    /// never follows a link out of the package.
    /// </summary>
    private static void CheckTree(string directory)
    {
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Verknüpfungen im HUD-Ordner verhindern das Löschen.");
        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            var attrs = File.GetAttributes(path);
            if ((attrs & FileAttributes.ReparsePoint) != 0) throw new IOException("Verknüpfungen im HUD-Ordner verhindern das Löschen.");
            if ((attrs & FileAttributes.Directory) != 0) CheckTree(path);
        }
    }

    public InstalledHud Install(string archivePath, IProgress<HudPackageInstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new HudPackageInstallProgress("Paket prüfen", 0));
        // The size check runs before taking the lock, so oversized archives are rejected without
        // blocking other callers.
        if (new FileInfo(archivePath).Length > MaxBytes) throw new InvalidDataException("HUD-Paket ist zu groß (maximal 128 MiB).");
        lock (gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var staging = Path.Combine(root, "_install-" + Guid.NewGuid().ToString("N"));
            try
            {
                using var archive = ZipFile.OpenRead(archivePath);
                // More than 4096 entries are refused before any of them is examined.
                if (archive.Entries.Count > 4096) throw new InvalidDataException("Zu viele Paketdateien.");
                long uncompressed = 0; var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var rel = item.FullName.TrimEnd('/');
                    // Duplicates are caught case-insensitively, so "A.js" and "a.js" clash. The
                    // upper 16 bits of ExternalAttributes hold a Unix file mode, and type 0xA000
                    // marks a symbolic link.
                    if (!SafeRelative(rel) || !seen.Add(rel) || ((item.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Ungültiger oder doppelter Paketpfad.");
                    // Declared lengths are summed with overflow checking; an overflow throws
                    // OverflowException rather than InvalidDataException.
                    if ((uncompressed = checked(uncompressed + item.Length)) > MaxBytes) throw new InvalidDataException("Entpacktes HUD ist zu groß.");
                }
                var manifestEntry = archive.GetEntry("hud.json") ?? throw new InvalidDataException("hud.json fehlt.");
                if (manifestEntry.Length > 16 * 1024) throw new InvalidDataException("Manifest ist zu groß.");
                string manifestText;
                using (var reader = new StreamReader(manifestEntry.Open())) manifestText = reader.ReadToEnd();
                using var manifestDocument = JsonDocument.Parse(manifestText);
                // A manifest without any apiVersion property, matched case-insensitively, but with
                // a "game" property is treated as the legacy LHM format.
                var legacy = !manifestDocument.RootElement.EnumerateObject().Any(p => p.Name.Equals("apiVersion", StringComparison.OrdinalIgnoreCase))
                    && manifestDocument.RootElement.TryGetProperty("game", out _);
                // For legacy packages, the presence of thumb.png in the archive decides whether
                // the converted manifest gets a logo.
                var manifest = ReadManifest(legacy ? LhmPackage.Manifest(manifestText, archive.GetEntry("thumb.png") is not null) : manifestText);
                var target = Path.Combine(root, manifest.Id, manifest.Version);
                // Installed versions are never overwritten; updates need a new version number.
                if (Directory.Exists(target)) throw new InvalidDataException("Diese HUD-Version ist bereits installiert. Neue Version verwenden.");
                if (HasLink(Path.GetDirectoryName(target)!)) throw new InvalidDataException("Verknüpfungen sind im Paketordner nicht erlaubt.");
                Directory.CreateDirectory(staging);
                long extracted = 0; var buffer = new byte[80 * 1024];
                progress?.Report(new HudPackageInstallProgress("Paket entpacken", 0, uncompressed));
                foreach (var item in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Legacy archives hold web files at their top level, so they are placed under
                    // wwwroot; other archives bring their own hud.json and wwwroot layout.
                    var dest = Path.Combine(staging, legacy ? "wwwroot" : "", item.FullName.Replace('/', Path.DirectorySeparatorChar));
                    if (item.FullName.EndsWith('/')) { Directory.CreateDirectory(dest); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    // CreateNew throws if a file already exists at the destination instead of
                    // overwriting it.
                    using var input = item.Open(); using var output = new FileStream(dest, FileMode.CreateNew);
                    int read;
                    while ((read = input.Read(buffer)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Real extracted bytes are counted too, because the declared entry lengths
                        // checked earlier are not enforced by the stream.
                        if ((extracted += read) > MaxBytes) throw new InvalidDataException("Entpacktes HUD ist zu groß.");
                        output.Write(buffer, 0, read);
                        progress?.Report(new HudPackageInstallProgress("Paket entpacken", extracted, uncompressed));
                    }
                }
                if (legacy)
                {
                    // Writing the converted manifest lets later constructor scans load the package
                    // like any other, without converting it again.
                    File.WriteAllText(Path.Combine(staging, "hud.json"), JsonSerializer.Serialize(manifest, Json));
                    LhmPackage.NormalizePanel(Path.Combine(staging, "wwwroot", "panel.json"));
                }
                // The entry point and logo are checked only after extraction, since they must
                // exist in the final wwwroot layout.
                if (!File.Exists(Path.Combine(staging, "wwwroot", manifest.EntryPoint))) throw new InvalidDataException("HUD-Einstiegsdatei fehlt.");
                if (manifest.Logo is not null && !File.Exists(Path.Combine(staging, "wwwroot", manifest.Logo))) throw new InvalidDataException("HUD-Logo fehlt im Paket.");
                var panel = HudPanelSchema.Read(Path.Combine(staging, "wwwroot", "panel.json"));
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new HudPackageInstallProgress("Installation abschließen", 0));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Retries a failed move while the target is still absent. Attempts 0 through 9
                // wait 200 ms each; the failure at attempt 10, or any failure once the target
                // exists, propagates.
                for (var attempt = 0; ; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try { Directory.Move(staging, target); break; }
                    catch (IOException) when (attempt < 10 && !Directory.Exists(target))
                    {
                        // WaitOne returns true only if cancellation is signalled, which then
                        // throws; otherwise the loop retries after the pause.
                        if (cancellationToken.WaitHandle.WaitOne(200)) cancellationToken.ThrowIfCancellationRequested();
                        continue;
                    }
                }
                var package = new InstalledHud(manifest, target) { Panel = panel };
                packages.Add(Key(manifest.Id, manifest.Version), package);
                return package;
            }
            finally { if (Path.GetDirectoryName(Path.GetFullPath(staging)) == root && Directory.Exists(staging)) Directory.Delete(staging, true); }
        }
    }

    /// <summary>
    /// An empty path means the manifest's entry point, so a package root URL serves index.html.
    /// </summary>
    public string? Resolve(string id, string version, string path)
    { lock (gate) {
        if (!packages.TryGetValue(Key(id, version), out var package)) return null;
        path = string.IsNullOrEmpty(path) ? package.Manifest.EntryPoint : path;
        if (!SafeRelative(path)) return null;
        var full = Path.Combine(package.Directory, "wwwroot", path.Replace('/', Path.DirectorySeparatorChar));
        // The file and every ancestor up to root must be free of reparse points, so a link planted
        // in wwwroot is never served.
        return File.Exists(full) && !HasLink(full) ? full : null;
    } }

    public InstalledHud? ResolveSubview(string id, string version, string path)
    { lock (gate) {
        // A trailing slash is ignored, so "views/stats/" matches route "views/stats"; a null path
        // matches nothing, because routes are never null.
        return packages.TryGetValue(Key(id, version), out var package) && package.Manifest.Subviews.Any(v => v.Route == path?.TrimEnd('/')) ? package : null;
    } }

    /// <summary>
    /// Walks from the path up to root, checking each existing element for the reparse attribute.
    /// For example, root/a/b/file tests file, b, a and root itself, then stops once the path gets
    /// shorter than root.
    /// </summary>
    private bool HasLink(string path)
    {
        for (var current = path; current is not null && current.Length >= root.Length; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return true;
        return false;
    }
    private static string Key(string id, string version) => $"{id}/{version}";
    /// <summary>
    /// Accepts only slash-separated relative paths of 1 to 239 characters. Each segment must be
    /// non-empty, must not be "." or "..", and must not end in a dot or space. Backslashes, colons
    /// and other characters outside the set fail, and Windows device names such as "con.txt" or
    /// "COM1" are refused.
    /// </summary>
    private static bool SafeRelative(string path) => path is { Length: > 0 and < 240 } && path.Split('/').All(part =>
        part.Length > 0 && part is not ("." or "..") && !part.EndsWith('.') && !part.EndsWith(' ') &&
        Regex.IsMatch(part, @"^[a-zA-Z0-9_.$+@ -]+$") &&
        !Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9]) *($|\.)", RegexOptions.IgnoreCase));

    private HudPackageManifest ReadManifest(string json)
    {
        var manifest = JsonSerializer.Deserialize<HudPackageManifest>(json, Json) ?? throw new InvalidDataException("Ungültiges Manifest.");
        var routes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Subviews must be present, though the list may be empty. Each needs a name of 1 to 100
        // characters and a unique route under "views/" whose segments are lowercase, starting with
        // a letter.
        if (manifest.Subviews is null || manifest.Subviews.Any(v => v is not { Name.Length: > 0 and <= 100 } ||
            v.Route is null || !v.Route.StartsWith("views/", StringComparison.Ordinal) || !SafeRelative(v.Route) ||
            v.Route.Split('/').Any(p => !Regex.IsMatch(p, "^[a-z][a-z0-9-]*$")) || !routes.Add(v.Route)))
            throw new InvalidDataException("Subviews benötigen eindeutige lokale Routen unter views/ und einen Namen.");
        if (manifest.OutlineColors is { IsValid: false }) throw new InvalidDataException("Outline-Farben müssen CT und T als #RRGGBB enthalten.");
        if (manifest.Logo is not null && (!SafeRelative(manifest.Logo) || !new[] { ".png", ".jpg", ".jpeg", ".webp" }
            .Contains(Path.GetExtension(manifest.Logo), StringComparer.OrdinalIgnoreCase)))
            throw new InvalidDataException("HUD-Logo muss eine lokale PNG-, JPEG- oder WebP-Datei unter wwwroot sein.");
        // The entry point is fixed to "index.html", and prerelease tags are limited to lowercase
        // letters, digits and hyphens, which is what CompareVersions expects.
        if (manifest.Id is null || !Regex.IsMatch(manifest.Id, "^[a-z][a-z0-9-]{0,63}$")
            || manifest.Version is null || !Regex.IsMatch(manifest.Version, "^[0-9]+\\.[0-9]+\\.[0-9]+(-[a-z0-9-]+)?$")
            || manifest.Name is not { Length: > 0 and <= 100 } || manifest.ApiVersion != 2
            || manifest.Runtime is not ("blazor-wasm" or "web" or "lhm") || manifest.EntryPoint != "index.html")
            throw new InvalidDataException("HUD-Paketformat oder API-Version wird nicht unterstützt.");
        return manifest;
    }
}

public static class HudPanelSchema
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static HudPanelSection[] Read(string file)
    {
        // A missing panel.json simply means the HUD has no panel.
        if (!File.Exists(file)) return [];
        if (new FileInfo(file).Length > 64 * 1024)
            throw new InvalidDataException("panel.json ist zu groß (maximal 64 KiB).");
        var panel = JsonSerializer.Deserialize<HudPanelSection[]>(File.ReadAllText(file), Json)
            ?? throw new InvalidDataException("Ungültiges Panel.");
        if (panel.Length > 16) throw new InvalidDataException("Maximal 16 Panelabschnitte erlaubt.");
        var sections = new HashSet<string>(StringComparer.Ordinal);
        foreach (var section in panel)
        {
            // Section names must be unique; Name and Label accept null, so a missing field fails
            // validation instead of throwing.
            if (section is null || !Name(section.Name!) || !Label(section.Label!) || !sections.Add(section.Name!)
                || section.Inputs is null || section.Inputs.Length > 64) throw new InvalidDataException("Ungültiger oder doppelter Panelabschnitt.");
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var input in section.Inputs)
            {
                // Enum.IsDefined rejects numeric type values that fall outside the declared enum
                // members.
                if (input is null || !Name(input.Name!) || !Label(input.Label!) || !names.Add(input.Name!) || !Enum.IsDefined(input.Type))
                    throw new InvalidDataException("Ungültiges oder doppeltes Panelfeld.");
                // Choice names must be distinct, at most 64 per field, and free of control
                // characters.
                if (input.Values is { } values && (values.Length > 64 || values.Any(c => c is null || !ChoiceValue(c.Name!) || !Label(c.Label!))
                    || values.Select(c => c.Name).Distinct().Count() != values.Length))
                    throw new InvalidDataException("Ungültige Panelauswahl.");
                if (input.Type == HudPanelFieldType.Select && input.Values is not { Length: > 0 })
                    throw new InvalidDataException("Auswahlwerte fehlen.");
            }
        }
        return panel;
    }
    private static bool Name(string value) => value is not null && Regex.IsMatch(value, "^[a-zA-Z][a-zA-Z0-9_-]{0,63}$");
    private static bool Label(string value) => value is { Length: > 0 and <= 160 };
    private static bool ChoiceValue(string value) => value is { Length: > 0 and <= 160 }
        && !value.Any(char.IsControl);
}

internal static class LhmPackage
{
    /// <summary>
    /// Converts a legacy manifest, which must be for game "cs2". The id comes from the name: "My
    /// Cool HUD!" becomes "my-cool-hud" and then "lhm-my-cool-hud". The 59-character cap plus the
    /// four-character prefix fits the 64-character id rule, and ReadManifest validates the version
    /// afterwards.
    /// </summary>
    public static string Manifest(string text, bool thumbnail)
    {
        var root = System.Text.Json.Nodes.JsonNode.Parse(text)?.AsObject() ?? throw new InvalidDataException("Ungültiges LHM-Manifest.");
        if (root["game"]?.GetValue<string>() != "cs2") throw new InvalidDataException("LHM-/JT-Import unterstützt ausschließlich CS2-HUDs.");
        var name = root["name"]?.GetValue<string>() ?? throw new InvalidDataException("HUD-Name fehlt.");
        var version = root["version"]?.GetValue<string>() ?? throw new InvalidDataException("HUD-Version fehlt.");
        var ascii = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (ascii.Length is > 59 or 0) throw new InvalidDataException("HUD-Name kann nicht als Paketkennung verwendet werden.");
        var manifest = new HudPackageManifest("lhm-" + ascii, version, name, 2, "lhm", "index.html") { Logo = thumbnail ? "thumb.png" : null };
        return JsonSerializer.Serialize(manifest, HudPanelSchema.Json);
    }

    /// <summary>
    /// Legacy "action" inputs without a label get a copy of their name, so they pass
    /// HudPanelSchema's label check.
    /// </summary>
    public static void NormalizePanel(string path)
    {
        if (!File.Exists(path)) return;
        if (new FileInfo(path).Length > 64 * 1024)
            throw new InvalidDataException("HUD-Panel ist zu groß.");
        var root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))?.AsArray()
            ?? throw new InvalidDataException("Ungültiges HUD-Panel.");
        foreach (var section in root)
        {
            var inputs = section?["inputs"]?.AsArray() ?? throw new InvalidDataException("HUD-Panel benötigt Eingabefelder.");
            foreach (var input in inputs)
                if (input?["label"] is null && input?["type"]?.GetValue<string>() == "action")
                    input["label"] = input["name"]?.DeepClone();
        }
        // The unmodified panel is kept alongside as panel.json.original; File.Copy throws if that
        // file already exists.
        File.Copy(path, path + ".original");
        File.WriteAllText(path, root.ToJsonString());
    }
}
