/*
 * Keeps each installed HUD package's panel settings as one JSON file per id and version, checks
 * them against that package's panel schema, and sends changes to live watchers. Reads, writes and
 * publishing all run inside the library's workspace scope and then under `gate`, so a save, a
 * library refresh and a watcher signing up never interleave. Saves use revision numbers: a draft
 * is accepted only if it was built from the stored revision. A version with no file yet takes over
 * the matching values from the newest older version that has one. `Watch` registers a bounded
 * channel for each consumer, and `Publish` fans messages out to those channels.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading.Channels;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;

public sealed class HudPanelStore : IDisposable
{
    private readonly HudPackageStore packages;
    private readonly CastLibraryStore library;
    /// <summary>
    /// Worked out again on each access from `library.DataDirectory`, so it follows whatever
    /// workspace directory the library reports at that moment.
    /// </summary>
    private string root => Path.Combine(library.DataDirectory, "hud-panels");
    private readonly object gate = new();
    /// <summary>
    /// Keyed by "id/version". Each watcher owns one channel in the list, and a key is dropped once
    /// its list is empty.
    /// </summary>
    private readonly Dictionary<string, List<Channel<HudPanelMessage>>> listeners = new();
    public HudPanelStore(HudPackageStore packages, CastLibraryStore library, string directory)
    {
        this.packages = packages;
        this.library = library;
        library.Changed += LibraryChanged;
    }
    /// <summary>
    /// Needs exactly one known package with this id and version. If none matches, or its Panel is
    /// null, this throws `InvalidDataException`; if more than one matches, `SingleOrDefault` throws
    /// instead.
    /// </summary>
    public HudPanelSection[] Schema(string id, string version) =>
        packages.KnownVersions().SingleOrDefault(p => p.Manifest.Id == id && p.Manifest.Version == version)?.Panel
        ?? throw new InvalidDataException(UiText.T("HUD nicht installiert."));
    /// <summary>
    /// `Schema` is called only for its check, so no path is built for a HUD that is not installed.
    /// </summary>
    private string FilePath(string id, string version) { Schema(id, version); return Path.Combine(root, id, version + ".json"); }
    /// <summary>
    /// Order is always library workspace scope first, then `gate`. `gate` is a Monitor lock, so
    /// methods nested inside it can take it again on the same thread.
    /// </summary>
    private T InWorkspace<T>(Func<T> action) =>
        library.InCurrentWorkspace(() => { lock (gate) return action(); });
    public HudPanelState Load(string id, string version) =>
        InWorkspace(() => Read(id, version));
    public HudPanelState Snapshot(string id, string version) =>
        InWorkspace(() => Enrich(id, version, Read(id, version)));
    public int ConnectedOutputs(string id, string version)
    { lock (gate) return listeners.TryGetValue(id + "/" + version, out var values) ? values.Count : 0; }
    // HUD writes only apply to the workspace they were made in. Switching workspace cannot
    // redirect a change to the newly selected workspace.
    public HudPanelState Patch(string id, string version, Action<HudPanelState> change, string expectedDirectory) =>
        library.InWorkspace(expectedDirectory, () => InWorkspace(() =>
    {
        var state = Read(id, version); change(state); return Save(id, version, state);
    }));
    /// <summary>
    /// Reading can write a file. When no file exists, `Inherit` may copy values forward from an
    /// older version and save them. The result always passes through `Normalize`, which fills in
    /// defaults and rejects bad content.
    /// </summary>
    private HudPanelState Read(string id, string version)
    {
        string path = FilePath(id, version);
        var state = File.Exists(path)
            ? JsonSerializer.Deserialize<HudPanelState>(File.ReadAllText(path), HudPanelSchema.Json)
                ?? throw new InvalidDataException(UiText.T("Ungültige Panelkonfiguration."))
            : Inherit(id, version);
        return Normalize(id, version, state);
    }
    /// <summary>
    /// Picks the highest older known version that has a saved file. With files for 1.0 and 1.2,
    /// asking for 2.0 uses 1.2. With no such version it returns revision 0 with empty values and
    /// writes nothing.
    /// </summary>
    private HudPanelState Inherit(string id, string version)
    {
        var prior = packages.KnownVersions().Where(p => p.Manifest.Id == id
            && HudPackageStore.CompareVersions(p.Manifest.Version, version) < 0
            && File.Exists(Path.Combine(root, id, p.Manifest.Version + ".json")))
            .OrderByDescending(p => p.Manifest.Version, Comparer<string>.Create(HudPackageStore.CompareVersions)).FirstOrDefault();
        if (prior is null) return new(0, []);
        var old = JsonSerializer.Deserialize<HudPanelState>(File.ReadAllText(Path.Combine(root, id, prior.Manifest.Version + ".json")), HudPanelSchema.Json)
            ?? throw new InvalidDataException(UiText.T("Ungültige bisherige Panelkonfiguration."));
        // The older file is checked here because `ProjectValues` reads `Values` without checking
        // it.
        if (old.Values is null || old.Revision < 0 || old.Values.Any(s => s.Value is null)) throw new InvalidDataException(UiText.T("Ungültige bisherige Panelkonfiguration."));
        // The carried state is saved at revision 1, so the first `Save` must send a draft with
        // revision 1, not 0.
        var carried = Project(id, prior.Manifest.Version, version, old) with { Revision = 1 };
        Write(id, version, carried); return carried;
    }
    public HudPanelState Project(string id, string sourceVersion, string version, HudPanelState previous) =>
        InWorkspace(() => ProjectValues(id, sourceVersion, version, previous));
    /// <summary>
    /// Starts from the target version's defaults. A value is carried over only if the old schema
    /// has the same section and field name with the same type. Each carried value is tested by
    /// normalizing the whole state again. If that fails, for example because a select option was
    /// removed or an image no longer resolves, the default is put back.
    /// </summary>
    private HudPanelState ProjectValues(string id, string sourceVersion, string version, HudPanelState previous)
    {
        var old = Schema(id, sourceVersion);
        // Normalizing empty values yields every field at its default and keeps the previous
        // revision. A negative revision already throws here.
        var state = Normalize(id, version, new(previous.Revision, []));
        foreach (var section in Schema(id, version))
            foreach (var field in section.Inputs.Where(f => f.Type != HudPanelFieldType.Action))
            {
                var prior = old.FirstOrDefault(s => s.Name == section.Name)?.Inputs
                    .FirstOrDefault(f => f.Name == field.Name);
                if (prior?.Type == field.Type && previous.Values.TryGetValue(section.Name, out var values)
                    && values.TryGetValue(field.Name, out var value))
                {
                    var original = state.Values[section.Name][field.Name];
                    // `Clone` detaches the element from the previous state's JSON document, so the
                    // projected state does not depend on that document staying alive.
                    state.Values[section.Name][field.Name] = value.Clone();
                    try { state = Normalize(id, version, state); }
                    catch (InvalidDataException) { state.Values[section.Name][field.Name] = original; }
                }
            }
        return state;
    }
    /// <summary>
    /// The full text is written to a ".tmp" file first and then moved over the target. If writing
    /// or moving fails, `finally` deletes the leftover temp file.
    /// </summary>
    private void Write(string id, string version, HudPanelState state)
    {
        string path = FilePath(id, version); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(state, HudPanelSchema.Json)); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Rejects null values, a negative revision, a null section, an unknown section, or any key
    /// that is not a non-action input of its section. It then builds fresh dictionaries in schema
    /// order. Missing fields get defaults: false for checkboxes, an empty array for image lists,
    /// and "" for all others.
    /// </summary>
    private HudPanelState Normalize(string id, string version, HudPanelState state)
    {
        var schema = Schema(id, version);
        if (state.Values is null || state.Revision < 0 || state.Values.Any(s => s.Value is null || !schema.Any(def => def.Name == s.Key
            && s.Value.Keys.All(key => def.Inputs.Any(f => f.Name == key && f.Type != HudPanelFieldType.Action))))) throw new InvalidDataException(UiText.T("Unbekannte Panelfelder oder ungültige Revision."));
        var values = new Dictionary<string, Dictionary<string, JsonElement>>();
        foreach (var section in schema) {
            var out_section = values[section.Name] = [];
            foreach (var field in section.Inputs.Where(f => f.Type != HudPanelFieldType.Action)) {
                JsonElement value = state.Values.TryGetValue(section.Name, out var old_section)
                    && old_section.TryGetValue(field.Name, out var old) ? old
                    : field.Type == HudPanelFieldType.Checkbox ? JsonSerializer.SerializeToElement(false)
                    : field.Type == HudPanelFieldType.Images ? JsonSerializer.SerializeToElement(Array.Empty<string>()) : JsonSerializer.SerializeToElement("");
                // Image lists may hold at most 16 strings, each passing `ImageOk`. Every other
                // non-checkbox type, including Player, Team and Match, must be a string of up to
                // 4096 characters.
                bool ok = field.Type switch {
                    HudPanelFieldType.Checkbox => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                    HudPanelFieldType.Images => value.ValueKind == JsonValueKind.Array && value.GetArrayLength() <= 16
                        && value.EnumerateArray().All(v => v.ValueKind == JsonValueKind.String && ImageOk(v.GetString())),
                    _ => value.ValueKind == JsonValueKind.String && value.GetString()!.Length <= 4096
                };
                // "" stands for "nothing chosen"; any other value must be one of the field's
                // option names.
                if (ok && field.Type == HudPanelFieldType.Select) ok = value.GetString() == "" || field.Values.Any(c => c.Name == value.GetString());
                if (ok && field.Type == HudPanelFieldType.Image) ok = ImageOk(value.GetString());
                if (!ok) throw new InvalidDataException(UiText.F(UiText.T("Ungültiger Wert: {0} / {1}."), section.Label, field.Label));
                out_section[field.Name] = value.Clone();
            }
        }
        return new(state.Revision, values);
    }
    /// <summary>
    /// A stored revision of 3 accepts a draft at 3 and writes 4, while a draft at 2 is rejected.
    /// `checked` makes an increment past int.MaxValue throw `OverflowException` instead of
    /// wrapping.
    /// </summary>
    public HudPanelState Save(string id, string version, HudPanelState draft) =>
        InWorkspace(() =>
    {
        var current = Read(id, version);
        if (current.Revision != draft.Revision)
            throw new InvalidDataException(UiText.T("Das Panel wurde inzwischen geändert. Bitte neu laden."));
        var state = Normalize(id, version, draft with { Revision = checked(current.Revision + 1) });
        Write(id, version, state);
        // Saving and pushing happen in one library lock, so a switching thread cannot
        // slip between persistence and delivery.
        Publish(id + "/" + version, new HudPanelMessage(id, version, Enrich(id, version, state)));
        // Normalizing again builds new dictionaries, so the caller's result does not share value
        // dictionaries with the state just published.
        return Normalize(id, version, state);
    });
    /// <summary>
    /// Adds lookup data for fields of type Player, Team and Match that have a non-empty value.
    /// Players are matched by SteamId and teams and matches by Id. When no entry is found, the
    /// reference is still added, with the last flag set to true.
    /// </summary>
    private HudPanelState Enrich(string id, string version, HudPanelState state)
    {
        CastLibrary cast = library.Load(); Dictionary<string, Dictionary<string, HudPanelReference>> refs = [];
        foreach (var section in Schema(id, version)) foreach (var field in section.Inputs) {
            var key = state.Text(section.Name, field.Name);
            if (string.IsNullOrEmpty(key)) continue; HudPanelReference? reference = null;
            // A referenced team/match/player may disappear from the local library.
            // The configuration remains valid and is shown as removed instead.
            if (field.Type == HudPanelFieldType.Player) { var player = cast.Players.Find(p => p.SteamId == key);
                reference = new(key, PlayerNameText.Plain(player?.Name), player?.Avatar, player?.TeamId, player is null); }
            if (field.Type == HudPanelFieldType.Team) { var team = cast.Teams.Find(t => t.Id == key);
                reference = new(key, team?.Name, team?.Logo, null, team is null); }
            if (field.Type == HudPanelFieldType.Match) { var match = cast.Matches.Find(m => m.Id == key);
                reference = new(key, match?.Name, null, null, match is null); }
            if (reference is not null) { refs.TryAdd(section.Name, []); refs[section.Name][field.Name] = reference; }
        }
        return state with { References = refs };
    }
    /// <summary>
    /// With `expectedDirectory`, it calls itself again inside that workspace without the argument.
    /// Actions are never saved. The method only checks the action and sends it with a new Guid,
    /// then returns how many channels accepted the message.
    /// </summary>
    public int Fire(string id, string version, string section, string name, string value, string? expectedDirectory = null)
    {
        if (expectedDirectory is not null) return library.InWorkspace(expectedDirectory, () => Fire(id, version, section, name, value));
        return InWorkspace(() =>
    {
        var panel = Schema(id, version).SingleOrDefault(s => s.Name == section)?.Inputs
            .SingleOrDefault(f => f.Name == name && f.Type == HudPanelFieldType.Action);
        if (panel is null) throw new InvalidDataException(UiText.T("Aktion unbekannt."));
        // If the action lists options, the value must name one of them; if it lists none, the
        // value must be null.
        if (panel.Values is { Length: > 0 } ? !panel.Values.Any(c => c.Name == value) : value is not null)
            throw new InvalidDataException(UiText.T("Aktionswert ungültig."));
        return Publish(id + "/" + version, new HudPanelMessage(id,version,null,new(Guid.NewGuid(),section,name,value)));
    });
    }
    /// <summary>
    /// Callers hold `gate`. `TryWrite` fails once a channel holds 64 unread messages, or if the
    /// channel is already completed. That channel is then completed with an `IOException`, which
    /// ends its reader. The channel stays in `listeners` until its watcher's `finally` block
    /// removes it.
    /// </summary>
    private int Publish(string key, HudPanelMessage message) {
        if (!listeners.TryGetValue(key, out var channels)) return 0; int delivered=0;
        foreach (var channel in channels) { if (channel.Writer.TryWrite(message)) delivered++;
            else channel.Writer.TryComplete(new IOException(UiText.T("HUD-Panel-Verbindung zu langsam. Neu verbinden.")));} return delivered;
    }
    /// <summary>
    /// The first snapshot is written and the channel registered in one `gate` section, so no
    /// publish can fall between them: the first message is the current state, and no later change
    /// is missed. `finally` runs even if that first read throws, so `EndUse` is always matched.
    /// </summary>
    public async IAsyncEnumerable<HudPanelMessage> Watch(string id, string version, [EnumeratorCancellation] CancellationToken token)
    {
        Guid use = packages.BeginUse(id, version); string key = id + "/" + version;
        Channel<HudPanelMessage> channel = Channel.CreateBounded<HudPanelMessage>(
            new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.Wait });
        try {
            InWorkspace(() => {
                channel.Writer.TryWrite(new(id, version, Enrich(id, version, Read(id, version)))); lock (gate)
                { if (!listeners.TryGetValue(key, out var current)) listeners[key] = current = []; current.Add(channel); }
                return true; });
            await foreach (var message in channel.Reader.ReadAllAsync(token)) yield return message;
        }
        finally {
            lock (gate) { if (listeners.TryGetValue(key, out var current)) { current.Remove(channel); if (current.Count == 0) listeners.Remove(key); } }
            packages.EndUse(use);
        }
    }
    /// <summary>
    /// Sends a fresh enriched snapshot for every watched key. If reading fails with an IO, data or
    /// JSON error, that key's channels are completed with the exception so their watchers stop.
    /// Other exceptions go back to whatever raised `Changed`.
    /// </summary>
    private void LibraryChanged() =>
        InWorkspace(() =>
    {
        foreach (var key in listeners.Keys.ToArray()) {
            string[] parts = key.Split('/');
            try { Publish(key, new(parts[0], parts[1], Enrich(parts[0], parts[1], Read(parts[0], parts[1])))); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException) {
                foreach (var channel in listeners[key]) channel.Writer.TryComplete(ex); }
        }
        return true;
    });
    /// <summary>
    /// An empty string is allowed, but null is not. Otherwise the URL must start with
    /// "/cast-media/", which is 12 characters, and the rest must resolve: "/cast-media/a.png"
    /// checks `ResolveImage("a.png")`.
    /// </summary>
    private bool ImageOk(string? url) => url == "" || url?.StartsWith("/cast-media/", StringComparison.Ordinal) == true
        && library.ResolveImage(url[12..]) is not null;
    /// <summary>
    /// Channels are completed without an error, so watchers end normally. Each watcher's `finally`
    /// block then removes its own entry.
    /// </summary>
    public void Dispose()
    {
        library.Changed -= LibraryChanged;
        lock (gate) foreach (var channels in listeners.Values)
            foreach (var channel in channels) channel.Writer.TryComplete();
    }
}
