/*
 * Keeps a locally stored cast library and the user's personal startup configs in step with a cloud
 * workspace by using a three-way merge. Select binds the account and workspace folders, adopts
 * older single-user data once, loads the result-source state and then runs a first Synchronize
 * round; a 15-second timer repeats the round. Each round holds one semaphore. It refreshes
 * metadata, claims result sources, loads the baseline of each scope, merges baseline, local and
 * remote documents by their "kind/id" key, uploads edits per scope after writing a pending
 * receipt, and then applies the merged data locally unless a cast is live. Pending automatic
 * results, local source claims and queued activations are kept in JSON files, written atomically,
 * so they survive a restart.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DORVIDEX.ApiClient;
using DORVIDEX.Contracts;
using DORVIDEX.Live.Client;
using DORVIDEX.Local;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Cloud;

public sealed class WorkspaceSync : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; every JSON file and
    /// document body here uses them, so keys such as "manualCtTeamId" and "content" depend on this
    /// naming.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A user's conflict resolution: Mine picks the local version, and Local and Remote record the
    /// two versions the user saw, so Synchronize can drop the choice once either side changes.
    /// </summary>
    private sealed record ConflictChoice(bool Mine, CloudDocument? Local, CloudDocument? Remote);
    /// <summary>
    /// Generation comes from resultGeneration. Records compare by value, so TryRemove or TryUpdate
    /// with a captured PendingResult only touches the entry if no newer result has replaced it
    /// since.
    /// </summary>
    private sealed record PendingResult(CloudResultSource Source, long Generation);

    private readonly CloudSession session;
    private readonly CastLibraryStore library;
    private readonly StartupConfigStore configs;
    private readonly LocalRuntime runtime;
    private readonly DesktopOverlay overlay;
    private readonly CloudHudAccess hudAccess;
    private readonly UserPreferenceSync preferences;
    private readonly string? dataRoot;
    private readonly bool periodic;
    /// <summary>
    /// A single-slot semaphore that serializes Select, Resolve and Synchronize; background rounds
    /// only try it and never wait.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Cancelled by Dispose; it ends the periodic loop and aborts the network calls in progress.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Pending conflict choices, keyed by document key such as "match/&lt;id&gt;".
    /// </summary>
    private readonly Dictionary<string, ConflictChoice> choices = [];
    /// <summary>
    /// The result-source assignments the cloud reports for the current workspace, refreshed each
    /// round and mirrored to result-sources.json so offline decisions can use them.
    /// </summary>
    private CloudResultSource[] sources = [];
    /// <summary>
    /// Match ids this device treats as its own result source before the cloud confirms them; used
    /// as a set, and the byte value is ignored. Persisted in result-local-sources.json.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> localSources = new();
    /// <summary>
    /// Automatic results waiting for upload, keyed by match id; each holds the source that was in
    /// force when the result changed.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingResult> automatic = new();
    /// <summary>
    /// Serializes writes of result-pending.json, because library events and Synchronize can both
    /// save it.
    /// </summary>
    private readonly object automaticFileGate = new();
    /// <summary>
    /// A counter incremented with Interlocked that supplies PendingResult.Generation.
    /// </summary>
    private long resultGeneration;
    /// <summary>
    /// Resolved against the library's current data directory, so it follows whichever workspace
    /// folder is selected.
    /// </summary>
    private string? LocalSourcesFile => Path.Combine(library.DataDirectory, "result-local-sources.json");
    /// <summary>
    /// The per-installation device id, read from cloud-device-id in Select; it is empty until then.
    /// </summary>
    private string device = "";
    /// <summary>
    /// The periodic Run task, started by the first Select and only when periodic is set.
    /// </summary>
    private Task? loop;

    /// <summary>
    /// Only stores the dependencies; nothing is loaded until Select. dataRoot overrides the default
    /// settings directory, and periodic=false turns off the 15-second loop.
    /// </summary>
    public WorkspaceSync(CloudSession session, CastLibraryStore library, StartupConfigStore configs,
        LocalRuntime runtime, DesktopOverlay overlay, CloudHudAccess hudAccess, UserPreferenceSync preferences,
        string? dataRoot = null, bool periodic = true)
    {
        this.session = session; this.library = library; this.configs = configs; this.runtime = runtime;
        this.overlay = overlay; this.hudAccess = hudAccess; this.preferences = preferences; this.dataRoot = dataRoot; this.periodic = periodic;
    }

    public CloudWorkspace? Current { get; private set; }
    /// <summary>
    /// Prefers the newest entry the session holds for the same id and falls back to Current, so
    /// role or name changes from a metadata refresh show without selecting again.
    /// </summary>
    public CloudWorkspace? CurrentMetadata => Current is not { } current ? null
        : session.Workspaces.FirstOrDefault(w => w.Id == current.Id) ?? current;
    public string Status { get; private set; } = "";
    public SyncConflict[] Conflicts { get; private set; } = [];
    public bool PendingRemote { get; private set; }
    public bool IsSynchronizing { get; private set; }
    public bool HasError { get; private set; }
    /// <summary>
    /// True whenever the UI should flag sync: an error, unresolved conflicts, remote changes held
    /// back, or a conflict in the preferences.
    /// </summary>
    public bool RequiresAttention => HasError || Conflicts.Length != 0 || PendingRemote || preferences.Conflict != null;
    public event Action? Changed;
    public event Action? ProgressChanged;
    public string? TransferLabel { get; private set; }
    public long TransferredBytes { get; private set; }
    public long? TransferTotalBytes { get; private set; }

    /// <summary>
    /// Checked after each network wait in Synchronize: if the profile logged out or changed during
    /// the round, the round stops before it writes data that belongs to the bound user.
    /// </summary>
    private bool AccountIsCurrent => session.Admitted && session.Profile?.Id == selectedUser;

    /// <summary>
    /// Binds this instance to a workspace for the signed-in profile. It needs Profile to be set and
    /// exactly one personal workspace in session.Workspaces, because Single throws otherwise. It
    /// refuses while any HUD or the overlay runs. After it releases the gate it runs one round and
    /// starts the loop.
    /// </summary>
    public async Task Select(CloudWorkspace workspace)
    {
        preferences.ActivateLanguage();
        // A local workspace switch replaces the documents used by an active
        // HUD. Never perform it underneath a live cast or isolated playback.
        await gate.WaitAsync();
        try
        {
            if (runtime.ConnectedHuds > 0 || overlay.Running)
                throw new InvalidOperationException(UiText.T("Bitte zuerst alle HUD-Ausgaben schließen, auch die OBS-Browserquellen."));
            var root = dataRoot ?? LocalSettings.DefaultDirectory;
            var userId = session.Profile!.Id;
            // The folder name is the lowercase hex SHA-256 of the profile id, so every account
            // gets accounts/<64 hex chars>/workspaces, whatever characters the id contains.
            var digest = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(userId));
            var userFolder = Convert.ToHexString(digest).ToLowerInvariant();
            var accountRoot = Path.Combine(root, "accounts", userFolder, "workspaces");
            var personalWorkspace = session.Workspaces.Single(w => w.Personal);
            // The personal workspace folder is always created, even when a shared workspace is
            // selected, because the startup configs live there.
            var personal = Path.Combine(accountRoot, personalWorkspace.Id.ToString("N"));
            var path = Path.Combine(accountRoot, workspace.Id.ToString("N"));
            Directory.CreateDirectory(path); Directory.CreateDirectory(personal);

            // A global marker whose content is the adopting account's folder hash; once it exists,
            // later accounts skip the library adoption below.
            var legacyAdoption = Path.Combine(root, "cloud-legacy-adopted");
            // Adoption runs only into the personal workspace, and only while it has no
            // cast-library.json of its own.
            if (workspace.Personal && !File.Exists(legacyAdoption)
                && !File.Exists(Path.Combine(path, "cast-library.json")))
            {
                if (File.Exists(Path.Combine(root, "cast-library.json")))
                    File.Copy(Path.Combine(root, "cast-library.json"), Path.Combine(path, "cast-library.json"));
                if (Directory.Exists(Path.Combine(root, "cast-media")))
                {
                    Directory.CreateDirectory(Path.Combine(path, "cast-media"));
                    foreach (var file in Directory.EnumerateFiles(Path.Combine(root, "cast-media")))
                        File.Copy(file, Path.Combine(path, "cast-media", Path.GetFileName(file)));
                }
                var legacyPanels = Path.Combine(root, "hud-panels");
                if (Directory.Exists(legacyPanels)) foreach (var file in Directory.EnumerateFiles(
                    legacyPanels, "*.json", SearchOption.AllDirectories))
                {
                    // Panel files keep their subfolder layout relative to hud-panels.
                    var destination = Path.Combine(path, "hud-panels", Path.GetRelativePath(legacyPanels, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.Copy(file, destination);
                }
                // Remember which account adopted the legacy local data.
                File.WriteAllText(legacyAdoption, userFolder);
            }

            var accountConfigDirectory = GameLaunchSettings.AccountDirectory(root, userId);
            var personalConfigFile = Path.Combine(personal, "startup-configs.json");
            var oldConfigFile = Path.Combine(root, "startup-configs.json");
            var owner = Path.Combine(root, "startup-configs-legacy-owner");
            // Historic single-user data is intentionally adopted only by its
            // original creator. Another signed-in user never receives that
            // pre-account global file and then overwrites it.
            if (File.Exists(oldConfigFile) && (!File.Exists(legacyAdoption) || File.ReadAllText(legacyAdoption) == userFolder))
            {
                if (!File.Exists(owner)) SettingsFileStore.Write(owner, userFolder);
                if (File.ReadAllText(owner) == userFolder && !File.Exists(personalConfigFile))
                    File.Copy(oldConfigFile, personalConfigFile);
            }
            // Has to come before the imports below, which write into the account store selected
            // here.
            configs.SelectAccount(personal, accountConfigDirectory);

            // Records once which workspace was selected when configs were first separated. This
            // decides which shared workspace's configs become the selection during import, both in
            // the loop below and later in Synchronize.
            var originalSelectionFile = Path.Combine(personal, "startup-configs-selection-origin");
            if (!File.Exists(originalSelectionFile))
                SettingsFileStore.Write(originalSelectionFile, (session.SelectedWorkspace ?? workspace.Id).ToString("N"));
            var originalSelection = File.ReadAllText(originalSelectionFile);
            // Merges each shared workspace's local config file into the personal store once; the
            // marker in that workspace folder prevents a repeat, and the flag marks the workspace
            // that was originally selected.
            foreach (var shared in session.Workspaces.Where(w => !w.Personal))
            {
                var sourcePath = Path.Combine(accountRoot, shared.Id.ToString("N"));
                var marker = Path.Combine(sourcePath, "startup-configs-imported-local");
                var source = Path.Combine(sourcePath, "startup-configs.json");
                if (File.Exists(marker) || !File.Exists(source)) continue;
                // A store opened on the shared workspace folder, used only to read its config
                // snapshot.
                var sourceStore = new StartupConfigStore(sourcePath);
                configs.ImportLegacy(marker, sourceStore.Snapshot(),
                    shared.Id.ToString("N") == originalSelection,
                    null);
            }

            // The personal scope holds only startupConfig documents and the workspace scope holds
            // every other kind. When the personal workspace is selected, both scopes share one
            // folder and id but keep separate baseline and upload files.
            personalConfigs = new DocumentScope(personalWorkspace.Id, personal, true);
            personalConfigs.AdoptLegacyHistory();
            workspaceDocuments = new DocumentScope(workspace.Id, path, false);
            // The Reader role makes the local library read-only.
            library.SelectWorkspace(path, readOnly: workspace.Role == "Reader");
            selectedUser = userId;
            Current = workspace;
            session.SelectedWorkspace = workspace.Id;
            // Clears the conflict and transfer state of any previously selected workspace.
            Conflicts = []; choices.Clear(); PendingRemote = false;
            HasError = false; TransferLabel = null; TransferredBytes = 0; TransferTotalBytes = null;
            hudAccess.Select(workspace.Id);
            var devicePath = Path.Combine(root, "cloud-device-id");
            // Created once per data root and shared by every account on this machine.
            if (!File.Exists(devicePath)) File.WriteAllText(devicePath, Guid.NewGuid().ToString());
            device = File.ReadAllText(devicePath);
            var resultSourcesPath = Path.Combine(path, "result-sources.json");
            // Cached source assignments let rounds that fail before the fetch still decide result
            // ownership.
            sources = File.Exists(resultSourcesPath) ? JsonSerializer.Deserialize<CloudResultSource[]>(File.ReadAllText(resultSourcesPath), Json)! : [];
            automatic.Clear();
            var pendingPath = Path.Combine(path, "result-pending.json");
            // Each restored pending result gets a fresh generation, because generations are not
            // persisted.
            if (File.Exists(pendingPath)) foreach (var source in JsonSerializer.Deserialize<CloudResultSource[]>(File.ReadAllText(pendingPath), Json)!)
                automatic[source.MatchId] = new(source, Interlocked.Increment(ref resultGeneration));
            localSources.Clear();
            if (File.Exists(LocalSourcesFile))
                foreach (var value in JsonSerializer.Deserialize<string[]>(File.ReadAllText(LocalSourcesFile), Json) ?? [])
                    localSources[value] = 0;
            // The library asks this delegate whether this device may write automatic results for a
            // match. Removing each handler before adding it keeps repeated Select calls from
            // attaching it twice.
            library.AutomaticResultPermission = IsResultSource;
            library.AutomaticResultChanged -= ResultChanged;
            library.AutomaticResultChanged += ResultChanged;
            library.MatchActivated -= MatchActivated;
            library.MatchActivated += MatchActivated;
            // Protect the currently active match without overwriting a source.
            // The next successful library synchronization claims it if unassigned.
            var activeMatch = library.Load().ActiveMatchId;
            // Readers cannot claim a source, so nothing is marked or queued for them.
            if (activeMatch != null && workspace.Role != "Reader")
            {
                if (!sources.Any(s => s.MatchId == activeMatch)) SetLocalResultSource(activeMatch);
                QueueResultSource(path, activeMatch);
            }
        }
        finally { gate.Release(); }
        // Runs outside the gate because Synchronize takes it itself. With default arguments it
        // does not wait, so if a round already holds the gate this call returns at once.
        await Synchronize();
        if (periodic && loop == null) loop = Run();
        Changed?.Invoke();
    }

    /// <summary>
    /// Starts a background round every 15 seconds until stop is cancelled; that cancellation ends
    /// the loop quietly.
    /// </summary>
    private async Task Run()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        try { while (await timer.WaitForNextTickAsync(stop.Token)) await Synchronize(); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    /// <summary>
    /// Records the user's pick for a listed conflict and ignores unknown keys. The stored Local and
    /// Remote versions let Synchronize discard the choice if either side changes before it is
    /// applied. The forced round waits for the gate and may apply during a cast.
    /// </summary>
    public async Task Resolve(string key, bool mine)
    {
        await gate.WaitAsync(stop.Token);
        try
        {
            var conflict = Conflicts.FirstOrDefault(c => c.Key == key);
            if (conflict == null) return;
            choices[key] = new(mine, conflict.Local, conflict.Remote);
        }
        finally { gate.Release(); }
        // Applies cloud data only when no cast is active; otherwise the choice
        // remains warm and is applied after the cast ends.
        await Synchronize(true);
    }

    /// <summary>
    /// Returns the cloud assignment naming this device and profile. Failing that, it returns a
    /// provisional assignment with revision 0 when the match is in localSources, or else null,
    /// which denies automatic results. For example, a match claimed locally but not yet confirmed
    /// yields (Current.Id, match, device, user, 0).
    /// </summary>
    private CloudResultSource? EffectiveResultSource(string match)
    {
        // Keep rate limiting local: every rally does not make a cloud request.
        var assigned = sources.FirstOrDefault(s => s.MatchId == match && s.Device == device && s.UserId == session.Profile?.Id);
        if (assigned == null)
        {
            if (!localSources.ContainsKey(match) || Current == null || session.Profile == null) return null;
            assigned = new(Current.Id, match, device, session.Profile.Id, 0);
        }
        return assigned;
    }

    private void SetLocalResultSource(string match)
    {
        // The whole key set is rewritten each time, so the file always mirrors memory.
        localSources[match] = 0;
        WriteAtomic(LocalSourcesFile, localSources.Keys.ToArray());
    }

    /// <summary>
    /// The library calls this when an automatic result changes. A new generation supersedes any
    /// older pending entry for the match, and the queue is saved at once.
    /// </summary>
    private void ResultChanged(string match)
    {
        if (EffectiveResultSource(match) is not { } assigned) return;
        automatic[match] = new(assigned, Interlocked.Increment(ref resultGeneration));
        SaveAutomatic();
    }

    private void SaveAutomatic()
    {
        var file = Path.Combine(library.DataDirectory, "result-pending.json");
        // Only the sources are stored; Select assigns fresh generations when it reloads the file.
        lock (automaticFileGate) WriteAtomic(file, automatic.Values.Select(value => value.Source).ToArray());
    }

    private static string SourceQueueFile(string path) => Path.Combine(path, "result-source-activations.json");

    /// <summary>
    /// A missing file or a JSON null both read as an empty queue.
    /// </summary>
    private string[] ReadSourceQueue(string path) => File.Exists(SourceQueueFile(path))
        ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(SourceQueueFile(path)), Json) ?? []
        : [];

    private void QueueResultSource(string path, string match)
    {
        // Appends and deduplicates, so activating one match repeatedly leaves one entry; the lock
        // keeps concurrent read-modify-write cycles from losing entries.
        lock (sourceQueueGate)
            WriteAtomic(SourceQueueFile(path), ReadSourceQueue(path).Append(match).Distinct().ToArray());
    }

    /// <summary>
    /// Handles a library match activation in the given workspace path. In writable workspaces it
    /// marks the match as locally sourced unless the cloud already lists any source for it, and it
    /// queues a claim.
    /// </summary>
    private void MatchActivated(string path, string match)
    {
        if (Current == null || library.WorkspaceReadOnly) return;
        library.InWorkspace(path, () =>
        {
            if (!sources.Any(s => s.MatchId == match)) SetLocalResultSource(match);
            QueueResultSource(path, match);
            return true;
        });
        // An active sync waiting for gate resumes on its own. Otherwise try
        // immediately; offline leaves the queued activation intact.
        if (!IsSynchronizing) _ = SynchronizeActivation();
    }

    /// <summary>
    /// A fire-and-forget wrapper that waits for the gate so the queued claim is handled, and
    /// swallows the cancellation caused by Dispose.
    /// </summary>
    private async Task SynchronizeActivation()
    {
        try { await Synchronize(false, true); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    /// <summary>
    /// Picks one of four messages, checked in order: read-only without a source; a local claim the
    /// cloud has not confirmed for this device; a cloud source belonging to this device or another;
    /// otherwise an assignment still to come.
    /// </summary>
    public string ResultSourceStatus(string match)
    {
        var source = sources.FirstOrDefault(s => s.MatchId == match);
        if (source == null && library.WorkspaceReadOnly)
            return UiText.T("Keine Ergebnisquelle zugewiesen. Dafür sind Schreibrechte erforderlich.");
        if (!library.WorkspaceReadOnly && localSources.ContainsKey(match)
            && !sources.Any(s => s.MatchId == match && s.Device == device && s.UserId == session.Profile?.Id))
            return UiText.T("Dieser Rechner liefert die Ergebnisse lokal. Eine andere Cloud-Quelle wird beim Abgleich nicht überschrieben.");
        if (source != null)
            return source.Device == device && source.UserId == session.Profile?.Id
                ? UiText.T("Dieser Rechner liefert die automatischen Ergebnisse für dieses Match.")
                : UiText.T("Ein anderer Rechner liefert die automatischen Ergebnisse für dieses Match.");
        return UiText.T("Ergebnisquelle wird beim nächsten Online-Abgleich automatisch zugewiesen.");
    }

    /// <summary>
    /// Readers never produce automatic results, even with a leftover local claim.
    /// </summary>
    public bool IsResultSource(string match) => !library.WorkspaceReadOnly && EffectiveResultSource(match) != null;

    /// <summary>
    /// Works through the activation queue of the current data directory, limited to matches in
    /// availableMatches. For a match with no cloud source it PUTs a claim and then refetches the
    /// whole source list. An entry leaves the queue once any source exists for it, whether this
    /// device's or not; other entries stay queued for later rounds.
    /// </summary>
    private async Task ClaimUnassignedResults(HashSet<string> availableMatches)
    {
        if (Current == null || Current.Role == "Reader") return;
        // Do not hold the profile lock around network I/O. Missing, empty,
        // duplicate or unknown queue entries become harmless retries later.
        var path = library.DataDirectory;
        string[] queue;
        // Reads under the lock and releases it before any network call.
        lock (sourceQueueGate) queue = ReadSourceQueue(path);
        foreach (var match in queue.Where(availableMatches.Contains))
        {
            // A conflict means another device has already claimed it; its
            // result source must not be silently overwritten.
            if (!sources.Any(s => s.MatchId == match))
            {
                // A 409 Conflict is ignored because the refetch below shows who owns the match;
                // other failures reach Synchronize's error handler.
                try { await session.Api.Change(HttpMethod.Put,
                    $"workspaces/{Current.Id}/result-sources/{match}", new ClaimResultSource(device, 0), stop.Token); }
                catch (HttpRequestException exception)
                    when (exception.StatusCode == System.Net.HttpStatusCode.Conflict) { }
                sources = await session.Api.Get<CloudResultSource[]>($"workspaces/{Current.Id}/result-sources", stop.Token);
                WriteAtomic(Path.Combine(path, "result-sources.json"), sources);
            }
            // Re-reads the queue before removing the match, so entries queued during the network
            // calls survive.
            if (sources.Any(s => s.MatchId == match)) lock (sourceQueueGate)
                WriteAtomic(SourceQueueFile(path),
                    ReadSourceQueue(path).Where(id => id != match).ToArray());
        }
    }

    /// <summary>
    /// A user-triggered claim of the active match. The checks throw inside the callback given to
    /// InWorkspace; the method awaits nothing and returns a completed Task, leaving the claim to
    /// the background round.
    /// </summary>
    public Task ClaimResults()
    {
        _ = library.InWorkspace(library.DataDirectory, () =>
        {
            if (Current == null) throw new InvalidOperationException(UiText.T("Bitte zuerst einen Workspace auswählen."));
            if (library.WorkspaceReadOnly) throw new InvalidOperationException(UiText.T("Dieser Workspace ist schreibgeschützt."));
            var match = library.Load().ActiveMatchId ?? throw new InvalidOperationException(UiText.T("Bitte zuerst ein Match auswählen."));
            SetLocalResultSource(match);
            QueueResultSource(library.DataDirectory, match);
            return true;
        });
        Changed?.Invoke();
        if (!IsSynchronizing) _ = SynchronizeActivation();
        return Task.CompletedTask;
    }

    // The snapshot taken for this cycle identifies the exact local source.
    // A choice made while it was uploaded remains for a forced second cycle.
    private void ConfirmLocalResults(Dictionary<string, PendingResult> snapshot)
    {
        // Local claims the cloud now confirms for this device and profile are removed from
        // localSources, and the file is rewritten.
        library.InWorkspace(library.DataDirectory, () =>
        {
            foreach (var match in localSources.Keys)
                if (sources.Any(s => s.MatchId == match && s.Device == device && s.UserId == session.Profile?.Id))
                    localSources.TryRemove(match, out _);
            WriteAtomic(LocalSourcesFile, localSources.Keys.ToArray());
            return true;
        });
        // Pending results recorded under a provisional revision-0 source are rebound to the
        // confirmed cloud source. TryUpdate compares against the captured value, so a result set
        // after the snapshot keeps its own entry, while the snapshot is updated so the merge below
        // sees the confirmed source.
        foreach (var (match, pending) in snapshot.ToArray()) if (pending.Source.Revision == 0
            && sources.FirstOrDefault(s => s.MatchId == match && s.Device == device && s.UserId == session.Profile?.Id) is { } confirmed)
        {
            // Preserve any newer local sequence watermark, but move the selected
            // source to the cloud revision that actually contains it.
            var updated = pending with { Source = confirmed };
            automatic.TryUpdate(match, updated, pending);
            snapshot[match] = updated;
        }
        SaveAutomatic();
    }

    /// <summary>
    /// Runs one merge round. applyDuringCast, passed by Resolve, lets merged data apply while
    /// outputs run, and waitForTurn makes the call wait for the gate. Listed network, file and data
    /// errors set HasError and Status instead of throwing; other exceptions propagate. Once the
    /// gate is taken, the finally always clears the transfer state, releases the gate and raises
    /// Changed.
    /// </summary>
    public async Task Synchronize(bool applyDuringCast = false, bool waitForTurn = false)
    {
        // Background rounds never contend and never redo work merged by another
        // device while waiting. Explicit choices can wait for this turn.
        if (!await gate.WaitAsync(applyDuringCast || waitForTurn ? -1 : 0, stop.Token)) return;
        try
        {
            if (Current == null || !AccountIsCurrent) return;
            IsSynchronizing = true; HasError = false; Phase(UiText.T("Workspace wird synchronisiert …"));
            // Any bundled HUD must continuously reflect this workspace's role.
            await session.RefreshWorkspaceMetadata(stop.Token);
            if (!AccountIsCurrent) return;
            await hudAccess.Refresh(stop.Token);
            await preferences.Synchronize(null);
            if (!AccountIsCurrent) return;
            // Membership may have changed since login
            var latestWorkspace = session.Workspaces.FirstOrDefault(w => w.Id == Current.Id);
            // When access is lost, the library is locked read-only, and if no output is live
            // Current is cleared, so later rounds return at once.
            if (latestWorkspace == null)
            {
                HasError = true; Status = UiText.T("Workspace-Zugriff entzogen. Bitte anderen Workspace wählen.");
                library.SetReadOnly(true);
                // Synchronization continues on the still-bound local workspace.
                if (runtime.ConnectedHuds == 0 && !overlay.Running)
                    Current = null;
                return;
            }
            Current = latestWorkspace;
            library.SetReadOnly(Current.Role == "Reader");
            // A fresh source list each round; ownership decisions below use only this list.
            sources = await session.Api.Get<CloudResultSource[]>($"workspaces/{Current.Id}/result-sources", stop.Token);
            // Written with CancellationToken.None, so Dispose does not interrupt this write.
            await File.WriteAllTextAsync(Path.Combine(library.DataDirectory, "result-sources.json"),
                JsonSerializer.Serialize(sources, Json), CancellationToken.None);
            // Serialize and compare the whole library, including private
            // metrics and match/team ownership that are intentionally not Cloud
            // documents. Keeping this exact snapshot makes the later swap
            // mechanically safe.
            var original = library.Load();
            var originalConfigs = configs.Snapshot();
            // A copy of the pending results for this round. Results added during the network waits
            // stay in automatic and are compared against this copy later.
            var pendingResults = automatic.ToDictionary(value => value.Key, value => value.Value);
            Phase(UiText.T("Workspace-Daten werden abgeglichen …"));
            var workspaceRemote = await session.Api.Get<CloudDocument[]>($"workspaces/{Current.Id}/documents", stop.Token);
            if (!AccountIsCurrent) return;
            // Personal configs are in a fixed personal workspace. Shared HUD
            // workspaces continue to ignore legacy startupConfig documents.
            var personalRemote = workspaceRemote;
            // When a shared workspace is current, only the startupConfig documents of the personal
            // workspace are fetched separately.
            if (personalConfigs.Workspace != Current.Id)
            {
                personalRemote = await session.Api.Get<CloudDocument[]>(
                    $"workspaces/{personalConfigs.Workspace}/documents?kind=startupConfig", stop.Token);
                if (!AccountIsCurrent) return;
                // Imports once the shared workspace's startupConfig documents into the personal
                // configs, skipping ids the personal workspace has deleted. The selection flag
                // holds only if no local import happened for this workspace and it was the
                // originally selected one; originalConfigs is taken again so the merge's local
                // side includes the import.
                var legacyImported = Path.Combine(library.DataDirectory, "startup-configs-imported-cloud");
                if (!File.Exists(legacyImported))
                {
                    var deleted = personalRemote.Where(d => d.Kind == "startupConfig" && d.Deleted).Select(d => d.Id).ToHashSet();
                    configs.ImportLegacy(legacyImported,
                        Configs(workspaceRemote, []).Where(c => !deleted.Contains(c.Id)),
                        !File.Exists(Path.Combine(library.DataDirectory, "startup-configs-imported-local")) && File.ReadAllText(Path.Combine(personalConfigs.Directory, "startup-configs-selection-origin")) == Current.Id.ToString("N"),
                        Configs(personalRemote, []));
                    originalConfigs = configs.Snapshot();
                }
            }
            // The local side of the merge, in the same document shape as remote.
            var cloudOriginal = Export(original, originalConfigs);
            // Only Match Center and the user's personal configs have their own
            // revision streams. Startup configs deliberately never sync through
            // other workspaces or through account/device-private settings.
            var remote = workspaceRemote.Where(d => workspaceDocuments.Includes(d.Kind)).Concat(
                personalRemote.Where(d => personalConfigs.Includes(d.Kind))).ToArray();
            // Capture before storing another cloud source's acknowledgement.
            // The later divergence check must never use references/active
            // state from the other source, which would erase this device's
            // automatic tournament source ownership.
            await ClaimUnassignedResults(remote.Where(d => d.Kind == "match" && !d.Deleted).Select(d => d.Id).ToHashSet());
            // Runs after the claims above, so a source this device just obtained rebinds its
            // revision-0 pending results before the merge checks them.
            ConfirmLocalResults(pendingResults);
            DocumentScope[] scopes = [workspaceDocuments, personalConfigs];
            // Default documents that each scope's Load uses when it has to derive a missing
            // baseline.
            var localConfigs = Export(CastLibraryStore.Defaults(), [StartupConfigStore.Default()]);
            foreach (var scope in scopes)
            {
                // Load settles any pending upload from an earlier round whose response may have
                // been lost. Confirmed receipts clear their pending results, but only while the
                // local document still equals what was uploaded.
                var acknowledged = scope.Load(cloudOriginal, remote, localConfigs);
                if (acknowledged.Length > 0) ClearAcknowledgedResults(acknowledged, pendingResults, cloudOriginal);
            }
            // Merge baselines by their actual cloud document ownership.
            var baselines = scopes.SelectMany(s => s.Baseline).ToArray();
            // Keys are "kind/id", for example "match/<id>", so the three maps line up per
            // document.
            var baseline = baselines.ToDictionary(Key);
            var localByKey = cloudOriginal.ToDictionary(Key);
            var remoteByKey = remote.ToDictionary(Key);
            var merged = new List<CloudDocument>();
            var conflicts = new List<SyncConflict>();
            // Visits each key from the three sides once, with rules in this order: Reader role
            // takes the cloud version for workspace kinds; a still-valid user choice; a pending
            // result whose source the cloud no longer lists; unchanged local takes the cloud
            // version; unchanged cloud or equal sides keep local; a three-way JSON merge when all
            // exist; otherwise a delete-or-create conflict.
            foreach (var id in baseline.Keys.Concat(localByKey.Keys).Concat(remoteByKey.Keys).Distinct())
            {
                baseline.TryGetValue(id, out var ancestor);
                localByKey.TryGetValue(id, out var local);
                remoteByKey.TryGetValue(id, out var cloud);
                // Deleted versions count as absent, so a tombstone compares equal to a missing
                // document.
                var ancestorActive = ancestor?.Deleted == false ? ancestor : null;
                var cloudActive = cloud?.Deleted == false ? cloud : null;
                // A choice is kept only while both sides still match what the user saw when
                // choosing.
                if (choices.TryGetValue(id, out var selection) &&
                    (!Equal(local, selection.Local) || !Equal(cloudActive, selection.Remote)))
                    choices.Remove(id);
                CloudDocument? result;
                // Reader access wins even if a document had an unresolved
                // local change from earlier writable access.
                if (Current.Role == "Reader" && workspaceDocuments.Includes((local ?? ancestor ?? cloud)!.Kind)) result = cloudActive;
                else if (choices.TryGetValue(id, out var selected)) result = selected.Mine ? local : cloudActive;
                else if (id.StartsWith("match/", StringComparison.Ordinal)
                         && pendingResults.TryGetValue(id[6..], out var pendingSource)
                         && !sources.Any(s => s.MatchId == pendingSource.Source.MatchId
                             && s.Revision == pendingSource.Source.Revision
                             && s.Device == pendingSource.Source.Device)
                         && (pendingSource.Source.Revision != 0 || cloudActive != null
                             || sources.Any(s => s.MatchId == pendingSource.Source.MatchId)))
                {
                    // Results written under a source that Cloud no longer confirms
                    // must not silently overwrite the cloud version.
                    conflicts.Add(new(id, [UiText.T("Automatische Ergebnisquelle inzwischen gewechselt")], local, cloudActive));
                    result = local;
                }
                else if (Equal(local, ancestorActive)) result = cloudActive;
                else if (Equal(cloudActive, ancestorActive) || Equal(local, cloudActive)) result = local;
                else if (local != null && cloudActive != null && ancestorActive != null)
                {
                    // A field-level merge. The merged data is used even when conflicts are
                    // reported, and the conflict keeps both full versions for the choice.
                    var merge = DocumentMerge.Merge(ancestorActive.Data, local.Data, cloudActive.Data);
                    if (merge.Conflicts.Count > 0)
                        conflicts.Add(new(id, merge.Conflicts.ToArray(), local, cloudActive));
                    result = local with { Data = merge.Data! };
                }
                else
                {
                    conflicts.Add(new(id, [UiText.T("Löschung oder Neuanlage")], local, cloudActive));
                    result = local; // both versions stay visible until resolved
                }
                // The revision is set to the cloud's current revision, or 0 for new documents, and
                // later serves as the expected revision. A null result over an existing cloud
                // document becomes a tombstone with empty data.
                if (result != null) merged.Add(result with { Revision = cloud?.Revision ?? 0 });
                else if (cloud != null) merged.Add(cloud with { Deleted = true, Data = new() });
            }
            Conflicts = conflicts.ToArray();
            // Conflicting objects retain their reference. Independent local
            // changes stay local rather than ever overwriting the other sides.
            var blocked = SyncPartitions.Blocked(Conflicts.Select(c => c.Key), [.. baselines, .. localByKey.Values, .. remote]);
            // Blocked documents revert to their exact local versions; they are neither uploaded
            // nor acknowledged this round.
            merged.RemoveAll(d => blocked.Contains(Key(d))); // deliberately skip upload this round
            merged.AddRange(localByKey.Values.Where(d => blocked.Contains(Key(d))));
            // Merges equivalent standard configs into keepers and returns a map from each replaced
            // id to its keeper id.
            var configAliases = ConsolidateStandards(merged, blocked, remoteByKey);
            // Active device-local standards must become ordinary cloud copies
            // even when cloud still has the deleted standard id.
            var protectKeepers = configAliases.Keys.Select(id => remoteByKey.GetValueOrDefault("startupConfig/" + id))
                .Where(d => d != null && !d.Deleted).Select(d => $"startupConfig/{configAliases[d!.Id]}").ToHashSet();
            // Rebuilds a library from the merged documents, keeping the original order and device
            // state, and checks it before anything is uploaded.
            var replacement = Import(original, merged);
            CastLibraryStore.Validate(replacement);
            // Only documents that are new to the cloud or differ from it, including the deletion
            // flag, become edits, plus the protected keepers. The expected revision is the cloud
            // revision, or 0 when the cloud lacks the document.
            var edits = merged.Where(d => !blocked.Contains(Key(d)) && (protectKeepers.Contains(Key(d))
                || !remoteByKey.TryGetValue(Key(d), out var r) || !EqualIncludingDeleted(d, r))).Select(d =>
                {
                    // Match edits carry the pending result's source revision and device unless a
                    // user choice decides the document. A provisional revision-0 source is dropped
                    // for matches the cloud does not have yet, so new matches upload without a
                    // source tag.
                    var resultSource = d.Kind == "match" && !choices.ContainsKey(Key(d)) ? pendingResults.GetValueOrDefault(d.Id)?.Source : null;
                    if (resultSource?.Revision == 0 && !remoteByKey.ContainsKey(Key(d))) resultSource = null;
                    return new DocumentEdit(d.Kind, d.Id, remoteByKey.GetValueOrDefault(Key(d))?.Revision ?? 0, d.Deleted, d.Data,
                        resultSource?.Revision, resultSource?.Device);
                }).ToArray();
            // Each scope has its own endpoint and acknowledgement so a failure
            // in one workspace cannot replay or block the other.
            foreach (var scope in scopes)
            {
                var batch = edits.Where(e => scope.Includes(e.Kind)).ToArray();
                if (batch.Length == 0) continue;
                if (scope == workspaceDocuments)
                {
                    // Readers never upload workspace documents; config edits still go to the
                    // personal scope.
                    if (Current.Role == "Reader") continue;
                    // Images are uploaded before the documents that reference them.
                    await UploadMedia(batch.Select(e => new CloudDocument(e.Kind, e.Id,
                        e.ExpectedRevision, e.Deleted, e.Data)));
                }
                Phase(UiText.T("Workspace-Änderungen werden hochgeladen …"));
                // Each receipt pairs the sent body with the local document it came from, or with a
                // tombstone if there is none, plus the pending source when a source revision is
                // attached.
                var receipts = batch.Select(e =>
                {
                    var sent = new CloudDocument(e.Kind, e.Id, e.ExpectedRevision, e.Deleted, e.Data);
                    var local = localByKey.GetValueOrDefault(e.Kind + "/" + e.Id) ??
                        new CloudDocument(e.Kind, e.Id, e.ExpectedRevision, true, new JsonObject());
                    return new UploadReceipt(sent, local, e.SourceRevision == null ? null
                        : pendingResults.GetValueOrDefault(e.Id)?.Source);
                }).ToArray();
                if (!AccountIsCurrent) return;
                // Record the pending upload first so a lost response can be
                // confirmed on the next round.
                scope.BeginUpload(receipts);
                // The response body is not used; acknowledgement relies on the receipts.
                await session.Api.Write<CloudDocument[]>(HttpMethod.Post, $"workspaces/{scope.Workspace}/documents", new WriteDocuments(batch), stop.Token);
                if (!AccountIsCurrent) return;
                // Writes the local versions into the baseline and deletes the pending file.
                scope.CompleteUpload(receipts);
                ClearAcknowledgedResults(receipts, pendingResults);
            }
            // Matches that exist in the cloud only after this upload can be
            // claimed now.
            await ClaimUnassignedResults(merged
                .Where(d => d.Kind == "match" && !d.Deleted && !blocked.Contains(Key(d))).Select(d => d.Id).ToHashSet());

            var replacementConfigs = Configs(merged, originalConfigs);
            // PendingRemote means that applying the merge would change the local library or
            // configs.
            PendingRemote = !SameLibrary(original, replacement)
                || !originalConfigs.SequenceEqual(replacementConfigs);
            // User choices can wait until the current cast ends, but the
            // ordinary background sync must never download/apply this snapshot
            // while a match is running.
            if (PendingRemote && (runtime.ConnectedHuds > 0 || overlay.Running) && !applyDuringCast)
            {
                Status = UiText.T("Cloud-Änderungen warten auf Übernahme nach dem Cast.");
                return;
            }
            // Images are fetched before the library is replaced, so referenced files exist once it
            // is applied.
            await DownloadMedia(merged.Where(d => workspaceDocuments.Includes(d.Kind)));
            if (!AccountIsCurrent) return;
            Phase(UiText.T("Workspace-Daten werden lokal gespeichert …"));
            // Applies only if the library's documents still equal those exported at the start;
            // device state such as the active match comes from the current library. If anything
            // was edited during the round, nothing is applied and the callback returns false.
            var workspaceApplied = library.InWorkspace(library.DataDirectory, () =>
            {
                var current = library.Load();
                if (!SameDocuments(Export(original, []), Export(current, []))) return false;
                // Keep device state such as selected match and color mode.
                var synchronized = Import(current, merged);
                if (!SameLibrary(current, synchronized)) library.ApplySynchronized(current, synchronized);
                return true;
            });
            // The baseline advances only for documents that were actually applied and were not
            // blocked.
            if (workspaceApplied) workspaceDocuments.Acknowledge(merged.Where(d => !blocked.Contains(Key(d))));
            var configApplied = false;
            try
            {
                // The aliases let the config store remap references from replaced standard ids to
                // their keepers.
                configs.ApplySynchronized(originalConfigs, replacementConfigs, configAliases);
                configApplied = true;
            }
            // If local data changed during this network cycle, the synchronized
            // baseline, conflict state and outbound configuration must not be
            // replaced either. Leave them pending; saving creates a new request.
            catch (InvalidDataException) when (!configs.Snapshot().SequenceEqual(originalConfigs)) { }
            if (configApplied) personalConfigs.Acknowledge(merged.Where(d => !blocked.Contains(Key(d))));
            if (!workspaceApplied || !configApplied)
            {
                Status = UiText.T("Neue lokale Änderungen werden beim nächsten Abgleich übertragen.");
                return;
            }
            // All explicit choices were just stored as the synchronized
            // baseline above.
            foreach (var key in choices.Keys.Where(key => !blocked.Contains(key)).ToArray()) choices.Remove(key);
            PendingRemote = false;
            if (Conflicts.Length > 0)
                Status = UiText.F(UiText.T("{0} Konflikt(e) benötigen eine Auswahl. Unabhängige Daten wurden synchronisiert."), Conflicts.Length);
            else if (preferences.Conflict != null)
                Status = UiText.T("Workspace synchronisiert · persönliche Einstellungen benötigen eine Auswahl.");
            else Status = UiText.T("Synchronisiert · ") + DateTime.Now.ToString("HH:mm");
            // Pending results with a confirmed cloud revision are removed only when unblocked and
            // still at the snapshot's generation, so newer results stay queued.
            foreach (var (match, applied) in pendingResults.Where(p => p.Value.Source.Revision > 0 && !blocked.Contains("match/" + p.Key)))
                automatic.TryRemove(new(match, applied));
            SaveAutomatic();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException
            or InvalidDataException or InvalidOperationException or JsonException)
        {
            HasError = true;
            // Failures without an HTTP status and timeouts show the offline message; the other
            // listed errors show their own message.
            Status = error is HttpRequestException { StatusCode: null } or TaskCanceledException
                ? UiText.T("Offline · lokale Änderungen bleiben gespeichert") : error.Message;
        }
        finally { IsSynchronizing = false; TransferLabel = null; TransferredBytes = 0; TransferTotalBytes = null; gate.Release(); Changed?.Invoke(); }
    }

    /// <summary>
    /// For example, a player becomes "player/&lt;steam id&gt;" because Export keys players by
    /// SteamId.
    /// </summary>
    private static string Key(CloudDocument d) => d.Kind + "/" + d.Id;
    /// <summary>
    /// Compares only the data; kind, id, revision and the deletion flag are ignored, and null
    /// equals only null.
    /// </summary>
    private static bool Equal(CloudDocument? a, CloudDocument? b) => a is null ? b is null :
        b is not null && JsonNode.DeepEquals(a.Data, b.Data);
    /// <summary>
    /// The deletion flags must match; two deleted documents count as equal whatever their data.
    /// </summary>
    private static bool EqualIncludingDeleted(CloudDocument a, CloudDocument b) =>
        a.Deleted == b.Deleted && (a.Deleted || Equal(a, b));

    /// <summary>
    /// Compares whole libraries through their JSON text, device-local fields included.
    /// </summary>
    private static bool SameLibrary(CastLibrary a, CastLibrary b) =>
        JsonSerializer.Serialize(a, Json) == JsonSerializer.Serialize(b, Json);

    /// <summary>
    /// Removes a pending result when the receipt's source equals the snapshot's source for that
    /// match and, if current documents are given, the current local document still equals what was
    /// uploaded. TryRemove with the snapshot pair leaves any newer generation in place.
    /// </summary>
    private void ClearAcknowledgedResults(IEnumerable<UploadReceipt> receipts,
        Dictionary<string, PendingResult> snapshot, CloudDocument[]? current = null)
    {
        foreach (var receipt in receipts.Where(p => p.ResultSource != null))
            if (snapshot.TryGetValue(receipt.Local.Id, out var applied) && applied.Source == receipt.ResultSource
                && (current == null || current.Any(d => Key(d) == Key(receipt.Local) && EqualIncludingDeleted(d, receipt.Local))))
            { automatic.TryRemove(new(receipt.Local.Id, applied)); snapshot.Remove(receipt.Local.Id); }
        SaveAutomatic();
    }

    /// <summary>
    /// Acknowledged documents replace or add entries by key; all other baseline entries stay.
    /// </summary>
    private static CloudDocument[] ReplaceBaseline(IEnumerable<CloudDocument> baseline, IEnumerable<CloudDocument> acknowledged)
    {
        var documents = baseline.ToDictionary(Key);
        foreach (var document in acknowledged) documents[Key(document)] = document;
        return [.. documents.Values];
    }

    /// <summary>
    /// Writes to a uniquely named temporary file and moves it over the target, so the target is
    /// replaced by a rename rather than written in place; the finally removes the temporary file if
    /// the move did not happen.
    /// </summary>
    private static void WriteAtomic<T>(string path, T value)
    {
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(value, Json)); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static bool SameDocuments(CloudDocument[] a, CloudDocument[] b)
    {
        var other = b.ToDictionary(Key);
        // The key sets must match and each pair must pass EqualIncludingDeleted.
        return a.Length == b.Length && a.All(d => other.TryGetValue(Key(d), out var cloud) && EqualIncludingDeleted(d, cloud));
    }

    /// <summary>
    /// Flattens the library collections and the configs into revision-0 documents in a fixed kind
    /// order; Import uses this order to keep the original positions. Players are keyed by SteamId
    /// and the other kinds by Id.
    /// </summary>
    public static CloudDocument[] Export(CastLibrary library, StartupConfig[] configs)
    {
        var docs = new List<CloudDocument>();
        void add<T>(string kind, IEnumerable<T> items, Func<T, string> id)
        {
            foreach (var item in items)
            {
                var data = JsonSerializer.SerializeToNode(item, Json)!.AsObject();
                // The device-local side assignment must not sync.
                data.Remove("manualCtTeamId");
                docs.Add(new(kind, id(item), 0, false, data));
            }
        }
        add("team", library.Teams, x => x.Id);
        add("player", library.Players, x => x.SteamId);
        add("competition", library.Competitions, x => x.Id);
        add("season", library.Seasons, x => x.Id);
        add("section", library.CompetitionSections, x => x.Id);
        add("map", library.Maps, x => x.Id);
        add("mapPool", library.MapPools, x => x.Id);
        add("match", library.Matches, x => x.Id);
        add("startupConfig", configs, x => x.Id);
        add("panelTemplate", library.PanelTemplates, x => x.Id);
        return [.. docs];
    }


    /// <summary>
    /// Rebuilds the collections from live documents. Known documents keep their original position;
    /// new ones go last with int.MaxValue and keep their input order, because OrderBy is stable.
    /// The active match survives only if it is still present.
    /// </summary>
    private static CastLibrary Import(CastLibrary original, IEnumerable<CloudDocument> docs)
    {
        var order = Export(original, []).Select((d, i) => (Key(d), i)).ToDictionary(p => p.Item1, p => p.Item2);
        List<T> list<T>(string kind) => docs.Where(d => !d.Deleted && d.Kind == kind)
            .OrderBy(d => order.GetValueOrDefault(Key(d), int.MaxValue)).Select(d => JsonSerializer.Deserialize<T>(d.Data, Json)!).ToList();
        var library = new CastLibrary
        {
            MapDefaultsVersion = WorkspaceDefaults.MapDefaultsVersion, Teams = list<CastTeam>("team"), Players = list<CastPlayer>("player"),
            Competitions = list<CastCompetition>("competition"), Seasons = list<CastSeason>("season"),
            CompetitionSections = list<CastCompetitionSection>("section"),
            Maps = list<CastMap>("map"), MapPools = list<CastMapPool>("mapPool"), Matches = list<CastMatch>("match")
        };
        library.ActiveMatchId = library.Matches.Any(m => m.Id == original.ActiveMatchId) ? original.ActiveMatchId : null;
        library.PanelTemplates = list<CastPanelTemplate>("panelTemplate");
        // Restore the device-local side assignment while its team still plays in the match.
        foreach (var match in library.Matches)
        {
            var team = original.Matches.Find(m => m.Id == match.Id)?.ManualCtTeamId;
            // For example, with teams X and Y and a manual X the value is kept; once the teams
            // become Z and Y it is cleared.
            match.ManualCtTeamId = team == match.TeamA || team == match.TeamB ? team : null;
        }
        return library;
    }

    /// <summary>
    /// Deserializes the live startupConfig documents, ordered by their position in original;
    /// unknown ids go last.
    /// </summary>
    private static StartupConfig[] Configs(IEnumerable<CloudDocument> docs, StartupConfig[]? original = null)
    {
        var order = original?.Select((config, index) => (config.Id, index)).ToDictionary(p => p.Id, p => p.index)
            ?? [];
        return docs.Where(d => d.Kind == "startupConfig" && !d.Deleted)
            .OrderBy(d => order.GetValueOrDefault(d.Id, int.MaxValue))
            .Select(d => JsonSerializer.Deserialize<StartupConfig>(d.Data, Json)!).ToArray();
    }

    // Standard startup configs are consolidated into one keeper; replaced ids
    // are deleted or dropped and mapped to their keeper.
    private static Dictionary<string, string> ConsolidateStandards(List<CloudDocument> merged,
        HashSet<string> blocked, Dictionary<string, CloudDocument> remote)
    {
        // Consolidation sees only unblocked configs; with no aliases the merged list stays
        // untouched.
        var (active, aliases) = StandardStartupConfigs.Consolidate(Configs(merged.Where(d => !blocked.Contains(Key(d))), []));
        if (aliases.Count == 0) return aliases;
        var keepers = active.ToDictionary(c => c.Id);
        // Walks backwards so RemoveAt does not shift entries not yet visited.
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            var document = merged[i];
            if (document.Kind != "startupConfig" || document.Deleted) continue;
            if (aliases.ContainsKey(document.Id))
            {
                // Replaced ids the cloud knows become tombstones so the deletion uploads; ids only
                // known locally are dropped.
                if (remote.ContainsKey(Key(document))) merged[i] = document with { Deleted = true, Data = new() };
                else merged.RemoveAt(i);
            }
            else if (keepers.TryGetValue(document.Id, out var config) &&
                config.Content != document.Data["content"]?.GetValue<string>())
            {
                // The data is cloned before the keeper content is rewritten, so the original
                // document object is left unchanged.
                var data = (JsonObject)document.Data.DeepClone();
                data["content"] = config.Content;
                merged[i] = document with { Data = data };
            }
        }
        return aliases;
    }

    /// <summary>
    /// Yields the media names referenced anywhere in live documents: strings that are exactly
    /// "/cast-media/", 64 lowercase hex characters and a png, jpg or gif extension. The
    /// 12-character prefix is removed, so "/cast-media/&lt;hex&gt;.png" yields "&lt;hex&gt;.png".
    /// </summary>
    private static IEnumerable<string> Media(IEnumerable<CloudDocument> docs)
    {
        foreach (var document in docs.Where(d => !d.Deleted)) foreach (var value in Walk(document.Data)) yield return value;
        static IEnumerable<string> Walk(JsonNode? node)
        {
            if (node is JsonValue value && value.TryGetValue<string>(out var text) &&
                Regex.IsMatch(text, @"\A/cast-media/[a-f0-9]{64}\.(png|jpg|gif)\z")) yield return text[12..];
            else if (node is JsonObject o) foreach (var pair in o) foreach (var x in Walk(pair.Value)) yield return x;
            else if (node is JsonArray a) foreach (var child in a) foreach (var x in Walk(child)) yield return x;
        }
    }

    // Only media the service reports as missing is uploaded.
    private async Task UploadMedia(IEnumerable<CloudDocument> docs)
    {
        var names = Media(docs).Distinct(StringComparer.Ordinal).ToArray();
        if (names.Length == 0) return;
        Phase(UiText.T("Workspace-Bilder werden geprüft …"));
        var missing = new List<string>();
        var legacy = false;
        // Names are checked in chunks of up to 5000 per request.
        foreach (var batch in names.Chunk(5000))
        {
            if (!legacy)
            {
                using var check = JsonContent.Create(new CheckWorkspaceMedia(batch));
                using var response = await session.Api.SendForStatus(HttpMethod.Post,
                    $"workspaces/{Current!.Id}/media/check", check, stop.Token);
                // A 404 or 405 from the check endpoint switches to probing image by image for this
                // chunk and all later ones.
                if (response.StatusCode is System.Net.HttpStatusCode.NotFound
                    or System.Net.HttpStatusCode.MethodNotAllowed) legacy = true;
                else
                {
                    if (!response.IsSuccessStatusCode)
                        throw new CloudRequestException(response.StatusCode, "");
                    var presence = await response.Content.ReadFromJsonAsync<WorkspaceMediaPresence>(stop.Token);
                    var requested = batch.ToHashSet(StringComparer.Ordinal);
                    // Every reported name must be a non-null name from this chunk and must appear
                    // once; otherwise the round fails.
                    if (presence?.Missing is not { } absent || absent.Any(name => name is null || !requested.Contains(name))
                        || absent.Distinct(StringComparer.Ordinal).Count() != absent.Length)
                        throw new InvalidDataException(UiText.T("Die Bildprüfung des Onlinediensts lieferte eine ungültige Antwort."));
                    // Attempt only the names reported absent by the latest
                    // metadata. Already-present files are skipped; a new upload
                    // turn creates a fresh check.
                    missing.AddRange(presence.Missing);
                    continue;
                }
            }
            if (legacy) foreach (var name in batch)
            {
                // Services without the check endpoint are probed image by image.
                using var existing = await session.Api.SendForStatus(HttpMethod.Get,
                    $"workspaces/{Current!.Id}/media/{name}", null, stop.Token);
                if (existing.StatusCode == System.Net.HttpStatusCode.NotFound) { missing.Add(name); continue; }
                if (!existing.IsSuccessStatusCode)
                    throw new CloudRequestException(existing.StatusCode, "");
            }
        }
        // Every missing image is resolved locally before the first upload, so a lost file fails
        // the round before anything is sent.
        var files = missing.Select(name => (
            name, path: library.ResolveImage(name)
                ?? throw new InvalidDataException(UiText.T("Ein benötigtes Workspace-Bild fehlt lokal und in der Cloud. Bitte das Bild erneut auswählen."))))
            .ToArray();
        for (var i = 0; i < files.Length; i++)
        {
            var (name, file) = files[i];
            Phase(UiText.F(UiText.T("Bild {0} von {1} wird hochgeladen …"), i + 1, files.Length), media: true);
            using var source = File.OpenRead(file);
            // Files over the shared media limit abort the round.
            if (source.Length > WorkspaceMediaDownload.Limit)
                throw new InvalidDataException(UiText.T("Ein Workspace-Bild ist größer als 4 MB. Bitte eine kleinere Datei verwenden."));
            using var content = new ProgressStreamContent(source,
                new MediaProgress(value => ReportMedia(value.BytesTransferred, value.TotalBytes)), stop.Token);
            using var response = await session.Api.Send(HttpMethod.Put, $"workspaces/{Current!.Id}/media/{name}", content, stop.Token);
        }
    }

    private async Task DownloadMedia(IEnumerable<CloudDocument> docs)
    {
        // Only images not present locally are fetched.
        var files = Media(docs).Distinct().Where(name => library.ResolveImage(name) == null).ToArray();
        for (var i = 0; i < files.Length; i++)
        {
            var name = files[i];
            Phase(UiText.F(UiText.T("Bild {0} von {1} wird heruntergeladen …"), i + 1, files.Length), media: true);
            using var response = await session.Api.Send(HttpMethod.Get, $"workspaces/{Current!.Id}/media/{name}", null, stop.Token);
            var bytes = await WorkspaceMediaDownload.Read(response.Content, ReportMedia, stop.Token);
            // The first 64 characters of the name must equal the lowercase hex SHA-256 of the
            // bytes; a mismatch aborts the round.
            if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant() != name[..64])
                throw new InvalidDataException(UiText.T("Bild-Prüfsumme stimmt nicht."));
            // Directly after the per-image hash validation, without other suspension.
            library.ImportImage(bytes, allowGif: true);
        }
    }

    /// <summary>
    /// Sets the status and resets the transfer counters; only media phases also show the label as
    /// the transfer label.
    /// </summary>
    private void Phase(string label, bool media = false)
    {
        Status = label;
        TransferLabel = media ? label : null;
        TransferredBytes = 0;
        TransferTotalBytes = null;
        // Resets the throttle, so the first media report after a phase change waits the full 100
        // ms.
        lastProgressNotification = Environment.TickCount64;
        ProgressChanged?.Invoke();
    }

    /// <summary>
    /// The tick count of the last ProgressChanged, used by ReportMedia to throttle it.
    /// </summary>
    private long lastProgressNotification;
    /// <summary>
    /// Assigned by Select; until then Synchronize returns early because Current is null.
    /// </summary>
    private DocumentScope workspaceDocuments = null!;
    private DocumentScope personalConfigs = null!;
    /// <summary>
    /// The profile id Select bound to, compared by AccountIsCurrent.
    /// </summary>
    private string? selectedUser;
    /// <summary>
    /// Guards every read-modify-write of the activation queue file.
    /// </summary>
    private readonly object sourceQueueGate = new();

    /// <summary>
    /// Limits ProgressChanged to one call per 100 ms, but always notifies at 0 bytes and when bytes
    /// equal the known total.
    /// </summary>
    private void ReportMedia(long bytes, long? total)
    {
        TransferredBytes = bytes;
        TransferTotalBytes = total;
        var now = Environment.TickCount64;
        if (bytes != 0 && bytes != total && now - lastProgressNotification < 100) return;
        lastProgressNotification = now;
        ProgressChanged?.Invoke();
    }

    /// <summary>
    /// Cancels the loop and the calls in progress, and detaches the library handlers.
    /// </summary>
    public void Dispose()
    {
        stop.Cancel();
        library.AutomaticResultChanged -= ResultChanged;
        library.MatchActivated -= MatchActivated;
    }


    /// <summary>
    /// The stored sync history of one group of kinds in one folder: a baseline of the last agreed
    /// documents and a file of pending uploads. configsOnly picks either startupConfig or every
    /// other kind, and also the file names.
    /// </summary>
    private sealed class DocumentScope(Guid workspace, string directory, bool configsOnly)
    {
        public Guid Workspace { get; } = workspace;
        public string Directory { get; } = directory;
        /// <summary>
        /// For example, with configsOnly true only "startupConfig" is included; with false every
        /// other kind is.
        /// </summary>
        public bool Includes(string kind) => (kind == "startupConfig") == configsOnly;
        private string BaselineFile => Path.Combine(Directory, configsOnly ? "config-baseline.json" : "cloud-baseline.json");
        private string UploadFile => Path.Combine(Directory, configsOnly ? "config-upload-pending.json" : "cloud-upload-pending.json");
        public CloudDocument[] Baseline { get; private set; } = [];

        /// <summary>
        /// A one-time split of this scope's entries out of the older shared baseline and pending
        /// files, guarded by a marker file.
        /// </summary>
        public void AdoptLegacyHistory()
        {
            var marker = Path.Combine(Directory, "config-history-separated");
            if (File.Exists(marker)) return;
            // The first launch moves this scope's history out of the shared
            // workspace files, adding the TrueView setting where it is missing.
            var baseline = Read<CloudDocument>(Path.Combine(Directory, "cloud-baseline.json"))
                .Where(d => Includes(d.Kind)).Select(UpgradeHistory).ToArray();
            var receipts = Read<UploadReceipt>(Path.Combine(Directory, "cloud-upload-pending.json"))
                .Where(p => Includes(p.Sent.Kind)).Select(p => p with
                {
                    Sent = UpgradeHistory(p.Sent),
                    Local = UpgradeHistory(p.Local)
                }).ToArray();
            if (baseline.Length > 0) WriteAtomic(BaselineFile, baseline);
            if (receipts.Length > 0) WriteAtomic(UploadFile, receipts);
            SettingsFileStore.Write(marker, "1");
        }

        /// <summary>
        /// Changes Data in place and returns the same instance.
        /// </summary>
        private static CloudDocument UpgradeHistory(CloudDocument document)
        {
            if (!document.Deleted && document.Data["content"] is JsonValue value
                && value.TryGetValue<string>(out var content))
                document.Data["content"] = StartupConfigUpgrade.AddTrueViewIfMissing(content);
            return document;
        }

        /// <summary>
        /// A missing file reads as empty, and a JSON null throws InvalidDataException.
        /// </summary>
        private static T[] Read<T>(string path) => File.Exists(path)
            ? JsonSerializer.Deserialize<T[]>(File.ReadAllText(path), Json) ?? throw new InvalidDataException()
            : [];

        // A pending upload counts as acknowledged only if the cloud holds a
        // newer revision with exactly the sent body.
        public UploadReceipt[] Load(CloudDocument[] local, CloudDocument[] remote, CloudDocument[] defaults)
        {
            // The baseline is reloaded from disk each round.
            Baseline = Read<CloudDocument>(BaselineFile).Where(d => Includes(d.Kind)).ToArray();
            var receipts = Array.Empty<UploadReceipt>();
            if (File.Exists(UploadFile))
            {
                // A receipt is confirmed when the cloud holds its key at a higher revision with
                // the same deletion state and data; for example, sent at revision 4 with cloud
                // revision 5 and the same body confirms, while cloud revision 4 does not.
                var received = remote.Where(d => Includes(d.Kind)).ToDictionary(Key);
                receipts = Read<UploadReceipt>(UploadFile)
                    .Where(p => Includes(p.Sent.Kind)
                        && received.TryGetValue(Key(p.Sent), out var document)
                        && document.Revision > p.Sent.Revision && EqualIncludingDeleted(document, p.Sent))
                    .ToArray();
                // Confirmed receipts become baseline and the file is deleted; unconfirmed ones are
                // dropped, and their documents still differ from the baseline, so the merge treats
                // them as local changes again.
                CompleteUpload(receipts);
            }
            // Without a stored baseline the bootstrap derives one from local,
            // remote and default documents.
            Baseline = SyncBootstrap.Documents(Baseline, local, remote,
                defaults.Where(d => Includes(d.Kind)).ToArray(), !File.Exists(BaselineFile));
            return receipts;
        }
        public void Acknowledge(IEnumerable<CloudDocument> documents)
        {
            // Only documents of this scope's kinds enter the baseline, which is then persisted.
            Baseline = ReplaceBaseline(Baseline, documents.Where(d => Includes(d.Kind)));
            WriteAtomic(BaselineFile, Baseline);
        }
        public void BeginUpload(UploadReceipt[] receipts)
        {
            // Persists the baseline together with the receipts, so the files on disk match memory
            // before the request is sent.
            WriteAtomic(BaselineFile, Baseline); WriteAtomic(UploadFile, receipts);
        }
        public void CompleteUpload(UploadReceipt[] receipts)
        {
            // The local versions, not the sent bodies, become the baseline.
            Acknowledge(receipts.Select(p => p.Local));
            File.Delete(UploadFile);
        }
    }
    /// <summary>
    /// Sent is the uploaded body and Local the local document it came from; ResultSource ties the
    /// upload to a pending automatic result.
    /// </summary>
    private sealed record UploadReceipt(CloudDocument Sent, CloudDocument Local, CloudResultSource? ResultSource = null);

    /// <summary>
    /// Adapts a delegate to IProgress for ProgressStreamContent.
    /// </summary>
    private sealed class MediaProgress(Action<TransferProgress> report) : IProgress<TransferProgress>
    { public void Report(TransferProgress value) => report(value); }
}
