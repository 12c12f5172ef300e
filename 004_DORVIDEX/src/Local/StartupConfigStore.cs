/*
 * Keeps a per-account list of named startup configs in one JSON file, with every read and write
 * serialized by a single lock and Changed raised after mutations. Snapshot is the raw read and
 * seeds the file with the embedded default when it is absent. List, Get and Save see the list
 * through StandardStartupConfigs.Consolidate, which hides duplicate standard configs and maps
 * their ids to the retained one. SelectAccount switches the storage directory, so it must run
 * before account-specific reads. Deploy writes a config into a CS2 cfg folder under a content-hash
 * name, and StartupConfigUpgrade appends the TrueView setting where it is missing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;

/// <summary>A named startup config.</summary>
public sealed record StartupConfig(string Id, string Name, string Content);
/// <summary>Durable local startup-config list; presentation layers render <see cref="Snapshot"/>.</summary>
public sealed class StartupConfigStore
{
    /// <summary>
    /// The file path is recomputed from directory on each access, so it follows SelectAccount;
    /// SettingsDirectory is kept separately for launch settings.
    /// </summary>
    private string directory; private string file => Path.Combine(directory, "startup-configs.json"); public const string DefaultId = "dorvidex-default"; private readonly object gate = new(); public string SettingsDirectory { get; private set; }
    public StartupConfigStore(string directory) { this.directory = directory; SettingsDirectory = directory; }
    /// <summary>
    /// The marker is written even when no config file exists, so the TrueView migration runs at
    /// most once per directory; consolidation here only remaps the selection and does not rewrite
    /// the file.
    /// </summary>
    public void SelectAccount(string personalDirectory, string settingsDirectory) { lock (gate) { directory = personalDirectory; SettingsDirectory = settingsDirectory; var marker = Path.Combine(directory, "trueview-status-migrated"); if (!File.Exists(marker)) { if (File.Exists(file)) { var current = Snapshot(); var migrated = current.Select(c => c with { Content = StartupConfigUpgrade.AddTrueViewIfMissing(c.Content) }).ToArray(); if (!current.SequenceEqual(migrated)) Write(migrated); } SettingsFileStore.Write(marker, "1"); } if (File.Exists(file)) { var (_, aliases) = StandardStartupConfigs.Consolidate(Snapshot()); RemapSelection(aliases); } } Changed?.Invoke(); }
    /// <summary>
    /// Cloud configs count as existing for duplicate and name checks but are never written locally;
    /// the selection is only read when preserveSelection is set.
    /// </summary>
    public void ImportLegacy(string marker, IEnumerable<StartupConfig> source, bool preserveSelection = false, IEnumerable<StartupConfig>? cloudConfigs = null)
    { lock (gate) { if (File.Exists(marker)) return; var configs = Snapshot().ToList(); var resolvedExisting = configs.Concat(cloudConfigs ?? Array.Empty<StartupConfig>()).ToList(); var before = configs.Count; var default_ = Default(); var selected = preserveSelection ? GameLaunchSettings.Load(SettingsDirectory).StartupConfigId : null; string? newSelection = null; foreach (var source_ in source)
    {
        // The config is upgraded before comparison so that equivalence is judged on normalized
        // content.
        var config = source_ with { Content = StartupConfigUpgrade.AddTrueViewIfMissing(source_.Content) };
        var equivalent = StandardStartupConfigs.Equivalent(config, resolvedExisting);
        // If the skipped config was selected, the selection moves to the kept equivalent.
        if (equivalent is not null) { if (config.Id == selected && equivalent.Id != selected) newSelection = equivalent.Id; continue; }
        // A config matching the built-in default, or an identical id and content, is dropped.
        if (StandardStartupConfigs.Equivalent(config, [default_]) is not null || resolvedExisting.Any(c => c.Id == config.Id && c.Content == config.Content)) continue;
        // An id clash with different content gets a new id: lowercase hex SHA-256 of the
        // serialized record. If that id also exists, the config is skipped.
        var id = config.Id; if (resolvedExisting.Any(c => c.Id == id)) { var bytes = JsonSerializer.SerializeToUtf8Bytes(config); id = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(); if (config.Id == selected) newSelection = id; if (resolvedExisting.Any(c => c.Id == id)) continue; }
        // Names are unique case-insensitively. "Foo" becomes "Foo (2)", then "Foo (3)"; the base
        // is cut so the total stays within 100 characters, and suffixes never stack.
        var name = config.Name; for (var n = 2; resolvedExisting.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); n++) { var suffix = $" ({n})"; name = config.Name[..Math.Min(config.Name.Length, 100 - suffix.Length)] + suffix; }
        // Adding to resolvedExisting makes later entries in the same source collide with this one.
        var imported = config with { Id = id, Name = name }; configs.Add(imported); resolvedExisting.Add(imported); }
        // The marker is written even when nothing was imported, but Changed fires only if the list
        // grew.
        if (configs.Count != before) Write(configs.ToArray()); if (newSelection is not null) GameLaunchSettings.RemapSelection(SettingsDirectory, selected!, newSelection); SettingsFileStore.Write(marker, "1"); if (configs.Count == before) return; } Changed?.Invoke(); }

    private void RemapSelection(IReadOnlyDictionary<string, string> aliases)
    {
        // Nothing was merged, so launch settings are not read.
        if (aliases.Count == 0) return;
        var selected = GameLaunchSettings.Load(SettingsDirectory).StartupConfigId;
        // Only a selection pointing at a merged-away id is rewritten.
        if (aliases.TryGetValue(selected, out var retained)) GameLaunchSettings.RemapSelection(SettingsDirectory, selected, retained);
    }
    /// <summary>Replaces the complete durable list only when a background read is still current, avoiding merge and remap races.</summary>
    public void ApplySynchronized(StartupConfig[] expected, StartupConfig[] replacement, IReadOnlyDictionary<string, string>? aliases = null) { lock (gate) { if (!Snapshot().SequenceEqual(expected)) throw new InvalidDataException(UiText.T("Startconfigs inzwischen geändert.")); if (aliases is not null) RemapSelection(aliases); if (expected.SequenceEqual(replacement)) return; Write(replacement); } Changed?.Invoke(); }
    public event Action? Changed;
    /// <summary>
    /// The embedded resource is read on every call, returning a fresh record.
    /// </summary>
    public static StartupConfig Default() { using var stream = typeof(StartupConfigStore).Assembly.GetManifestResourceStream("DORVIDEX.Startup.default.cfg")!; using var reader = new StreamReader(stream); return new(DefaultId, "dorviDex Standard", reader.ReadToEnd()); }
    /// <summary>
    /// Returns the consolidated view without persisting it.
    /// </summary>
    public StartupConfig[] List() => StandardStartupConfigs.Consolidate(Snapshot()).Configs;
    /// <summary>
    /// Creates the file with the default on first read; a JSON null throws.
    /// </summary>
    public StartupConfig[] Snapshot() { lock (gate) { if (!File.Exists(file)) Write([Default()]); return JsonSerializer.Deserialize<StartupConfig[]>(File.ReadAllText(file)) ?? throw new InvalidDataException(UiText.T("Startconfigs konnten nicht gelesen werden.")); } }
    /// <summary>
    /// Aliases let ids of merged duplicates still resolve to the retained config.
    /// </summary>
    public StartupConfig Get(string id) { var (configs, aliases) = StandardStartupConfigs.Consolidate(Snapshot()); var effectiveId = aliases.GetValueOrDefault(id, id); return configs.SingleOrDefault(c => c.Id == effectiveId) ?? throw new InvalidDataException(UiText.T("Die ausgewählte dorviDex-Startconfig ist nicht mehr verfügbar.")); }
    public StartupConfig Save(StartupConfig? original, string name, string content)
    {
        // The name is trimmed and must be 1 to 100 characters; content must be at most 262,144
        // UTF-8 bytes with no NUL characters.
        name = name.Trim(); if (name.Length is < 1 or > 100) throw new InvalidDataException(UiText.T("Bitte einen Namen mit höchstens 100 Zeichen eingeben.")); if (content.Contains('\0') || System.Text.Encoding.UTF8.GetByteCount(content) > 262_144) throw new InvalidDataException(UiText.T("Eine Config darf maximal 256 KiB groß sein und keine Nullzeichen enthalten."));
        // Record equality compares Id, Name and Content, so a stale original throws. New ids are
        // 32-hex GUIDs. The consolidated list is written, so merged duplicates are removed from
        // the file here.
        lock (gate) { var (current, aliases) = StandardStartupConfigs.Consolidate(Snapshot()); var configs = current.ToList(); if (original is not null && configs.SingleOrDefault(c => c.Id == original.Id) != original) throw new InvalidDataException(UiText.T("Die Config wurde inzwischen geändert. Bitte neu laden.")); if (configs.Any(c => c.Id != original?.Id && c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException(UiText.T("Dieser Configname ist bereits vergeben.")); var config = new StartupConfig(original?.Id ?? Guid.NewGuid().ToString("N"), name, content); if (original is null) configs.Add(config); else configs[configs.FindIndex(c => c.Id == original.Id)] = config; RemapSelection(aliases); Write(configs.ToArray()); Changed?.Invoke(); return config; }
    }
    /// <summary>
    /// The temporary file sits beside the target, and the move overwrites it; finally removes the
    /// temporary file if the move failed.
    /// </summary>
    private void Write(StartupConfig[] configs) { Directory.CreateDirectory(directory); var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.WriteAllText(temp, JsonSerializer.Serialize(configs)); File.Move(temp, file, true); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    /// <summary>Installs content under a content-hashed name without overwriting existing files.</summary>
    public string Deploy(StartupConfig config, string cs2) { if (!GsiInstaller.IsCs2(cs2)) throw new InvalidDataException(UiText.T("Bitte eine gültige CS2-Installation auswählen.")); var bytes=System.Text.Encoding.UTF8.GetBytes(config.Content); var versioned="dorvidex-startup-"+Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()+".cfg"; var path=Path.Combine(cs2,"game","csgo","cfg",versioned); if(File.Exists(path)) { if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||!File.ReadAllBytes(path).SequenceEqual(bytes)) throw new IOException(UiText.T("Die dorviDex-Startdatei wurde verändert. Vorhandene Dateien werden nicht überschrieben.")); return versioned; } var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; try { File.WriteAllBytes(temp,bytes); File.Move(temp,path); } finally { if(File.Exists(temp)) File.Delete(temp); } return versioned; }
}

/// <summary>Appends <c>cl_trueview_show_status 0</c> to configs that do not mention the setting.</summary>
public static partial class StartupConfigUpgrade
{
    /// <summary>
    /// Neighbouring letters, digits or underscores prevent a match, so only the standalone token
    /// counts, even inside a comment.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<![A-Za-z0-9_])cl_trueview_show_status(?![A-Za-z0-9_])", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex TrueViewSetting();
    public static string AddTrueViewIfMissing(string content)
    {
        if (TrueViewSetting().IsMatch(content)) return content;
        // CRLF wins if present; a lone CR is used only when there is no LF. For example, "a\rb\n"
        // yields "\n".
        var newline = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : content.Contains('\r') && !content.Contains('\n') ? "\r" : "\n";
        // An empty input gets no separator, so "" becomes "cl_trueview_show_status 0\n".
        var separator = content.Length == 0 || content.EndsWith('\r') || content.EndsWith('\n') ? "" : newline;
        return content + separator + "cl_trueview_show_status 0" + newline;
    }
}
/// <summary>
/// Unknown JSON properties make deserialization fail.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandlingAttribute(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record HudRequirements
{
    /// <summary>
    /// Unlike the arrays, this is not required, so JSON may omit it.
    /// </summary>
    public string MinimumDorvidexVersion { get; init; }
    public required string[] RequiredFeatures { get; init; }
    public required string[] OptionalFeatures { get; init; }
}
