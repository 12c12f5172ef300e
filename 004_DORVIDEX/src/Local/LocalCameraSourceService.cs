/*
 * Stores per-match camera choices for players in a JSON settings file in the library's data
 * directory, and publishes them to a camera relay through three registered adapters (USB, "ndi"
 * and network). Every library or relay change rebuilds an immutable Context snapshot under `gate`.
 * Snapshots, access scopes and the read properties all consume that snapshot, while the USB and
 * "ndi" discovery lists sit beside it and are cleared whenever the workspace revision changes.
 * Edits go through EditCameraSettings, which checks the caller's CameraSettingsContext, then
 * reads, mutates, validates and atomically replaces the file. The public callers then refresh the
 * context and the relay's outputs. Capture runs hand the chosen device record to the injected
 * capture interfaces and turn their failures into session states.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dorvidex.RemoteBridge.Core;
namespace DORVIDEX.Local;

/// <summary>
/// The constructor subscribes to library, relay and capture events and registers three adapters, so
/// DisposeAsync must run to remove those subscriptions and registrations.
/// </summary>
public sealed class LocalCameraSourceService : IAsyncDisposable
{
    public const string AdapterId = "local-usb";
    public const string NdiAdapterId = "local-ndi";
    /// <summary>
    /// This is 1,048,576 bytes. It is checked against the file length before reading, against the
    /// bytes actually read, and against the serialized output before any write.
    /// </summary>
    private const int MaximumSettingsBytes = 1024 * 1024;
    /// <summary>
    /// Snapshot and NdiSnapshot rescan for a selected device that is absent only when the last
    /// successful scan is at least this old. A missing device therefore triggers at most one rescan
    /// every ten seconds, unless the list was marked unloaded.
    /// </summary>
    private static readonly TimeSpan MissingDeviceRetry = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads. Disallowing unmapped
    /// members makes any unknown JSON property throw during deserialization, so such a file is
    /// treated as unreadable settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// These are shared fallback choices. Browser is what a player without a stored device gets
    /// while the context is valid, and None is what every player gets while it is not.
    /// </summary>
    private static readonly LocalCameraSelection Browser = new("browser", null);
    private static readonly LocalCameraSelection None = new("none", null);
    private readonly CastLibraryStore library;
    private readonly PlayercamLocalService cameras;
    private readonly IUsbCameraCapture capture;
    private readonly INdiCameraCapture ndiCapture;
    private readonly TimeProvider discoveryClock;
    /// <summary>
    /// These hold timestamps from discoveryClock.GetTimestamp, written only after a successful scan
    /// and read back with GetElapsedTime. Before the first scan they are 0.
    /// </summary>
    private long usbDiscoveryAt;
    private long ndiDiscoveryAt;
    private readonly IDisposable registration;
    private readonly IDisposable ndiRegistration;
    /// <summary>
    /// This lock guards context, both discovery lists, the loaded flags, the error strings,
    /// disposed and the background list. The lock is reentrant, so RefreshContext can call
    /// ResetDiscoveryIfWorkspaceChanged while already holding it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Each semaphore lets only one enumeration of its kind run at a time, while a USB scan and an
    /// "ndi" scan may run concurrently.
    /// </summary>
    private readonly SemaphoreSlim discovering = new(1, 1);
    private readonly SemaphoreSlim ndiDiscovering = new(1, 1);
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// This list holds device-change refresh tasks. Completed ones are pruned on each add, and
    /// DisposeAsync waits up to five seconds for whatever remains.
    /// </summary>
    private readonly List<Task> background = [];
    private Context context = Context.Empty;
    private UsbCameraDevice[] devices = [];
    private NdiCameraSource[] ndiSources = [];
    /// <summary>
    /// This records the workspace revision that the discovery lists belong to. It starts at -1, and
    /// ResetDiscoveryIfWorkspaceChanged overwrites it whenever it sees a different revision.
    /// </summary>
    private long inventoryRevision = -1;
    private bool devicesLoaded;
    private bool ndiLoaded;
    private bool disposed;
    private bool syncing;
    /// <summary>
    /// This counts USB and "ndi" enumerations in flight. It is changed with Interlocked and read
    /// with Volatile, so Busy needs no lock.
    /// </summary>
    private int busy;
    private string? captureError;
    private string? usbDiscoveryError;
    private string? ndiError;
    /// <summary>
    /// When set, settingsError takes precedence over both capture errors in Error and NdiError.
    /// RefreshContext sets it on a failed read or cleanup save and clears it after a successful
    /// read.
    /// </summary>
    private string? settingsError;
    /// <summary>
    /// Besides the network catalogue size, this value caps the choices per match, the length of a
    /// match key and the number of devices accepted from one enumeration.
    /// </summary>
    private const int MaximumNetworkCameras = 128;
    private readonly INetworkCameraCapture networkCapture;
    private readonly IDisposable networkRegistration;
    /// <summary>
    /// Callers must supply the library, the relay service and the USB capture, while the other
    /// dependencies are optional. RunNetwork reports network-runtime-missing when no network
    /// capture is given.
    /// </summary>
    public LocalCameraSourceService(
        CastLibraryStore library,
        PlayercamLocalService cameras,
        IUsbCameraCapture capture,
        INdiCameraCapture? ndiCapture = null,
        INetworkCameraCapture? networkCapture = null,
        TimeProvider? timeProvider = null)
    {
        this.library = library;
        this.cameras = cameras;
        this.capture = capture;
        // Without a real receiver, the placeholder fails every enumeration and run with the reason
        // ndi-runtime-missing, so the rest of the class needs no null checks.
        this.ndiCapture = ndiCapture ?? new MissingNdiCapture();
        discoveryClock = timeProvider ?? TimeProvider.System;
        // The returned handles are disposed in DisposeAsync to take the adapters back out of the
        // relay.
        registration = cameras.RegisterAdapter(new Adapter(this));
        ndiRegistration = cameras.RegisterAdapter(new NdiAdapter(this));
        this.networkCapture = networkCapture!;
        networkRegistration = cameras.RegisterAdapter(new NetworkAdapter(this));
        library.Changed += ContextChanged;
        cameras.Changed += ContextChanged;
        capture.DevicesChanged += DevicesChanged;
        // This builds the first real context. When that context differs from Context.Empty, it
        // also pushes the player selections to the relay and raises Changed.
        RefreshContext();
    }

    public event Action? Changed;

    /// <summary>
    /// The token captures this instance, the data directory and the workspace revision inside one
    /// InCurrentWorkspace call. Later edits pass it back to prove that the caller still works on
    /// the same workspace.
    /// </summary>
    public CameraSettingsContext GetSettingsContext() =>
        library.InCurrentWorkspace(() => new CameraSettingsContext(this, library.DataDirectory, library.WorkspaceRevision));

    /// <summary>
    /// This is true only when the service is not disposed, the token came from this instance, the
    /// revision is unchanged and the directory matches ignoring case. For example, a token taken at
    /// revision 5 stops being current once the library moves to revision 6.
    /// </summary>
    public bool IsCurrent(CameraSettingsContext scope) =>
        library.InCurrentWorkspace(() =>
        {
            lock (gate)
            {
                return !disposed && ReferenceEquals(scope.Service, this)
                    && scope.Revision == library.WorkspaceRevision
                    && string.Equals(scope.Directory, library.DataDirectory, StringComparison.OrdinalIgnoreCase);
            }
        });

    private void RequireCurrent(CameraSettingsContext scope)
    {
        if (!IsCurrent(scope))
        {
            throw new LocalCameraConfigurationException("context-changed");
        }
    }

    /// <summary>
    /// This clears both discovery lists, both loaded flags and the three discovery error strings,
    /// but not settingsError. Devices found in one workspace can therefore never be offered in
    /// another.
    /// </summary>
    private void ResetDiscoveryIfWorkspaceChanged(long revision)
    {
        lock (gate)
        {
            if (inventoryRevision == revision)
            {
                return;
            }
            devices = [];
            ndiSources = [];
            devicesLoaded = false;
            ndiLoaded = false;
            usbDiscoveryError = captureError = ndiError = null;
            inventoryRevision = revision;
        }
    }

    /// <summary>
    /// The reset runs before the read, so a property read right after a workspace switch sees empty
    /// lists rather than the previous workspace's devices.
    /// </summary>
    private T Inventory<T>(Func<T> read) =>
        library.InCurrentWorkspace(() =>
        {
            ResetDiscoveryIfWorkspaceChanged(library.WorkspaceRevision);
            lock (gate)
            {
                return read();
            }
        });

    /// <summary>
    /// The scope is re-checked under the lock right before the write. An enumeration that finished
    /// after a workspace switch throws context-changed and leaves the new workspace's state
    /// untouched.
    /// </summary>
    private void UpdateDiscovery(CameraSettingsContext scope, Action update) =>
        Inventory(() =>
        {
            RequireCurrent(scope);
            update();
            return true;
        });

    /// <summary>
    /// These copy the arrays, so callers hold a snapshot that later scans do not change.
    /// </summary>
    public IReadOnlyList<UsbCameraDevice> Devices => Inventory(() => devices.ToArray());
    public IReadOnlyList<NdiCameraSource> NdiSources => Inventory(() => ndiSources.ToArray());
    public bool UsbScanned => Inventory(() => devicesLoaded);
    public bool NdiScanned => Inventory(() => ndiLoaded);
    public string? UsbDiscoveryError => Inventory(() => usbDiscoveryError);
    public bool Busy => Volatile.Read(ref busy) != 0;
    public string? Error => Inventory(() => settingsError ?? captureError);
    public string? NdiError => Inventory(() => settingsError ?? ndiError);

    /// <summary>
    /// Each handler is invoked separately from the invocation list. A handler that throws therefore
    /// does not skip the remaining ones, and it does not abort the caller.
    /// </summary>
    private void Notify()
    {
        foreach (Delegate changed in Changed?.GetInvocationList() ?? [])
        {
            try { ((Action)changed)(); }
            catch
            {
                // One observer must not stop the camera transaction or other observers.
            }
        }
    }

    /// <summary>
    /// The context is refreshed first. A player without an entry in Choices, which holds only
    /// "usb", "ndi" and "network" entries, gets Browser while the context is valid and None
    /// otherwise.
    /// </summary>
    public LocalCameraSelection Selection(string steamId)
    {
        RefreshContext();
        lock (gate)
        {
            return context.Choices.GetValueOrDefault(steamId, context.Valid ? Browser : None);
        }
    }

    /// <summary>
    /// The read-only wrapper exposes the dictionary of the current context. Contexts are replaced,
    /// never edited, by the shown code.
    /// </summary>
    public (IReadOnlyDictionary<string, LocalCameraSelection> Choices, LocalCameraSelection DefaultSelection) ReadSelections()
    {
        RefreshContext();
        lock (gate)
        {
            return (context.Choices.AsReadOnly(), context.Valid ? Browser : None);
        }
    }
    /// <summary>
    /// Unlike Selection, these lookups do not refresh, and they answer from whatever context is
    /// current.
    /// </summary>
    public bool IsUsbSource(Guid id)
    {
        lock (gate)
        {
            return context.Choices.Values.Any(value => value.Kind == "usb" && value.SourceId == id);
        }
    }

    public bool IsNdiSource(Guid id)
    {
        lock (gate)
        {
            return context.Choices.Values.Any(value => value.Kind == "ndi" && value.SourceId == id);
        }
    }

    /// <summary>
    /// A "none" choice yields null. A device choice yields its SourceId only when the relay grants
    /// viewer access to it. Any other kind falls back to the relay source registered for this
    /// player, and SingleOrDefault throws when the relay lists more than one.
    /// </summary>
    public Guid? SelectedSourceId(string steamId)
    {
        LocalCameraSelection selection = Selection(steamId);
        if (selection.Kind == "none")
        {
            return null;
        }

        if (selection.Kind == "usb" || selection.Kind == "ndi" || selection.Kind == "network")
        {
            return selection.SourceId is { } configured && cameras.HasViewerAccess(configured)
                ? configured
                : null;
        }
        return cameras.GetSources().Where(value => value.SteamId == steamId)
            .Select(value => (Guid?)value.Id).SingleOrDefault();
    }

    /// <summary>
    /// The context's Scope hash is returned only while the context is valid, was built for the
    /// relay's current ReceiverRevision and belongs to the current data directory. In every other
    /// case, including after disposal, the result is null.
    /// </summary>
    private string? AccessScope()
    {
        Context current;
        lock (gate)
        {
            if (disposed)
            {
                return null;
            }
            current = context;
        }
        return current.Valid && current.Revision == cameras.ReceiverRevision
            && string.Equals(current.Directory, library.DataDirectory, StringComparison.OrdinalIgnoreCase)
            ? current.Scope
            : null;
    }

    private void ContextChanged() => RefreshContext();

    /// <summary>
    /// The result holds the non-coach players of both teams whose id passes ValidSteam, sorted
    /// ordinally. Ids that occur on more than one player row are dropped, so if two rows share an
    /// id, neither player gets a camera. A null match yields an empty array.
    /// </summary>
    private static string[] CameraPlayers(CastLibrary data, CastMatch? match)
    {
        return match is null ? []
            : data.Players.Where(value => !value.IsCoach && (value.TeamId == match.TeamA || value.TeamId == match.TeamB)
                && ValidSteam(value.SteamId)).GroupBy(value => value.SteamId).Where(group => group.Count() == 1)
                .Select(group => group.Key).Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Record equality would compare the arrays and dictionaries by reference, so this compares
    /// them by content. That way Changed fires only when something a caller can see has actually
    /// changed.
    /// </summary>
    private static bool Same(Context left, Context right) =>
        left.WorkspaceRevision == right.WorkspaceRevision &&
        left.Directory == right.Directory && left.Match == right.Match &&
        left.Revision == right.Revision && left.Valid == right.Valid &&
        left.Players.SequenceEqual(right.Players) &&
        left.Choices.Count == right.Choices.Count &&
        left.Choices.All(value => right.Choices.TryGetValue(value.Key, out var other) && other == value.Value) &&
        left.NetworkCameras.SequenceEqual(right.NetworkCameras) &&
        left.SavedDevices.SequenceEqual(right.SavedDevices) &&
        left.Overrides.SetEquals(right.Overrides) &&
        left.PlayerPresets.Count == right.PlayerPresets.Count &&
        left.PlayerPresets.All(item => right.PlayerPresets.TryGetValue(item.Key, out var other) && other == item.Value);
    /// <summary>
    /// The lambda runs inside the current workspace and returns whether the new context differs
    /// from the old one. Only on a change does the outer block push the player selections to the
    /// relay and notify.
    /// </summary>
    private void RefreshContext()
    {
        if (library.InCurrentWorkspace(() =>
        {
            CastLibrary data;
            CastMatch? match;
            long revision, workspaceRevision = library.WorkspaceRevision;
            string directory;
            lock (gate)
            {
                // The reset runs inside the same lock as the library load, so the discovery lists
                // and the new context always refer to the same workspace revision.
                ResetDiscoveryIfWorkspaceChanged(workspaceRevision);
                directory = library.DataDirectory;
                data = library.Load();
                match = data.Matches.FirstOrDefault(item => item.Id == data.ActiveMatchId);
                revision = cameras.ReceiverRevision;
            }
            string[] players = CameraPlayers(data, match);
            // Fail closed: never expose USB choices when receiver or match state cannot be trusted.
            if (match is null || revision < 0 || syncing)
            {
                // The unavailable context keeps the player list but has no choices and Valid
                // false. Selection therefore answers None, and AccessScope answers null.
                var unavailable = new Context(directory, workspaceRevision, match?.Id, revision, players,
                    new(StringComparer.Ordinal), [], false);
                bool unchanged;
                lock (gate)
                {
                    unchanged = Same(unavailable, context);
                    context = unavailable;
                }
                return unchanged ? false : true;
            }
            Settings settings;
            // Any failure to read or validate the settings, other than running out of memory,
            // yields an invalid context with no players and the error settings-unavailable.
            try { settings = ReadSettings(directory); settingsError = null; }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                var invalid = new Context(directory, workspaceRevision, match.Id, revision, [],
                    new(StringComparer.Ordinal), [], false);
                lock (gate)
                {
                    // The result also counts as changed when settingsError was still null. The
                    // first failure thus notifies even if the context was already invalid for
                    // another reason.
                    var changed = !Same(invalid, context) || settingsError is null;
                    context = invalid;
                    settingsError = "settings-unavailable";
                    return changed;
                }
            }
            // When the active match has no eligible players but the file still holds choices for
            // it, the match entry is deleted and the file saved before the context is built.
            if (!players.Any() && settings.Matches.GetValueOrDefault(match.Id)?.Count > 0)
            {
                settings.Matches.Remove(match.Id);
                try { SaveSettings(directory, settings); }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // Keep the scope unavailable so the orphaned choice still blocks capture.
                    var invalid = new Context(directory, workspaceRevision, match.Id, revision, [],
                        new(StringComparer.Ordinal), [], false);
                    lock (gate)
                    {
                        bool changed = !Same(invalid, context) || settingsError is null;
                        context = invalid;
                        settingsError = "settings-unavailable";
                        return changed;
                    }
                }
            }
            // Match-level choices override player presets. EffectiveSelections also demotes preset
            // choices that collide on one source to None.
            Dictionary<string, LocalCameraSelection>? choices = settings.Matches.GetValueOrDefault(match.Id);
            var usb = new Dictionary<string, LocalCameraSelection>(StringComparer.Ordinal);
            IEnumerable<StoredNetworkCamera> network = settings.NetworkCameras ?? [];
            var effective = EffectiveSelections(players, choices, settings.PlayerPresets);
            foreach (string player in players)
            {
                LocalCameraSelection? selected = effective.GetValueOrDefault(player);
                if (selected is not null)
                {
                    switch (selected.Kind)
                    {
                        // Device choices are copied exactly as stored.
                        case "usb" or "ndi":
                            usb.Add(player, selected);
                            break;
                        // Network choices are rebuilt from the catalogue, so they carry the
                        // catalogue's current name. A choice whose id is not in the catalogue is
                        // dropped, and SingleOrDefault cannot find two matches because catalogue
                        // ids are validated as distinct.
                        case "network":
                            StoredNetworkCamera? camera = network.SingleOrDefault(item => item.Id == selected.SourceKey);
                            if (camera is not null)
                            {
                                usb.Add(player, new LocalCameraSelection("network", camera.Id, camera.Name));
                            }
                            break;
                    }
                }
            }
            // Overrides lists the players that have a match-level entry, as opposed to an
            // inherited preset.
            var freshContext = new Context(directory, workspaceRevision, match.Id, revision, players, usb,
                network.ToList(), true)
            {
                SavedDevices = settings.SavedDevices ?? [], PlayerPresets = settings.PlayerPresets ?? [],
                Overrides = choices is null ? [] : choices.Keys.Intersect(players, StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal)
            };
            bool notify;
            lock (gate)
            {
                notify = !Same(freshContext, context);
                context = freshContext;
            }
            return notify;
        }))
        {
            // The context is copied under the lock, and the relay and observers are called after
            // the lock is released.
            Context current;
            lock (gate) current = context;
            // The players' choices reach the relay as selections, which it turns into bindings.
            cameras.SetPlayerSelections([.. current.Choices.Select(choice => new CameraPlayerSelection(choice.Key, choice.Value.SourceId))]);
            Notify();
        }
    }

    /// <summary>
    /// This accepts exactly 17 ASCII digits. Null, 16 digits or a letter anywhere all fail.
    /// </summary>
    private static bool ValidSteam(string? value) =>
        value?.Length == 17 && value.All(char.IsAsciiDigit);

    /// <summary>
    /// A device id must be 1 to 1024 characters long, contain no control characters and not be one
    /// of the two reserved names listed here.
    /// </summary>
    private static bool ValidDeviceId(string? value) =>
        value is { Length: > 0 and <= 1024 } and not ("default" or "communications") && !value.Any(char.IsControl);

    /// <summary>
    /// An id must also not be blank and must fit in 1024 UTF-8 bytes. For example, 400 three-byte
    /// characters make 1200 bytes and are rejected even though the id has only 400 characters.
    /// </summary>
    private static bool ValidNdiId(string? value) =>
        value is { Length: > 0 and <= 1024 } && !string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl) &&
        Encoding.UTF8.GetByteCount(value) <= 1024;

    /// <summary>
    /// "browser" and "none" must carry neither key nor name. "usb", "ndi" and "network" need a key
    /// valid for their kind plus a non-null name of at most 256 characters without control
    /// characters. Any other kind, such as "preset", fails.
    /// </summary>
    private static bool ValidChoice(LocalCameraSelection value) =>
        value is not null && (value.Kind is "browser" or "none"
            ? value.SourceKey is null && value.Name is null
            : ((value.Kind == "usb" && ValidDeviceId(value.SourceKey)) || (value.Kind == "ndi" && ValidNdiId(value.SourceKey)) || (value.Kind == "network" && StoredNetworkCamera.ValidId(value.SourceKey))) && value.Name is { Length: <= 256 } &&
              !value.Name.Any(char.IsControl));

    private static string SettingsPath(string directory) =>
        Path.Combine(directory, "camera-inputs.local.json");

    /// <summary>
    /// This reads the current file if it exists. Otherwise it converts the legacy file, and if
    /// neither exists it returns a fresh Settings at version 2. Every result passes
    /// ValidateSettings, which may also add a migrated device catalogue.
    /// </summary>
    private static Settings ReadSettings(string directory)
    {
        string path = SettingsPath(directory);
        Settings settings;
        if (File.Exists(path))
        {
            settings = JsonSerializer.Deserialize<Settings>(ReadSettingsBytes(path), Json)!;
        }
        else
        {
            string legacy = Path.Combine(directory, "usb-cameras.local.json");
            if (!File.Exists(legacy)) return new Settings();
            var source = JsonSerializer.Deserialize<LegacySettings>(ReadSettingsBytes(legacy), Json)!;
            // A legacy file must be version 1 with at most 512 matches. Each match may hold at
            // most 128 choices, each of kind "browser", "none" or "usb".
            if (source is not { Version: 1, Matches.Count: <= 512 } ||
                source.Matches.Any(match => match.Value is null || match.Value.Count > MaximumNetworkCameras ||
                    match.Value.Values.Any(value => value is null || (value.Kind != "browser" && value.Kind != "none" && value.Kind != "usb"))))
            {
                throw new InvalidDataException("Invalid legacy camera settings.");
            }
            // DeviceId becomes SourceKey, and the legacy SourceId is not carried over. The result
            // keeps the default version 2, and nothing is written until an edit saves it in the
            // current format.
            settings = new Settings
            {
                Matches = source.Matches.ToDictionary(
                match => match.Key,
                match => match.Value.ToDictionary(
                    choice => choice.Key,
                    choice => new LocalCameraSelection(choice.Value.Kind, choice.Value.DeviceId, choice.Value.Name),
                    StringComparer.Ordinal),
                StringComparer.Ordinal)
            };
        }
        return ValidateSettings(settings);
    }
    /// <summary>
    /// The version rules are checked here. Version 2 may not list network cameras, versions below 4
    /// may not hold saved devices, and presets need version 4. Every match key must be 1 to 128
    /// characters without control characters, and every match must have at most 128 valid choices
    /// whose non-null SourceIds are distinct, so one device never feeds two players.
    /// </summary>
    private static Settings ValidateSettings(Settings settings)
    {
        if (settings is not { Version: 2 or 3 or 4 } || settings.Matches is null ||
            settings.Matches.Count > 512 || (settings.Version == 2 && settings.NetworkCameras is not null) ||
            !ValidNetworkCatalog(settings.NetworkCameras) || (settings.Version < 4 && settings.SavedDevices is not null) ||
            !ValidDeviceCatalog(settings.SavedDevices) || !ValidPlayerPresets(settings) ||
            settings.Matches.Any(match => string.IsNullOrEmpty(match.Key) || match.Key.Length > MaximumNetworkCameras ||
                match.Key.Any(char.IsControl) || match.Value is null || match.Value.Count > MaximumNetworkCameras ||
                match.Value.Any(choice => !ValidSteam(choice.Key) || !ValidChoice(choice.Value)) ||
                match.Value.Values.Where(choice => choice.SourceId.HasValue).Select(choice => choice.SourceId)
                    .Distinct().Count() != match.Value.Values.Count(choice => choice.SourceId.HasValue)))
        {
            throw new InvalidDataException("Invalid local camera settings.");
        }
        // For versions below 4, the catalogue is derived from the "usb" and "ndi" choices across
        // all matches. DistinctBy keeps the first occurrence of each kind and key, name included,
        // and the settings object is changed in place.
        if (settings.Version < 4)
        {
            List<LocalCameraSelection> migrated = settings.Matches.Values.SelectMany(choices => choices.Values)
                .Where(choice => choice.Kind is "usb" or "ndi")
                .DistinctBy(choice => (choice.Kind, choice.SourceKey)).ToList();
            if (migrated.Count != 0) settings.SavedDevices = migrated;
        }
        else
        {
            // From version 4 on, every "usb" or "ndi" reference in matches or presets must name a
            // catalogue entry by kind and key.
            var known = (settings.SavedDevices ?? []).Select(choice => (choice.Kind, choice.SourceKey)).ToHashSet();
            IEnumerable<LocalCameraSelection> references = settings.Matches.Values.SelectMany(choices => choices.Values);
            if (settings.PlayerPresets is not null) references = references.Concat(settings.PlayerPresets.Values);
            if (references.Any(choice => choice.Kind is "usb" or "ndi" && !known.Contains((choice.Kind, choice.SourceKey))))
            {
                throw new InvalidDataException("Invalid local camera reference.");
            }
        }
        return settings;
    }

    /// <summary>
    /// The size is checked both before and after reading, because the file can grow between the two
    /// steps.
    /// </summary>
    private static byte[] ReadSettingsBytes(string path)
    {
        if (new FileInfo(path).Length > MaximumSettingsBytes)
        {
            throw new InvalidDataException("Invalid local camera settings.");
        }
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length > MaximumSettingsBytes)
        {
            throw new InvalidDataException("Invalid local camera settings.");
        }
        return bytes;
    }

    /// <summary>
    /// The version is raised to 4 whenever a device catalogue or presets exist, and to at least 3
    /// when network cameras exist. For example, a version-2 file with a USB choice gains
    /// SavedDevices on read, so its next save is written as version 4.
    /// </summary>
    private static void SaveSettings(string directory, Settings settings)
    {
        if (settings.SavedDevices is not null || settings.PlayerPresets is not null) settings.Version = 4;
        else if (settings.NetworkCameras is not null) settings.Version = Math.Max(3, settings.Version);
        ValidateSettings(settings);
        if (settings.SavedDevices is not null) settings.Version = 4;
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(settings, Json);
        if (bytes.Length > MaximumSettingsBytes)
        {
            throw new InvalidDataException("Too many local camera selections.");
        }
        Directory.CreateDirectory(directory);
        string path = SettingsPath(directory);
        // The data is written to a uniquely named file beside the target and then moved over it.
        // Readers therefore see either the old file or the new one in full, and the finally block
        // removes the temporary file if the move did not happen.
        string partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(partial, bytes);
            File.Move(partial, path, true);
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    /// <summary>
    /// The selection, the Steam id, the directory (compared as full paths, ignoring case), the
    /// active match and the player's membership are all checked before anything is written. A
    /// mismatch in any of them throws context-changed.
    /// </summary>
    public async Task SetSelectionAsync(string workspaceDirectory, string matchId, string steamId,
        LocalCameraSelection selection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selection);
        CastLibrary data = library.Load();
        if (!ValidChoice(selection) || !ValidSteam(steamId)
            || !string.Equals(Path.GetFullPath(workspaceDirectory), Path.GetFullPath(library.DataDirectory), StringComparison.OrdinalIgnoreCase)
            || data.ActiveMatchId != matchId || !CameraPlayers(data, data.Matches.FirstOrDefault(item => item.Id == matchId)).Contains(steamId, StringComparer.Ordinal))
        {
            throw new LocalCameraConfigurationException("context-changed");
        }
        // "browser" and "none" always pass. A USB or "ndi" choice passes only if the last
        // completed scan listed its key. A network choice passes only while no player in the
        // current context has that camera selected.
        bool canCapture = selection.Kind is "browser" or "none" || selection.Kind switch
        {
            "usb" => devicesLoaded && devices.Any(device => device.Id == selection.SourceKey),
            "ndi" => ndiLoaded && ndiSources.Any(device => device.Id == selection.SourceKey),
            "network" => !IsNetworkSource(selection.SourceId!.Value),
            _ => false
        };
        if (!canCapture)
        {
            throw new LocalCameraConfigurationException("camera-not-found");
        }
        // Passing matchId makes the edit fail with context-changed if another match became active
        // in the meantime.
        bool changed = EditCameraSettings(new CameraSettingsContext(this, workspaceDirectory, library.WorkspaceRevision), matchId, settings =>
        {
            // Membership is checked again under the lock, because the roster may have changed
            // since the unlocked check above.
            if (!CameraPlayers(library.Load(), library.Load().Matches.FirstOrDefault(item => item.Id == matchId)).Contains(steamId, StringComparer.Ordinal)) throw new LocalCameraConfigurationException("context-changed");
            settings.Matches.TryGetValue(matchId, out var choices);
            // Another player of the same match already using this SourceId makes the call fail
            // with device-assigned.
            if (selection.Kind != "browser" && selection.Kind != "none" && settings.Matches.Any(other => string.Equals(other.Key, matchId, StringComparison.Ordinal) && other.Value.Any(item => !string.Equals(item.Key, steamId, StringComparison.Ordinal) && item.Value.SourceId == selection.SourceId))) throw new LocalCameraConfigurationException("device-assigned");
            // Browser is the default, so choosing it removes the stored entry instead of storing
            // "browser".
            if (selection.Kind == "browser")
            {
                choices?.Remove(steamId);
            }
            else
            {
                if (choices is null)
                {
                    choices = new Dictionary<string, LocalCameraSelection>(StringComparer.Ordinal);
                    settings.Matches[matchId] = choices;
                }
                choices[steamId] = selection;
            }
            // An emptied match is removed, so the file does not keep empty dictionaries.
            if (choices?.Count == 0)
            {
                settings.Matches.Remove(matchId);
            }
            return true;
        }, cancellationToken);
        try
        {
            RefreshContext();
            await RefreshOutputs(cancellationToken).ConfigureAwait(false);
            // Although the change is already saved, a workspace switch during the awaited relay
            // refresh still throws context-changed here.
            RequireCurrent(new CameraSettingsContext(this, workspaceDirectory, library.WorkspaceRevision));
            Notify();
        }
        finally
        {
            // syncing is cleared under the lock even when the refresh or the scope check throws.
            lock (gate) syncing = false;
        }
    }
    /// <summary>
    /// This serves a match that is not the active one, because MatchPlayers is called with
    /// requireActive false and throws context-changed for the active match. Every eligible player
    /// gets an entry, with Browser filling the gaps, and file or JSON errors become
    /// settings-unavailable.
    /// </summary>
    public PreparedMatchCameraSelections ReadPreparedMatch(CameraSettingsContext scope, string matchId)
    {
        try
        {
            return library.InCurrentWorkspace(() =>
            {
                lock (gate)
                {
                    RequireCurrent(scope);
                    string[] players = MatchPlayers(matchId, requireActive: false);
                    Settings settings = ReadSettings(scope.Directory);
                    var choices = settings.Matches.GetValueOrDefault(matchId);
                    var effective = EffectiveSelections(players, choices, settings.PlayerPresets);
                    foreach (string player in players) effective.TryAdd(player, Browser);
                    HashSet<string> overrides = choices?.Keys.Intersect(players, StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal) ?? [];
                    return new PreparedMatchCameraSelections(effective, overrides);
                }
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            throw new LocalCameraConfigurationException("settings-unavailable");
        }
    }

    /// <summary>
    /// The work runs synchronously, and the returned task is already completed. Edits to the active
    /// match are rejected by MatchPlayers.
    /// </summary>
    public Task SetPreparedMatchSelectionAsync(CameraSettingsContext scope, string matchId, string steamId,
        LocalCameraSelection selection, CancellationToken cancellationToken = default)
    {
        SaveMatchSelection(scope, matchId, steamId, selection, false, cancellationToken);
        Notify();
        return Task.CompletedTask;
    }
    /// <summary>
    /// This throws context-changed when the match is gone or its active state differs from
    /// requireActive.
    /// </summary>
    private string[] MatchPlayers(string matchId, bool requireActive)
    {
        CastLibrary data = library.Load();
        CastMatch? match = data.Matches.FirstOrDefault(item => item.Id == matchId);
        bool active = matchId == data.ActiveMatchId;
        if (match is null || active != requireActive)
        {
            throw new LocalCameraConfigurationException("context-changed");
        }
        return CameraPlayers(data, match);
    }
    /// <summary>
    /// The pair "preset" with a null key is accepted only here. It removes the match-level entry so
    /// the player inherits their preset again.
    /// </summary>
    private void SaveMatchSelection(
        CameraSettingsContext scope,
        string matchId,
        string steamId,
        LocalCameraSelection selection,
        bool requireActive,
        CancellationToken cancellationToken)
    {
        // LocalCameraSelection compares by value, so this matches exactly that kind with a null
        // key and whatever the record's other members default to.
        bool inherit = selection == new LocalCameraSelection("preset", null);
        if ((!inherit && !ValidChoice(selection)) || !ValidSteam(steamId))
        {
            throw new LocalCameraConfigurationException("invalid-selection");
        }
        EditCameraSettings(scope, null, settings =>
        {
            string[] players = MatchPlayers(matchId, requireActive);
            if (!players.Contains(steamId, StringComparer.Ordinal))
            {
                throw new LocalCameraConfigurationException("context-changed");
            }
            var choices = settings.Matches.GetValueOrDefault(matchId) ?? new Dictionary<string, LocalCameraSelection>(StringComparer.Ordinal);
            if (inherit) choices.Remove(steamId);
            else
            {
                // ResolveSelection swaps in the catalogue entry, so the stored name always comes
                // from the catalogue and not from the caller.
                LocalCameraSelection resolved = ResolveSelection(settings, selection);
                if (resolved.SourceId is { } selected)
                {
                    Dictionary<string, LocalCameraSelection> effective = EffectiveSelections(
                        players, choices, settings.PlayerPresets);
                    // The conflict check runs over effective selections, so a device reached only
                    // through another player's preset also blocks the choice.
                    if (effective.Any(item => item.Key != steamId && item.Value.SourceId == selected))
                    {
                        throw new LocalCameraConfigurationException("device-assigned");
                    }
                    // Entries for ids that are no longer eligible in this match but hold the same
                    // source are set to None rather than deleted. This keeps the distinct-SourceId
                    // rule valid on save.
                    foreach (string other in choices.Where(item => !players.Contains(item.Key, StringComparer.Ordinal)
                        && item.Value.SourceId == selected).Select(item => item.Key).ToArray())
                    {
                        choices[other] = None;
                    }
                }
                choices[steamId] = resolved;
            }
            // The match is removed when no entries remain. Otherwise the dictionary, which may
            // have been freshly created, is stored back.
            if (choices.Count == 0) settings.Matches.Remove(matchId);
            else settings.Matches[matchId] = choices;
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// The enumeration is linked to the caller's token and to the service-wide stopping token. Only
    /// one USB scan runs at a time, and busy plus Notify bracket the scan so observers see it start
    /// and finish.
    /// </summary>
    private async Task DiscoverDevices(CancellationToken token, CameraSettingsContext? requested = null)
    {
        var scope = requested ?? GetSettingsContext();
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, stopping.Token);
        await discovering.WaitAsync(linked.Token).ConfigureAwait(false);
        Interlocked.Increment(ref busy);
        Notify();
        try
        {
            IReadOnlyList<UsbCameraDevice> values;
            try
            {
                RequireCurrent(scope);
                values = await capture.EnumerateAsync(linked.Token).WaitAsync(linked.Token).ConfigureAwait(false);
                // A result is accepted only if it has at most 128 devices, each with a valid id
                // and a non-null name of at most 256 characters without control characters, and
                // all ids are distinct. Anything else counts as a capture failure.
                if (values is null || values.Count > MaximumNetworkCameras ||
                    values.Any(value => value is null || !ValidDeviceId(value.Id) || value.Name is null || value.Name.Length > 256 || value.Name.Any(char.IsControl)) ||
                    values.Select(value => value.Id).Distinct().Count() != values.Count)
                {
                    throw new UsbCameraCaptureException("capture-unavailable");
                }
                // On success, blank names are replaced with a fixed default, both USB errors are
                // cleared and the timestamp is recorded, all in one locked scope check.
                UpdateDiscovery(scope, () =>
                {
                    devices = values.Select(value => value with
                    {
                        Name = string.IsNullOrWhiteSpace(value.Name) ? "USB-Kamera" : value.Name
                    }).ToArray();
                    devicesLoaded = true;
                    usbDiscoveryAt = discoveryClock.GetTimestamp();
                    usbDiscoveryError = captureError = null;
                });
            }
            catch (LocalCameraConfigurationException)
            {
                throw;
            }
            catch (UsbCameraCaptureException error)
            {
                UpdateDiscovery(scope, () => { devicesLoaded = false; usbDiscoveryError = captureError = error.Reason; });
                throw;
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested) { throw; }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                UpdateDiscovery(scope, () => { devicesLoaded = false; usbDiscoveryError = captureError = "capture-unavailable"; });
                throw new UsbCameraCaptureException("capture-unavailable");
            }
        }
        finally
        {
            Interlocked.Decrement(ref busy);
            discovering.Release();
            Notify();
        }
    }

    public Task RefreshDevicesAsync(CancellationToken cancellationToken = default) =>
        RefreshDevicesAsync(GetSettingsContext(), cancellationToken);

    /// <summary>
    /// The order is discover, check the scope, rebuild the context, refresh the relay, and check
    /// the scope again. The second check reports a workspace switch that happened during the relay
    /// refresh.
    /// </summary>
    public async Task RefreshDevicesAsync(
        CameraSettingsContext scope, CancellationToken cancellationToken = default)
    {
        await DiscoverDevices(cancellationToken, scope).ConfigureAwait(false);
        RequireCurrent(scope);
        RefreshContext();
        await RefreshOutputs(cancellationToken).ConfigureAwait(false);
        RequireCurrent(scope);
    }

    /// <summary>
    /// This mirrors DiscoverDevices for "ndi" sources, with three differences. A source name may
    /// not be empty, duplicate ids report ndi-source-ambiguous, and a failure also empties the list
    /// and invalidates the "ndi" adapter in the relay.
    /// </summary>
    private async Task DiscoverNdiSources(CancellationToken token, CameraSettingsContext? requested = null)
    {
        var scope = requested ?? GetSettingsContext();
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, stopping.Token);
        await ndiDiscovering.WaitAsync(linked.Token).ConfigureAwait(false);
        Interlocked.Increment(ref busy);
        Notify();
        try
        {
            IReadOnlyList<NdiCameraSource> values;
            try
            {
                RequireCurrent(scope);
                values = await ndiCapture.EnumerateAsync(linked.Token).WaitAsync(linked.Token).ConfigureAwait(false);
                if (values is null || values.Count > MaximumNetworkCameras ||
                    values.Any(value => value is null || !ValidNdiId(value.Id) || value.Name is null || value.Name.Length is <= 0 or > 256 || value.Name.Any(char.IsControl)))
                {
                    throw new NdiCameraCaptureException("ndi-receive-failed");
                }
                if (values.Select(value => value.Id).Distinct(StringComparer.Ordinal).Count() != values.Count)
                {
                    throw new NdiCameraCaptureException("ndi-source-ambiguous");
                }
                UpdateDiscovery(scope, () =>
                {
                    ndiSources = values.ToArray();
                    ndiLoaded = true;
                    ndiDiscoveryAt = discoveryClock.GetTimestamp();
                    ndiError = null;
                });
            }
            catch (LocalCameraConfigurationException)
            {
                throw;
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested) { throw; }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Only failures that already carry an "ndi" capture reason keep it, and every
                // other exception maps to ndi-receive-failed.
                string reason = error is NdiCameraCaptureException typed ? typed.Reason : "ndi-receive-failed";
                library.InCurrentWorkspace(() =>
                {
                    UpdateDiscovery(scope, () => { ndiLoaded = false; ndiSources = []; ndiError = reason; });
                    cameras.InvalidateAdapter(NdiAdapterId);
                    return true;
                });
                throw new NdiCameraCaptureException(reason);
            }
        }
        finally
        {
            Interlocked.Decrement(ref busy);
            ndiDiscovering.Release();
            Notify();
        }
    }

    public Task RefreshNdiSourcesAsync(CancellationToken cancellationToken = default) =>
        RefreshNdiSourcesAsync(GetSettingsContext(), cancellationToken);

    public async Task RefreshNdiSourcesAsync(
        CameraSettingsContext scope, CancellationToken cancellationToken = default)
    {
        await DiscoverNdiSources(cancellationToken, scope).ConfigureAwait(false);
        RequireCurrent(scope);
        RefreshContext();
        await RefreshOutputs(cancellationToken).ConfigureAwait(false);
        RequireCurrent(scope);
    }

    /// <summary>
    /// Relay refresh failures are swallowed, apart from running out of memory and disposal.
    /// Cancellation propagates only when this token requested it.
    /// </summary>
    private async Task RefreshOutputs(CancellationToken token)
    {
        try { await cameras.RefreshSourcesAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception error) when (error is not OutOfMemoryException and not ObjectDisposedException) { }
    }

    /// <summary>
    /// This builds the USB snapshot in two phases. The first phase decides under the lock whether a
    /// rescan is needed. The second phase rebuilds the context after any rescan and publishes
    /// devices only if the scope is unchanged.
    /// </summary>
    private async Task<CameraSourceSnapshot> Snapshot(CancellationToken token)
    {
        RefreshContext();
        Context current;
        bool exactSourcesMissing;
        lock (gate)
        {
            current = context;
            LocalCameraSelection[] selected = current.Choices.Values.Where(choice => choice.Kind == "usb").ToArray();
            // With no valid context, no match or no USB choice, the relay gets an empty snapshot
            // and no scan runs.
            if (!current.Valid || current.Match is null || selected.Length == 0)
            {
                return new CameraSourceSnapshot([], []);
            }
            // A rescan is due when the list is unloaded, or when some selected key is missing and
            // the last scan is at least ten seconds old. For example, a camera unplugged three
            // seconds after a scan is simply left out, while at twelve seconds it causes a fresh
            // scan.
            exactSourcesMissing = !devicesLoaded || (discoveryClock.GetElapsedTime(usbDiscoveryAt) >= MissingDeviceRetry &&
                selected.Any(choice => devices.All(device => device.Id != choice.SourceKey)));
        }
        if (exactSourcesMissing)
        {
            await DiscoverDevices(token, new CameraSettingsContext(this, current.Directory, current.WorkspaceRevision)).ConfigureAwait(false);
        }
        RefreshContext();
        // Never publish a source whose settings scope changed during discovery.
        lock (gate)
        {
            if (disposed || !context.Valid || context.Scope != current.Scope || context.WorkspaceRevision != current.WorkspaceRevision)
            {
                return new([], []);
            }
            IEnumerable<LocalCameraSelection> selected = context.Choices.Values.Where(choice => choice.Kind == "usb");
            // The ordinal join publishes only devices present in the latest scan that some player
            // selected. Each device is named after the choice, or after the device when the choice
            // name is blank.
            CameraSourceDescriptor[] sources = devices.Join(
                selected,
                device => device.Id,
                choice => choice.SourceKey,
                (device, choice) => new CameraSourceDescriptor(
                    device.SourceId,
                    string.IsNullOrWhiteSpace(choice.Name) ? device.Name : choice.Name),
                StringComparer.Ordinal).ToArray();
            return new CameraSourceSnapshot(sources, []);
        }
    }

    /// <summary>
    /// The device is looked up by the relay's SourceId in the current list. A missing device
    /// reports camera-not-found.
    /// </summary>
    private async Task Run(CameraSourceDescriptor source, ICameraSourceSession session, CancellationToken token)
    {
        UsbCameraDevice? device;
        lock (gate)
        {
            device = devices.SingleOrDefault(value => value.SourceId == source.Id);
        }
        if (device is null)
        {
            session.ReportState("failed", null, "camera-not-found");
            return;
        }
        // Requested cancellation ends quietly. Capture errors report their own reason, and any
        // other failure reports capture-unavailable.
        try
        {
            await capture.RunAsync(device, session, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (UsbCameraCaptureException error)
        {
            session.ReportState("failed", null, error.Reason);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            session.ReportState("failed", null, "capture-unavailable");
        }
    }
    /// <summary>
    /// This is the same two-phase logic as Snapshot, applied to "ndi" choices and the ndiSources
    /// list.
    /// </summary>
    private async Task<CameraSourceSnapshot> NdiSnapshot(CancellationToken token)
    {
        RefreshContext();
        Context current;
        bool exactSourcesMissing;
        lock (gate)
        {
            current = context;
            LocalCameraSelection[] selected = current.Choices.Values.Where(choice => choice.Kind == "ndi").ToArray();
            if (!current.Valid || current.Match is null || selected.Length == 0)
            {
                return new CameraSourceSnapshot([], []);
            }
            exactSourcesMissing = !ndiLoaded || (discoveryClock.GetElapsedTime(ndiDiscoveryAt) >= MissingDeviceRetry &&
                selected.Any(choice => ndiSources.All(device => device.Id != choice.SourceKey)));
        }
        if (exactSourcesMissing)
        {
            await DiscoverNdiSources(token, new CameraSettingsContext(this, current.Directory, current.WorkspaceRevision)).ConfigureAwait(false);
        }
        RefreshContext();
        lock (gate)
        {
            if (disposed || !context.Valid || context.Scope != current.Scope || context.WorkspaceRevision != current.WorkspaceRevision)
            {
                return new([], []);
            }
            IEnumerable<LocalCameraSelection> selected = context.Choices.Values.Where(choice => choice.Kind == "ndi");
            CameraSourceDescriptor[] sources = ndiSources.Join(
                selected,
                source => source.Id,
                choice => choice.SourceKey,
                (source, choice) => new CameraSourceDescriptor(source.SourceId,
                    string.IsNullOrWhiteSpace(choice.Name) ? source.Name : choice.Name), StringComparer.Ordinal)
                .ToArray();
            return new CameraSourceSnapshot(sources, []);
        }
    }

    /// <summary>
    /// The lookup and failure mapping match Run, with ndi-source-not-found and ndi-receive-failed
    /// as the reasons.
    /// </summary>
    private async Task RunNdi(CameraSourceDescriptor source, ICameraSourceSession session, CancellationToken token)
    {
        NdiCameraSource? device;
        lock (gate) device = ndiSources.SingleOrDefault(value => value.SourceId == source.Id);
        if (device is null)
        {
            session.ReportState("failed", null, "ndi-source-not-found");
            return;
        }
        try { await ndiCapture.RunAsync(device, session, token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (NdiCameraCaptureException error) { session.ReportState("failed", null, error.Reason); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            session.ReportState("failed", null, "ndi-receive-failed");
        }
    }

    /// <summary>
    /// The list is marked unloaded so the next snapshot rescans, and a background refresh is
    /// queued. Events that arrive after disposal are ignored.
    /// </summary>
    private void DevicesChanged()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            devicesLoaded = false;
            background.RemoveAll(task => task.IsCompleted);
            background.Add(RefreshAfterDeviceChange());
        }
    }

    /// <summary>
    /// The yield returns control before any refresh work runs. DevicesChanged, which holds the gate
    /// while creating this task, therefore never runs a scan inside its lock, and all errors here
    /// are swallowed.
    /// </summary>
    private async Task RefreshAfterDeviceChange()
    {
        await Task.Yield();
        try
        {
            await RefreshDevicesAsync(stopping.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Only the first call gets past the disposed flag. It then unsubscribes, unregisters the
    /// adapters, cancels stopping and waits up to five seconds for background refreshes, whose
    /// failures and timeout are ignored, before disposing the token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task[] work;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            work = background.ToArray();
        }
        library.Changed -= ContextChanged;
        cameras.Changed -= ContextChanged;
        capture.DevicesChanged -= DevicesChanged;
        registration.Dispose();
        ndiRegistration.Dispose();
        networkRegistration.Dispose();
        await stopping.CancelAsync().ConfigureAwait(false);
        try { await Task.WhenAll(work).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (Exception error) when (error is not OutOfMemoryException) { }
        stopping.Dispose();
    }

    /// <summary>
    /// The list is empty after disposal, or when the context was built for a different workspace
    /// revision than the discovery lists.
    /// </summary>
    public IReadOnlyList<LocalCameraSelection> SavedDeviceSources => Inventory(() =>
        !disposed && context.WorkspaceRevision == inventoryRevision
            ? context.SavedDevices.ToArray() : []);

    /// <summary>
    /// Every catalogue entry must be a valid "usb" or "ndi" choice, and no kind and key pair may
    /// repeat.
    /// </summary>
    private static bool ValidDeviceCatalog(List<LocalCameraSelection>? entries) =>
        entries is null || (entries.All(item => ValidChoice(item) && item.Kind is "usb" or "ndi") &&
            entries.DistinctBy(item => (item.Kind, item.SourceKey)).Count() == entries.Count);

    /// <summary>
    /// The name is checked before the rest of the choice, so a bad alias reports
    /// device-invalid-name. It must be 1 to 256 characters, not blank and free of control
    /// characters, and the result carries it trimmed.
    /// </summary>
    private static LocalCameraSelection WithDeviceAlias(LocalCameraSelection choice)
    {
        string? name = choice?.Name;
        if (name is not { Length: > 0 and <= 256 } || string.IsNullOrWhiteSpace(name) ||
            name.Any(char.IsControl)) throw new LocalCameraConfigurationException("device-invalid-name");
        if (!ValidChoice(choice) || choice.Kind is not ("usb" or "ndi"))
            throw new LocalCameraConfigurationException("invalid-selection");
        return choice with { Name = name.Trim() };
    }

    /// <summary>
    /// Saving an existing entry again with the same name is a successful no-op, unless
    /// requireDiscovery is set. A USB key must always be in the last scan, while an "ndi" key needs
    /// this only when requireDiscovery is set.
    /// </summary>
    public Task SaveDeviceSourceAsync(CameraSettingsContext scope,
        LocalCameraSelection choice, CancellationToken token = default,
        bool requireDiscovery = false)
    {
        choice = WithDeviceAlias(choice);
        EditCameraSettings(scope, null, settings =>
        {
            var entries = settings.SavedDevices ??= [];
            var existing = entries.SingleOrDefault(item => item.Kind == choice.Kind &&
                item.SourceKey == choice.SourceKey);
            if (existing is not null)
            {
                if (requireDiscovery || existing.Name != choice.Name)
                    throw new LocalCameraConfigurationException("device-already-saved");
                return true;
            }
            if (choice.Kind == "usb" && (!devicesLoaded || !devices.Any(device =>
                device.Id == choice.SourceKey))) throw new LocalCameraConfigurationException("camera-not-found");
            if (choice.Kind == "ndi" && requireDiscovery && (!ndiLoaded || !ndiSources.Any(device =>
                device.Id == choice.SourceKey)))
                throw new LocalCameraConfigurationException("ndi-source-not-found");
            entries.Add(choice);
            return true;
        }, token);
        RefreshContext();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The catalogue entry and every match or preset assignment of that device are replaced
    /// together, so all of them carry the new name.
    /// </summary>
    public Task RenameDeviceSourceAsync(CameraSettingsContext scope,
        LocalCameraSelection choice, CancellationToken token = default)
    {
        choice = WithDeviceAlias(choice);
        EditCameraSettings(scope, null, settings =>
        {
            var entries = settings.SavedDevices;
            int index = entries?.FindIndex(item => item.Kind == choice.Kind &&
                item.SourceKey == choice.SourceKey) ?? -1;
            if (entries is null || index < 0)
                throw new LocalCameraConfigurationException(
                    choice.Kind == "ndi" ? "ndi-source-not-found" : "camera-not-found");
            entries[index] = choice;
            ReplaceDeviceAssignments(settings, choice.Kind, choice.SourceKey!, choice);
            return true;
        }, token);
        RefreshContext();
        return Task.CompletedTask;
    }

    /// <summary>
    /// For each dictionary the affected keys are collected first and then replaced.
    /// </summary>
    private static void ReplaceDeviceAssignments(Settings settings, string kind, string key,
        LocalCameraSelection replacement)
    {
        IEnumerable<Dictionary<string, LocalCameraSelection>> choiceSets = settings.Matches.Values;
        if (settings.PlayerPresets is not null) choiceSets = choiceSets.Append(settings.PlayerPresets);
        foreach (var choices in choiceSets)
            foreach (var player in choices.Where(item => item.Value.Kind == kind &&
                item.Value.SourceKey == key).Select(item => item.Key).ToArray()) choices[player] = replacement;
    }

    /// <summary>
    /// The temporary selection with an empty name exists only to validate the kind and key and to
    /// derive the SourceId that the relay retires. Assignments of the device become None, not
    /// Browser.
    /// </summary>
    public async Task RemoveDeviceSourceAsync(CameraSettingsContext scope,
        string kind, string key, CancellationToken token = default)
    {
        LocalCameraSelection source = new(kind, key, "");
        if (!ValidChoice(source) || kind is not ("usb" or "ndi")) throw new LocalCameraConfigurationException("invalid-selection");
        EditCameraSettings(scope, null, settings =>
        {
            // The comparison with 1 also fails when there is no catalogue at all, because a null
            // result is never equal to 1.
            if (settings.SavedDevices?.RemoveAll(item => item.Kind == kind && item.SourceKey == key) != 1)
            throw new LocalCameraConfigurationException(
                kind == "ndi" ? "ndi-source-not-found" : "camera-not-found");
            ReplaceDeviceAssignments(settings, kind, key, None); return true;
        }, token, () => cameras.RetireAdapterSource(kind == "ndi" ? NdiAdapterId : AdapterId, source.SourceId!.Value));
        RefreshContext();
        await RefreshOutputs(token).ConfigureAwait(false);
        RequireCurrent(scope);
        Notify();
    }

    /// <summary>
    /// Each stored camera is exposed only by id and name. The list is empty after disposal or when
    /// the context belongs to another workspace revision.
    /// </summary>
    public IReadOnlyList<NetworkCameraSource> NetworkSources => Inventory(() => disposed ||
        context.WorkspaceRevision != inventoryRevision ? [] : context.NetworkCameras.Select(item =>
            new NetworkCameraSource(item.Id, item.Name)).ToArray());

    public bool IsNetworkSource(Guid id)
    {
        lock (gate)
        {
            return context.Choices.Values.Any(choice => choice.Kind == "network" && choice.SourceId == id);
        }
    }

    /// <summary>
    /// This does not trust the snapshot alone. It re-reads the settings file, checks that the
    /// context still matches the active match, directory and relay revision, and confirms that the
    /// camera is an effective network choice before opening its stored connection.
    /// </summary>
    private async Task RunNetwork(CameraSourceDescriptor source, ICameraSourceSession session,
        CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            if (networkCapture is null)
            {
                throw new NetworkCameraCaptureException("network-runtime-missing");
            }
            NetworkCameraConnection connection = library.InCurrentWorkspace(() =>
            {
                Context scope;
                lock (gate) scope = context;
                string directory = library.DataDirectory;
                CastLibrary data = library.Load();
                CastMatch? match = data.Matches.FirstOrDefault(value => value.Id == data.ActiveMatchId);
                if (!scope.Valid || match is null || scope.Directory != directory || scope.Match != match.Id ||
                    scope.Revision != cameras.ReceiverRevision)
                {
                    throw new LocalCameraConfigurationException("context-changed");
                }
                Settings settings = ReadSettings(directory);
                // Catalogue ids use the "N" format of 32 hex digits without hyphens, so the
                // relay's Guid is formatted the same way for comparison.
                string id = source.Id.ToString("N");
                var effective = EffectiveSelections(CameraPlayers(data, match),
                    settings.Matches.GetValueOrDefault(match.Id), settings.PlayerPresets);
                if (!effective.Values.Any(choice => choice.Kind == "network" && choice.SourceKey == id))
                {
                    throw new LocalCameraConfigurationException("network-source-not-found");
                }
                StoredNetworkCamera? stored = settings.NetworkCameras?.SingleOrDefault(item => item.Id == id);
                return stored?.Open(directory) ?? throw new LocalCameraConfigurationException("network-source-not-found");
            });
            token.ThrowIfCancellationRequested();
            await networkCapture.RunAsync(connection, session, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (NetworkCameraCaptureException error) { session.ReportState("failed", null, error.Reason); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            session.ReportState("failed", null, "network-connect-failed");
        }
    }

    /// <summary>
    /// The catalogue may have at most 128 entries, each with a valid id and name and a protected
    /// connection of 1 to 32768 characters, and no id may repeat.
    /// </summary>
    private static bool ValidNetworkCatalog(List<StoredNetworkCamera>? items)
    {
        return items is null || (items.Count <= MaximumNetworkCameras && items.All(item => item is not null &&
            StoredNetworkCamera.ValidId(item.Id) && StoredNetworkCamera.ValidName(item.Name) &&
            item.ProtectedConnection is { Length: > 0 and <= 32768 })
            && items.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() == items.Count);
    }

    /// <summary>
    /// Read, edit and save run under the gate after the scope, the cancellation token and, if
    /// given, the active match have been checked; an empty matchId counts as changed. If edit
    /// throws, nothing is saved, and I/O, JSON, format and cryptographic errors become
    /// settings-unavailable.
    /// </summary>
    private T EditCameraSettings<T>(CameraSettingsContext scope, string? matchId,
        Func<Settings, T> edit, CancellationToken token, Action? saved = null)
    {
        try
        {
            return library.InCurrentWorkspace(() =>
            {
                T result;
                lock (gate)
                {
                    RequireCurrent(scope);
                    token.ThrowIfCancellationRequested();
                    if (matchId is not null && (matchId.Length == 0 || library.Load().ActiveMatchId != matchId))
                    {
                        throw new LocalCameraConfigurationException("context-changed");
                    }
                    Settings settings = ReadSettings(scope.Directory);
                    result = edit(settings);
                    SaveSettings(scope.Directory, settings);
                }
                // The callback runs after the lock is released but still inside the current
                // workspace, so relay calls never run while the gate is held.
                saved?.Invoke();
                return result;
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or InvalidDataException or System.Security.Cryptography.CryptographicException or FormatException)
        {
            throw new LocalCameraConfigurationException("settings-unavailable");
        }
    }

    /// <summary>
    /// The caller's directory replaces the one in a fresh context. If it differs, ignoring case,
    /// the scope check fails with context-changed, and a null matchId becomes an empty string,
    /// which fails the same way.
    /// </summary>
    public Task<NetworkCameraSource> AddNetworkSourceAsync(string workspaceDirectory, string matchId,
        string name, string address, string username, string password,
        CancellationToken cancellationToken = default) =>
        AddNetworkSource(GetSettingsContext() with { Directory = workspaceDirectory }, matchId ?? "", name,
            address, username, password, cancellationToken);

    public Task<NetworkCameraSource> AddNetworkSourceAsync(CameraSettingsContext scope,
        string name, string address, string username, string password, CancellationToken cancellationToken = default) =>
        AddNetworkSource(scope, null, name, address, username, password, cancellationToken);

    /// <summary>
    /// The name is validated and trimmed before the edit. Within the edit the catalogue is capped
    /// at 128 entries, names must be unique ignoring case, and endpoints must be unique.
    /// </summary>
    private Task<NetworkCameraSource> AddNetworkSource(CameraSettingsContext scope, string? matchId,
        string name, string address, string username, string password,
        CancellationToken cancellationToken)
    {
        if (!StoredNetworkCamera.ValidName(name))
        {
            throw new LocalCameraConfigurationException("network-invalid-name");
        }
        name = name.Trim();
        NetworkCameraConnection connection = new(address, username, password);
        NetworkCameraSource created = EditCameraSettings(scope, matchId, settings =>
        {
            settings.NetworkCameras ??= [];
            if (settings.NetworkCameras.Count >= MaximumNetworkCameras)
            {
                throw new LocalCameraConfigurationException("network-limit");
            }
            foreach (StoredNetworkCamera existing in settings.NetworkCameras)
            {
                if (string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    throw new LocalCameraConfigurationException("network-duplicate");
                }
                NetworkCameraConnection existingConnection;
                // Entries whose stored connection cannot be opened are skipped, so one unreadable
                // entry does not block adding new cameras.
                try { existingConnection = existing.Open(scope.Directory); }
                catch (Exception error) when (error is System.Security.Cryptography.CryptographicException or FormatException
                    or System.Text.Json.JsonException or InvalidDataException or LocalCameraConfigurationException) { continue; }
                if (existingConnection.HasSameEndpoint(connection)) throw new LocalCameraConfigurationException("network-duplicate");
            }
            StoredNetworkCamera stored = StoredNetworkCamera.Create(scope.Directory, name, connection);
            settings.NetworkCameras.Add(stored);
            return new NetworkCameraSource(stored.Id, stored.Name);
        }, cancellationToken);
        RefreshContext();
        return Task.FromResult(created);
    }

    public Task RemoveNetworkSourceAsync(string workspaceDirectory, string matchId, string id,
        CancellationToken cancellationToken = default) =>
        RemoveNetworkSource(GetSettingsContext() with { Directory = workspaceDirectory }, matchId ?? "", id,
            cancellationToken);

    public Task RemoveNetworkSourceAsync(CameraSettingsContext scope, string id,
        CancellationToken cancellationToken = default) =>
        RemoveNetworkSource(scope, null, id, cancellationToken);

    /// <summary>
    /// An invalid id is reported the same way as an unknown one. Presets and match choices that
    /// used the camera become None, and the relay revokes the source only after the save.
    /// </summary>
    private async Task RemoveNetworkSource(CameraSettingsContext scope, string? matchId,
        string id, CancellationToken cancellationToken)
    {
        EditCameraSettings(scope, matchId, settings =>
        {
            if (!StoredNetworkCamera.ValidId(id) || settings.NetworkCameras?.RemoveAll(item =>
                item.Id == id) != 1)
            {
                throw new LocalCameraConfigurationException("network-source-not-found");
            }
            RemovePlayerCameraPresets(settings, "network", id);
            foreach (var choices in settings.Matches.Values)
            {
                foreach (string player in choices.Where(item => item.Value.Kind == "network" &&
                    item.Value.SourceKey == id).Select(item => item.Key).ToArray())
                {
                    choices[player] = None;
                }
            }
            return true;
        }, cancellationToken, () => cameras.Revoke(Guid.ParseExact(id, "N")));
        RefreshContext();
        await RefreshOutputs(cancellationToken).ConfigureAwait(false);
        RequireCurrent(scope);
        Notify();
    }

    /// <summary>
    /// Saved devices come first, followed by every network camera as a "network" selection. The
    /// list is empty when the context is invalid, disposed or from another revision.
    /// </summary>
    public IReadOnlyList<LocalCameraSelection> SavedPlayerSources => Inventory(() =>
        disposed || !context.Valid || context.WorkspaceRevision != inventoryRevision ? [] :
        context.SavedDevices.Concat(context.NetworkCameras.Select(camera =>
            new LocalCameraSelection("network", camera.Id, camera.Name))).ToArray());

    /// <summary>
    /// A player without a preset reads as Browser. An invalid or stale context reads as None.
    /// </summary>
    public LocalCameraSelection ReadPlayerPreset(string steamId) =>
        Inventory(() => context.Valid && context.WorkspaceRevision == inventoryRevision
            ? context.PlayerPresets.GetValueOrDefault(steamId, Browser) : None);

    public bool HasMatchOverride(string steamId) =>
        Inventory(() => context.Valid && context.WorkspaceRevision == inventoryRevision
            && context.Overrides.Contains(steamId));
    /// <summary>
    /// Presets are allowed only from version 4 on, with at most 4096 entries, each keyed by a valid
    /// Steam id and holding a valid choice.
    /// </summary>
    private static bool ValidPlayerPresets(Settings settings) =>
        settings.PlayerPresets is null ||
        (settings.Version >= 4 && settings.PlayerPresets.Count <= 4096 &&
         settings.PlayerPresets.All(item => ValidSteam(item.Key) && ValidChoice(item.Value)));
    private static void RemovePlayerCameraPresets(Settings settings, string kind, string key)
    {
        if (settings.PlayerPresets is null) return;
        foreach (string player in settings.PlayerPresets.Where(item => item.Value.Kind == kind
            && item.Value.SourceKey == key).Select(item => item.Key).ToArray())
            settings.PlayerPresets[player] = None;
    }
    /// <summary>
    /// A match-level entry wins over a preset for each player. Then, among players sharing one
    /// SourceId, preset-derived entries become None while overrides stay. For example, if A
    /// overrides to camera X and B's preset is also X, B gets None; if both came from presets, both
    /// get None.
    /// </summary>
    private static Dictionary<string, LocalCameraSelection> EffectiveSelections(
        string[] players, Dictionary<string, LocalCameraSelection>? overrides,
        Dictionary<string, LocalCameraSelection>? presets)
    {
        var effective = new Dictionary<string, LocalCameraSelection>(StringComparer.Ordinal);
        foreach (string player in players) {
            LocalCameraSelection? selection = overrides?.GetValueOrDefault(player) ??
                presets?.GetValueOrDefault(player);
            if (selection is not null) effective.Add(player, selection);
        }
        foreach (var conflict in effective.Where(item => item.Value.SourceId.HasValue)
            .GroupBy(item => item.Value.SourceId).Where(group => group.Count() > 1).ToArray())
            foreach (var item in conflict.Where(item => overrides?.ContainsKey(item.Key) != true))
                effective[item.Key] = None;
        return effective;
    }
    /// <summary>
    /// "usb" and "ndi" choices must exist in the catalogue, and "network" choices in the network
    /// list, and the stored entry with its name is returned. Other kinds pass through unchanged.
    /// </summary>
    private static LocalCameraSelection ResolveSelection(Settings settings, LocalCameraSelection selection)
    {
        if (selection.Kind is "usb" or "ndi")
        {
            return settings.SavedDevices?.SingleOrDefault(item => item.Kind == selection.Kind &&
                item.SourceKey == selection.SourceKey) ??
                throw new LocalCameraConfigurationException("device-not-saved");
        }
        if (selection.Kind != "network") return selection;
        StoredNetworkCamera camera = settings.NetworkCameras?.SingleOrDefault(item => item.Id == selection.SourceKey) ??
            throw new LocalCameraConfigurationException("network-source-not-found");
        return new LocalCameraSelection("network", camera.Id, camera.Name);
    }
    /// <summary>
    /// The player must appear exactly once in the library and not as a coach. Choosing Browser
    /// removes the preset, and new presets beyond 4096 are refused.
    /// </summary>
    public async Task SetPlayerPresetAsync(CameraSettingsContext scope, string steamId,
        LocalCameraSelection selection, CancellationToken cancellationToken = default)
    {
        if (!ValidSteam(steamId) || !ValidChoice(selection))
        {
            throw new LocalCameraConfigurationException("invalid-selection");
        }
        bool saved = EditCameraSettings(scope, null, settings =>
        {
            CastLibrary data = library.Load();
            CastPlayer[] player = data.Players.Where(value => value.SteamId == steamId).Take(2).ToArray();
            if (player.Length != 1 || player[0].IsCoach)
            {
                throw new LocalCameraConfigurationException("context-changed");
            }
            LocalCameraSelection resolved = ResolveSelection(settings, selection);
            settings.PlayerPresets ??= [];
            if (resolved.Kind == "browser")
            {
                settings.PlayerPresets.Remove(steamId);
            }
            else
            {
                if (settings.PlayerPresets.Count >= 4096 && !settings.PlayerPresets.ContainsKey(steamId))
                {
                    throw new LocalCameraConfigurationException("settings-unavailable");
                }
                settings.PlayerPresets[steamId] = resolved;
            }
            var match = data.Matches.FirstOrDefault(item => item.Id == data.ActiveMatchId);
            // The edit returns whether the preset affects the active match right now, meaning the
            // player plays in it without an override. If no match is active, CameraPlayers returns
            // an empty array and the short-circuit skips the match lookup.
            return CameraPlayers(data, match).Contains(steamId, StringComparer.Ordinal) &&
                settings.Matches.GetValueOrDefault(match!.Id)?.ContainsKey(steamId) != true;
        }, cancellationToken);
        RefreshContext();
        // Relay outputs are refreshed only when the preset changed what the active match captures.
        if (saved) await RefreshOutputs(cancellationToken).ConfigureAwait(false);
        RequireCurrent(scope);
        Notify();
    }
    /// <summary>
    /// This relay-facing adapter for "local-usb" forwards every call to the owning service.
    /// </summary>
    private sealed class Adapter : ICameraSourceAdapter
    {
        private LocalCameraSourceService owner;
        public Adapter(LocalCameraSourceService owner) { this.owner = owner; }
        public string Id => AdapterId;
        public string? AccessScope => owner.AccessScope();
        public Task<CameraSourceSnapshot> GetSourcesAsync(CancellationToken token) =>
            owner.Snapshot(token);
        public Task RunAsync(CameraSourceDescriptor source, ICameraSourceSession session,
            CancellationToken token) => owner.Run(source, session, token);
    }

    private sealed class NdiAdapter : ICameraSourceAdapter
    {
        private LocalCameraSourceService owner;
        public NdiAdapter(LocalCameraSourceService owner) { this.owner = owner; }
        public string Id => NdiAdapterId;
        public string? AccessScope => owner.AccessScope();
        public Task<CameraSourceSnapshot> GetSourcesAsync(CancellationToken token) =>
            owner.NdiSnapshot(token);
        public Task RunAsync(CameraSourceDescriptor source, ICameraSourceSession session, CancellationToken token) =>
            owner.RunNdi(source, session, token);
    }

    /// <summary>
    /// This stands in when no "ndi" capture is injected. Every enumeration or run fails with
    /// ndi-runtime-missing.
    /// </summary>
    private sealed class MissingNdiCapture : INdiCameraCapture
    {
        public Task<IReadOnlyList<NdiCameraSource>> EnumerateAsync(CancellationToken token) =>
            Task.FromException<IReadOnlyList<NdiCameraSource>>(new NdiCameraCaptureException("ndi-runtime-missing"));
        public Task RunAsync(NdiCameraSource source, ICameraSourceSession session, CancellationToken token) =>
            Task.FromException(new NdiCameraCaptureException("ndi-runtime-missing"));
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// No discovery is needed here. The adapter publishes the catalogue entries that the current
    /// context selects, turning each 32-digit id into the relay's Guid.
    /// </summary>
    private sealed class NetworkAdapter : ICameraSourceAdapter
    {
        private LocalCameraSourceService owner;
        public NetworkAdapter(LocalCameraSourceService owner) { this.owner = owner; }
        public string Id => "local-network";
        public string? AccessScope => owner.AccessScope();
        public Task<CameraSourceSnapshot> GetSourcesAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            owner.RefreshContext();
            lock (owner.gate)
            {
                Context scope = owner.context;
                var selected = scope.Choices.Values.Where(choice => choice.Kind == "network")
                    .Select(choice => choice.SourceKey).ToHashSet(StringComparer.Ordinal);
                return Task.FromResult(new CameraSourceSnapshot(scope.NetworkCameras.Where(item => selected.Contains(item.Id))
                    .Select(item => new CameraSourceDescriptor(Guid.ParseExact(item.Id, "N"), item.Name)).ToArray(), []));
            }
        }
        public Task RunAsync(CameraSourceDescriptor source, ICameraSourceSession session, CancellationToken token) =>
            owner.RunNetwork(source, session, token);
    }
    /// <summary>
    /// Only Kind, DeviceId and Name are used when legacy files are converted.
    /// </summary>
    private sealed record LegacyChoice(string Kind, string? DeviceId = null, string? Name = null,
        Guid? SourceId = null);
    private sealed class LegacySettings
    {
        public int Version { get; set; }
        public Dictionary<string, Dictionary<string, LegacyChoice>> Matches { get; set; } = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// This is the JSON shape of the settings file. The optional collections are left out when
    /// null, so files without network cameras, saved devices or presets keep the shape that their
    /// version allows.
    /// </summary>
    private sealed class Settings
    {
        public int Version { get; set; } = 2;
        public Dictionary<string, Dictionary<string, LocalCameraSelection>> Matches { get; set; } = new(StringComparer.Ordinal);
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public List<StoredNetworkCamera>? NetworkCameras { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public List<LocalCameraSelection>? SavedDevices { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, LocalCameraSelection>? PlayerPresets { get; set; }
    }
    /// <summary>
    /// This immutable snapshot of one workspace, match and relay revision is read by selections,
    /// snapshots, access scopes and properties.
    /// </summary>
    private sealed record Context(string Directory, long WorkspaceRevision, string? Match, long Revision,
        string[] Players, Dictionary<string, LocalCameraSelection> Choices,
        List<StoredNetworkCamera> NetworkCameras, bool Valid)
    {
        /// <summary>
        /// This placeholder lasts until the constructor's first refresh. It has revision -1 and no
        /// match, so its Scope is null.
        /// </summary>
        internal static readonly Context Empty = new("", -1, null, -1, [], new(StringComparer.Ordinal), new(), true);
        internal List<LocalCameraSelection> SavedDevices { get; init; } = [];
        internal Dictionary<string, LocalCameraSelection> PlayerPresets { get; init; } = new(StringComparer.Ordinal);
        internal HashSet<string> Overrides { get; init; } = [];
        /// <summary>
        /// The scope is an uppercase SHA-256 hex string over a fixed prefix, the directory, the
        /// match and the relay revision, formatted with the invariant culture. It changes whenever
        /// any of the three changes and is null without a match.
        /// </summary>
        internal string? Scope { get; } = Match is null ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "dorvidex-local-input-consent:" + Directory + ":" + Match + ":" + Revision.ToString(System.Globalization.CultureInfo.InvariantCulture))));
    }
}
