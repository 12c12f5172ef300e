/*
 * Tracks camera adapters, admits the sources they report, and hands each admitted source to the
 * encoded-frame buffer for delayed playback. It also issues viewer grants for those sources.
 * Shared state in the dictionaries below is guarded by `gate`, and most public reads take the same
 * steps: sync the workspace and match context, read adapter access scopes outside the lock, apply
 * them under the lock, expire sources, then notify. `Reconcile` rebuilds the admitted sources and
 * player bindings from the adapter snapshots and starts capture sessions. Capture sessions then
 * push frames back through `AcceptEncodedFrame` and `ReportSourceState`. Revision counters let
 * results that were computed outside the lock be dropped once the adapter or context has changed.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using DORVIDEX.Contracts;

namespace DORVIDEX.Local;

/// <summary>Authoritative local lifecycle, admission, delay, and byte-bounded playback service.</summary>
public sealed partial class PlayercamLocalService : IAsyncDisposable {
    /// <summary>
    /// Default and largest allowed playback memory budget: 2 &lt;&lt; 30 = 2,147,483,648 bytes.
    /// </summary>
    public const long DefaultMemoryLimitBytes = 2L << 30;
    /// <summary>
    /// Caps the sources in one adapter snapshot and the entries in one player-selection list;
    /// `RegisterAdapter` also uses it as the largest adapter id length.
    /// </summary>
    public const int MaximumAdapterSources = 128;
    public event Action? Changed;
    /// <summary>
    /// Exposes `contextRevision`, which rises on every context change and on every `Reset`.
    /// </summary>
    public long ReceiverRevision { get { lock (gate) return contextRevision; } }
    static readonly CameraSourceSnapshot Empty = new([], []);

    /// <summary>
    /// Guards every dictionary, every list and every `Registration` and `Source` field; adapter
    /// code is never called while it is held, except for starting `Start`, which yields first.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// Lets only one `RefreshSourcesAsync` query the adapters at a time.
    /// </summary>
    readonly SemaphoreSlim refreshing = new(1, 1);
    /// <summary>
    /// Cancelled on dispose; source lifetimes and refresh tokens are linked to it.
    /// </summary>
    readonly CancellationTokenSource stopping = new();
    readonly Dictionary<string, Registration> adapters = new(StringComparer.Ordinal);
    readonly Dictionary<Guid, Source> sources = [];
    /// <summary>
    /// Maps an admitted source id to the SteamId it is shown for, rebuilt on each `Reconcile`.
    /// </summary>
    readonly Dictionary<Guid, string> bindings = [];
    /// <summary>
    /// Explicit player selections keyed by SteamId; a null value takes that player away from any
    /// adapter-provided binding.
    /// </summary>
    readonly Dictionary<string, Guid?> playerSelections = new(StringComparer.Ordinal);
    /// <summary>
    /// Viewer grants keyed by grant id; there is at most one grant per camera.
    /// </summary>
    readonly Dictionary<Guid, Grant> grants = [];
    /// <summary>
    /// Capture tasks and cancellation/dispose tasks, kept so `DisposeAsync` can wait for them.
    /// </summary>
    readonly List<Task> starts = [];
    readonly List<Task> retirements = [];
    readonly CastLibraryStore library;
    readonly TimeProvider time;
    readonly Task polling;
    readonly PlayercamEncodedBuffer buffer;

    /// <summary>
    /// The workspace directory, active match and map context last applied; `CheckContext` compares
    /// against these.
    /// </summary>
    string? workspace, match, map, mapContext;
    long contextRevision, memoryLimit = DefaultMemoryLimitBytes;
    int delay;
    bool disposed;

    public PlayercamLocalService(CastLibraryStore library, TimeProvider? timeProvider = null) {
        this.library = library; time = timeProvider ?? TimeProvider.System;
        buffer = new(time, DefaultMemoryLimitBytes);
        // `CheckContext` runs before polling starts, so the first tick already sees the current
        // workspace and delay settings.
        library.Changed += LibraryChanged; CheckContext(); polling = Poll();
    }

    /// <summary>
    /// Registers an adapter under its id, or replaces an earlier adapter with the same id. The
    /// returned lease unregisters this registration only.
    /// </summary>
    public IDisposable RegisterAdapter(ICameraSourceAdapter adapter) {
        ArgumentNullException.ThrowIfNull(adapter);
        string id = adapter.Id;
        // The id must be non-blank, at most 128 characters, without surrounding spaces and without
        // control characters.
        if (string.IsNullOrWhiteSpace(id) || id.Length > MaximumAdapterSources || id != id.Trim() || id.Any(char.IsControl)) throw new ArgumentException("A stable camera adapter identity is required.", nameof(adapter));
        Registration registration;
        lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            // A replaced registration is retired and its sources are dropped. The 16-adapter limit
            // only applies to new ids, so re-registering an existing id never fails on it.
            if (adapters.TryGetValue(id, out Registration? current)) { current.Retired = true; InvalidateCore(current); }
            else if (adapters.Count >= 16) throw new InvalidOperationException("Too many camera adapters.");
            adapters[id] = registration = new(id, adapter); Reconcile();
        }
        // Runs outside the lock so subscribers can call back into the service.
        Notify(); return new Lease(this, registration);
    }
    /// <summary>
    /// Only removes the entry if it is still this exact registration, so a lease from a replaced
    /// adapter cannot remove its successor.
    /// </summary>
    void Unregister(Registration registration) {
        lock (gate) {
            if (disposed || !adapters.TryGetValue(registration.Id, out Registration? current) || !ReferenceEquals(current, registration)) return;
            adapters.Remove(registration.Id); registration.Retired = true; InvalidateCore(registration); Reconcile();
        }
        Notify();
    }
    /// <summary>
    /// Drops the adapter's snapshot and sources and gives it a new generation; a later refresh
    /// queries it again.
    /// </summary>
    public void InvalidateAdapter(string adapterId) {
        lock (gate) { if (disposed || !adapters.TryGetValue(adapterId, out Registration? registration)) return; InvalidateCore(registration); Reconcile(); }
        Notify();
    }
    /// <summary>
    /// Each subscriber is called on its own and its exceptions are swallowed, so one failing
    /// handler does not stop the rest.
    /// </summary>
    void Notify() { foreach (Delegate handler in Changed?.GetInvocationList() ?? []) try { ((Action)handler)(); } catch { } }
    void LibraryChanged() => CheckContext();
    /// <summary>
    /// Reads the library's active match and applies any change of workspace, match or map context
    /// to the service.
    /// </summary>
    void CheckContext() => library.InCurrentWorkspace(() => {
        CastLibrary data = library.Load();
        // An active match id that names no stored match counts as no match.
        string? matchId = data.Matches.Any(value => value.Id == data.ActiveMatchId) ? data.ActiveMatchId : null;
        lock (gate) {
            // An unchanged context keeps every source, grant and buffered frame.
            if (disposed || (workspace == library.DataDirectory && match == matchId && map == mapContext)) return true;
            // Any context change drops all sources, grants, bindings, selections and buffered
            // frames. It also bumps `contextRevision`, so in-flight queries and starts from the
            // old context are ignored.
            Clear(); workspace = library.DataDirectory; match = matchId; map = mapContext; contextRevision++;
            // The delay is stored per match id and falls back to 0 seconds when there is no match
            // or no entry.
            Settings settings = ReadSettings(workspace); delay = matchId is not null && settings.Delays.TryGetValue(matchId, out int value) ? value : 0;
            memoryLimit = settings.MemoryLimitBytes; buffer.Configure(delay, memoryLimit);
        } Notify(); return true;
    });
    public void SetMapContext(string? value) { mapContext = value; CheckContext(); }
    /// <summary>
    /// Cancels a token source without waiting on it and disposes it once cancellation finishes.
    /// This keeps callbacks registered on the token from running under the caller's lock.
    /// </summary>
    void Retire(CancellationTokenSource? cancellation) {
        if (cancellation is null) return;
        // Drops finished tasks first so the list does not grow with every retirement.
        retirements.RemoveAll(task => task.IsCompleted);
        Task pending = cancellation.CancelAsync();
        retirements.Add(Task.Run(() => CancelAndDispose(cancellation, pending)));
    }
    static async Task CancelAndDispose(CancellationTokenSource cancellation, Task pending) {
        try { await pending.ConfigureAwait(false); } catch (Exception exception) when (exception is not OutOfMemoryException) { } finally { cancellation.Dispose(); }
    }
    /// <summary>
    /// Invalidates an adapter. The revision bump makes pending queries and starts stale. Cancelling
    /// the generation stops every capture session and query linked to it. Clearing the snapshot,
    /// revoked set and denied scope means only a new discovery can bring sources back.
    /// </summary>
    void InvalidateCore(Registration registration) {
        registration.Revision++; Retire(registration.Generation);
        // Retired registrations and a disposed service keep the cancelled generation, so nothing
        // new can link to a live token.
        if (!registration.Retired && !disposed) registration.Generation = new();
        registration.Snapshot = Empty; registration.Revoked.Clear(); registration.DeniedScope = null;
        // Sources are removed with `remember: false` because the revoked set was just cleared for
        // a fresh start.
        foreach (Guid id in sources.Where(pair => ReferenceEquals(pair.Value.Registration, registration)).Select(pair => pair.Key).ToArray()) RevokeCore(id, remember: false);
    }
    void Clear() {
        foreach (Registration registration in adapters.Values) InvalidateCore(registration);
        foreach (Guid id in sources.Keys.ToArray()) RevokeCore(id, remember: false);
        // Grant lifetimes are cancelled so open viewers bound to them stop.
        foreach (Grant grant in grants.Values) Retire(grant.Lifetime); grants.Clear(); bindings.Clear(); playerSelections.Clear(); buffer.PurgeAll();
    }

    /// <summary>
    /// Reads each adapter's `AccessScope` outside the lock, paired with the revision seen under the
    /// lock. `ApplyAdmissions` can then reject a reading that raced an invalidation.
    /// </summary>
    Admission[] ObserveAdmissions() {
        (Registration Registration, long Revision)[] observed;
        lock (gate) observed = adapters.Values.Select(registration => (registration, registration.Revision)).ToArray();
        return observed.Select(captured => {
            Registration registration = captured.Registration;
            string? scope;
            // An empty or throwing scope is treated as no access, which hides that adapter's
            // sources.
            try { scope = registration.Adapter.AccessScope; if (string.IsNullOrEmpty(scope)) scope = null; }
            catch (Exception exception) when (exception is not OutOfMemoryException) { scope = null; }
            return new Admission(registration, captured.Revision, scope);
        }).ToArray();
    }
    /// <summary>
    /// Applies observed scopes under the lock. A scope change on a current registration invalidates
    /// it, so sources admitted under the old scope are dropped before the new scope is stored.
    /// </summary>
    bool ApplyAdmissions(IEnumerable<Admission> observations) {
        bool changed = false;
        foreach (Admission observation in observations) {
            Registration registration = observation.Registration;
            // Observations are skipped if the adapter was retired, replaced or invalidated after
            // it was observed.
            if (!registration.Retired && adapters.TryGetValue(registration.Id, out Registration? current) && ReferenceEquals(current, registration) && registration.Revision == observation.Revision && registration.Scope != observation.Scope) {
                InvalidateCore(registration); registration.Scope = observation.Scope; changed = true;
            }
        }
        if (changed) Reconcile(); return changed;
    }
    /// <summary>
    /// Stores the delay for the active match together with the memory limit, then applies both to
    /// the buffer.
    /// </summary>
    void SaveSettings(int seconds, long limit) {
        library.InCurrentWorkspace(() => {
            // Syncs the context first, so the delay is saved for the match that is active now.
            CheckContext();
            lock (gate) {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (match is null || workspace != library.DataDirectory) throw new InvalidOperationException("An active match is required.");
                Settings settings = ReadSettings(workspace); settings.Delays[match] = seconds;
                // Writing to a unique temp file and moving it over the target stops a failed write
                // from leaving a partial settings file. The finally block deletes the temp file if
                // the move did not happen.
                string path = Path.Combine(workspace, "playercam-playback.local.json"), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { File.WriteAllText(temp, JsonSerializer.Serialize(settings with { MemoryLimitBytes = limit })); File.Move(temp, path, true); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                delay = seconds; memoryLimit = limit; buffer.Configure(delay, memoryLimit);
                // A different delay can change whether a buffered frame is playable yet, so HUD
                // readiness is recomputed for every source.
                foreach (Source source in sources.Values) UpdateHudFrameReadiness(source);
            } Notify(); return true;
        });
    }
    public int GetDelay() { CheckContext(); lock (gate) return delay; }
    /// <summary>
    /// Delay range is 0 to 600 seconds inclusive.
    /// </summary>
    public void SetDelay(int seconds) { if (seconds is < 0 or > 600) throw new ArgumentOutOfRangeException(nameof(seconds)); SaveSettings(seconds, memoryLimit); }
    /// <summary>
    /// Limit range is 1 MiB (1,048,576 bytes) to 2 GiB; the current delay is kept.
    /// </summary>
    public void SetMemoryLimit(long bytes) { if (bytes is < 1_048_576 or > DefaultMemoryLimitBytes) throw new ArgumentOutOfRangeException(nameof(bytes)); SaveSettings(GetDelay(), bytes); }
    /// <summary>
    /// Replaces the explicit player-to-source selections as a whole.
    /// </summary>
    public void SetPlayerSelections(IReadOnlyList<CameraPlayerSelection> selections) {
        ArgumentNullException.ThrowIfNull(selections);
        // Each SteamId must be exactly 17 ASCII digits and appear once. A source id may be null,
        // but it must not be `Guid.Empty`, and no non-null source may be chosen twice.
        if (selections.Count > MaximumAdapterSources || selections.Any(value => value is null || value.SteamId is null || value.SteamId.Length != 17 || !value.SteamId.All(char.IsAsciiDigit) || value.SourceId == Guid.Empty) || selections.Select(value => value.SteamId).Distinct(StringComparer.Ordinal).Count() != selections.Count || selections.Where(value => value.SourceId is not null).Select(value => value.SourceId).Distinct().Count() != selections.Count(value => value.SourceId is not null)) throw new InvalidDataException("Invalid camera output selections.");
        CheckContext();
        lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            // An identical selection set returns early, with no `Reconcile` and no notification.
            if (playerSelections.Count == selections.Count && selections.All(value => playerSelections.TryGetValue(value.SteamId, out Guid? sourceId) && sourceId == value.SourceId)) return;
            playerSelections.Clear(); foreach (CameraPlayerSelection value in selections) playerSelections.Add(value.SteamId, value.SourceId); Reconcile();
        }
        Notify();
    }
    public IReadOnlyList<CameraSourceDescriptor> GetCameraSources() { CheckContext(); Admission[] observations = ObserveAdmissions(); bool changed; CameraSourceDescriptor[] result; lock (gate) { changed = ApplyAdmissions(observations); changed |= Expire(); result = [.. sources.Values.Select(source => source.Descriptor)]; } if (changed) Notify(); return result; }
    /// <summary>
    /// Lists only sources that have a player binding; a source with no expiry is reported as
    /// expiring at `DateTimeOffset.MaxValue`.
    /// </summary>
    public IReadOnlyList<PlayercamCasterSource> GetSources() { CheckContext(); Admission[] observations = ObserveAdmissions(); bool changed; PlayercamCasterSource[] result; lock (gate) { changed = ApplyAdmissions(observations); changed |= Expire(); result = sources.Values.Where(source => bindings.ContainsKey(source.Descriptor.Id)).Select(source => new PlayercamCasterSource(source.Descriptor.Id, bindings[source.Descriptor.Id], source.Descriptor.Name, source.Descriptor.ExpiresAt ?? DateTimeOffset.MaxValue)).ToArray(); } if (changed) Notify(); return result; }
    /// <summary>
    /// Builds SteamId-to-viewer-URL pairs for the given match. It returns nothing when that match
    /// is not the active one, and it skips cameras that cannot be viewed or have no playable HUD
    /// frame yet.
    /// </summary>
    internal IReadOnlyDictionary<string, string> HudViewerUrls(string matchId) {
        CheckContext();
        Admission[] observations = ObserveAdmissions();
        bool changed;
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        lock (gate) {
            changed = ApplyAdmissions(observations);
            changed |= Expire();
            // `CreateGrant` reuses an existing grant, so repeated calls return the same URL for a
            // camera.
            if (match == matchId) foreach ((Guid camera, string player) in bindings) if (CanView(camera) && buffer.HasPlayableHudFrame(camera)) result.Add(player, CreateGrant(camera).Url);
        }
        if (changed) Notify();
        return result;
    }
    public PlayercamLocalStatus GetStatus() { CheckContext(); Admission[] observations = ObserveAdmissions(); bool changed; PlayercamLocalStatus result; lock (gate) { changed = ApplyAdmissions(observations); changed |= Expire(); result = new(delay, memoryLimit, buffer.MemoryBytes, [.. sources.Values.Select(source => new PlayercamLocalCameraStatus(source.Descriptor.Id, bindings.GetValueOrDefault(source.Descriptor.Id, ""), source.Descriptor.Name, source.State, source.CandidateType, source.Reason, buffer.BufferedSeconds(source.Descriptor.Id), source.AcceptedFrames)).ToArray()]); } if (changed) Notify(); return result; }
    /// <summary>
    /// Queries every admitted adapter for its current sources. Cancellation comes from the caller
    /// or from disposal.
    /// </summary>
    public async Task RefreshSourcesAsync(CancellationToken cancellationToken = default) {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token, cancellationToken);
        await refreshing.WaitAsync(linked.Token);
        try {
            CheckContext();
            Admission[] observations = ObserveAdmissions();
            long generation; Query[] queries;
            lock (gate) {
                // Without an active match nothing is queried.
                if (disposed || match is null) return;
                ApplyAdmissions(observations);
                generation = contextRevision;
                // Each query records the registration's revision and snapshot revision, its scope
                // and its generation token, which are all needed to judge the result later.
                // Adapters with no scope, or whose scope was denied, are skipped.
                queries = [.. adapters.Values.Where(registration => registration.Scope is not null && registration.DeniedScope != registration.Scope).Select(registration => new Query(registration, registration.Revision, registration.SnapshotRevision, registration.Scope!, registration.Generation.Token))];
            }
            // Queries run in parallel outside the lock. `Discover` catches its own failures, so
            // one adapter cannot fail the others.
            await Task.WhenAll(queries.Select(query => Discover(query, generation, linked.Token)));
        } finally { refreshing.Release(); }
    }
    /// <summary>
    /// Runs one adapter query with a 30-second timeout and stores the validated snapshot. It does
    /// so only if the context, the adapter revision and the snapshot revision all still match the
    /// values captured in `query`.
    /// </summary>
    async Task Discover(Query query, long generation, CancellationToken token) {
        try {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(30));
            CameraSourceSnapshot? snapshot = await query.Registration.Adapter.GetSourcesAsync(timeout.Token);
            CameraSourceSnapshot accepted = ValidateSnapshot(snapshot!);
            bool visible;
            lock (gate) {
                // Example: if `RetireAdapterSource` ran during the query, `SnapshotRevision` moved
                // on and the result is discarded, so the retired source does not come back.
                visible = generation == contextRevision && query.Revision == query.Registration.Revision && query.SnapshotRevision == query.Registration.SnapshotRevision;
                if (visible) { query.Registration.Snapshot = accepted; Reconcile(); }
            }
            if (visible) Notify();
        } catch (CameraSourceAuthorizationException) {
            // An authorization failure marks the queried scope as denied if the registration is
            // still current and unchanged. Its sources are then filtered out, and it is not
            // queried again until the scope changes or the adapter is invalidated.
            lock (gate) if (!disposed && ReferenceEquals(adapters.GetValueOrDefault(query.Registration.Id), query.Registration) && query.Revision == query.Registration.Revision && query.SnapshotRevision == query.Registration.SnapshotRevision && query.Scope == query.Registration.Scope && !token.IsCancellationRequested) query.Registration.DeniedScope = query.Scope;
            Notify();
        } catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is UsbCameraCaptureException or NdiCameraCaptureException or LocalCameraConfigurationException) { lock (gate) query.Registration.Snapshot = Empty; Notify(); }
        catch { }
    }
    /// <summary>
    /// Copies and checks an adapter snapshot. It throws `InvalidDataException` on a null snapshot,
    /// more than 128 sources, or more bindings than sources.
    /// </summary>
    static CameraSourceSnapshot ValidateSnapshot(CameraSourceSnapshot snapshot) {
        if (snapshot is null || snapshot.Sources is null || snapshot.Bindings is null || snapshot.Sources.Count > MaximumAdapterSources || snapshot.Bindings.Count > snapshot.Sources.Count) throw new InvalidDataException("Invalid camera source snapshot.");
        CameraSourceDescriptor[] sources = snapshot.Sources.ToArray();
        CameraPlayerBinding[] selections = snapshot.Bindings.ToArray();
        // Source ids must be non-empty and unique. Names must be non-null, at most 256 characters
        // and free of control characters.
        if (sources.Any(source => source is null || source.Id == Guid.Empty || source.Name is null || source.Name.Length > 256 || source.Name.Any(char.IsControl)) || sources.Select(source => source.Id).Distinct().Count() != sources.Length) throw new InvalidDataException("Invalid camera sources.");
        HashSet<Guid> ids = sources.Select(source => source.Id).ToHashSet();
        // Each binding must name a source in this snapshot and a 17-digit SteamId. A source and a
        // SteamId may each appear in only one binding.
        if (selections.Any(binding => binding is null || !ids.Contains(binding.SourceId) || binding.SteamId is null || binding.SteamId.Length != 17 || !binding.SteamId.All(char.IsAsciiDigit)) || selections.Select(binding => binding.SourceId).Distinct().Count() != selections.Length || selections.Select(binding => binding.SteamId).Distinct().Count() != selections.Length) throw new InvalidDataException("Invalid camera player bindings.");
        return new(sources, selections);
    }
    /// <summary>
    /// Rebuilds the admitted sources and bindings from every adapter snapshot and starts sessions
    /// for sources that have none. It must be called with `gate` held.
    /// </summary>
    void Reconcile() {
        DateTimeOffset now = time.GetUtcNow();
        // A candidate comes from an adapter with a non-denied scope, is not expired and has not
        // been revoked by that adapter.
        Candidate[] candidates = adapters.Values
            .Where(registration => registration.Scope is not null && registration.DeniedScope != registration.Scope)
            .SelectMany(registration => registration.Snapshot.Sources
                .Where(descriptor => (descriptor.ExpiresAt is not { } expiresAt || expiresAt > now) && !registration.Revoked.Contains(descriptor.Id))
                .Select(descriptor => new Candidate(registration, descriptor))).ToArray();
        // A source id offered by two adapters is admitted from neither.
        Dictionary<Guid, Candidate> admitted = candidates.GroupBy(candidate => candidate.Descriptor.Id).Where(group => group.Count() == 1).Select(group => group.Single()).ToDictionary(candidate => candidate.Descriptor.Id);
        // A source that is no longer admitted, or is now admitted through a different adapter, is
        // revoked. It is remembered as revoked only when it expired.
        foreach (KeyValuePair<Guid, Source> source in sources.ToArray()) if (!admitted.TryGetValue(source.Key, out Candidate? candidate) || !ReferenceEquals(source.Value.Registration, candidate.Registration)) RevokeCore(source.Key, source.Value.Descriptor.ExpiresAt is { } expiresAt && expiresAt <= now);
        // The descriptor is refreshed, but the admission scope of an existing source stays fixed.
        foreach (Candidate candidate in admitted.Values) { if (!sources.TryGetValue(candidate.Descriptor.Id, out Source? source)) sources[candidate.Descriptor.Id] = source = new(candidate.Registration, candidate.Descriptor, candidate.Registration.Scope); source.Descriptor = candidate.Descriptor; }
        // Adapter bindings count only for sources admitted from that same adapter. A SteamId
        // claimed by more than one adapter is dropped.
        Dictionary<Guid, string> candidateBindings = adapters.Values.SelectMany(registration => registration.Snapshot.Bindings.Where(binding => admitted.TryGetValue(binding.SourceId, out Candidate? candidate) && ReferenceEquals(candidate.Registration, registration)).Select(binding => (binding.SourceId, binding.SteamId))).GroupBy(binding => binding.SteamId).Where(group => group.Count() == 1).Select(group => group.Single()).ToDictionary(binding => binding.SourceId, binding => binding.SteamId);
        HashSet<Guid> selectedIds = playerSelections.Values.Where(value => value.HasValue).Select(value => value!.Value).ToHashSet();
        // An explicit selection overrides adapter bindings. A binding is removed if its player has
        // any selection entry, including a null one, or if its source is selected for another
        // player.
        foreach (Guid orphan in candidateBindings.Where(value => playerSelections.ContainsKey(value.Value) || selectedIds.Contains(value.Key)).Select(value => value.Key).ToArray()) candidateBindings.Remove(orphan);
        foreach (KeyValuePair<string, Guid?> selection in playerSelections) if (selection.Value is Guid source && admitted.ContainsKey(source)) candidateBindings[source] = selection.Key;
        bindings.Clear(); foreach (KeyValuePair<Guid, string> value in candidateBindings) bindings.Add(value.Key, value.Value);
        if (match is null) return;
        // Retry backoff after failures: attempt 1 waits 1 s, 2 waits 2 s, 3 waits 5 s, 4 waits 10
        // s, and 5 or more wait 30 s. For example, with `Attempts` = 7 the index is min(6, 4) = 4,
        // giving 30 s.
        foreach (Source source in sources.Values) if (source.Lifetime is null && !(source.Attempts > 0 && time.GetElapsedTime(source.FailedAt) < TimeSpan.FromSeconds(new[] { 1, 2, 5, 10, 30 }[Math.Min(source.Attempts - 1, 4)]))) {
            // The lifetime is linked to disposal and to the adapter generation, so invalidating
            // the adapter stops the session.
            source.Lifetime = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token, source.Registration.Generation.Token);
            // A new buffer owner token makes frames and reports from any earlier session stale.
            source.Owner = buffer.BeginSource(source.Descriptor.Id); source.HudFrameReady = false; source.Sequence = 0; source.AcceptedFrames = 0; source.State = "connecting"; source.Reason = null;
            starts.RemoveAll(task => task.IsCompleted); starts.Add(Start(source, contextRevision, source.Registration.Revision));
        }
    }
    /// <summary>
    /// Runs one capture session for a source and turns its outcome into a state report.
    /// </summary>
    async Task Start(Source source, long generation, long revision) {
        // `Reconcile` calls this while holding `gate`. Yielding first makes the adapter code run
        // after the caller releases the lock.
        await Task.Yield();
        CancellationToken token; long owner;
        // Returns without running if the context, adapter revision or source entry changed before
        // the task got to run.
        lock (gate) { if (disposed || generation != contextRevision || source.Registration.Revision != revision || source.Lifetime is null || !sources.TryGetValue(source.Descriptor.Id, out Source? current) || !ReferenceEquals(source, current)) return; token = source.Lifetime.Token; owner = source.Owner; }
        try {
            // `WaitAsync` lets cancellation end the wait even if the adapter ignores the token.
            await source.Registration.Adapter.RunAsync(source.Descriptor, new Session(this, source.Descriptor.Id, owner), token).WaitAsync(token);
            // A session that finishes on its own counts as a failure, so the backoff and restart
            // path applies.
            if (!token.IsCancellationRequested) ReportSourceState(source.Descriptor.Id, owner, "failed", null, "source-ended");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (CameraSourceAuthorizationException) { ReportSourceState(source.Descriptor.Id, owner, "failed", null, "authorization-denied"); }
        catch { ReportSourceState(source.Descriptor.Id, owner, "failed", null, "connect-failed"); }
    }
    /// <summary>
    /// Applies a state report from the session that owns `owner`; reports with another owner are
    /// ignored.
    /// </summary>
    public void ReportSourceState(Guid camera, long owner, string state, string? candidateType = null, string? reason = null) {
        Admission[] observations = ObserveAdmissions(); bool changed;
        lock (gate) {
            changed = ApplyAdmissions(observations);
            if (sources.TryGetValue(camera, out Source? source) && source.Owner == owner && !disposed) {
                // Revoked, expired and authorization-denied failures remove the source and
                // remember it as revoked, so it is not restarted.
                if (state == "failed" && (reason == "revoked" || reason == "expired" || reason == "authorization-denied")) RevokeCore(camera);
                else {
                    // Unknown states become "failed"; the candidate type is kept only if it is one
                    // of the four ICE kinds.
                    source.State = state is "connecting" or "connected" or "receiving" or "failed" ? state : "failed";
                    source.CandidateType = candidateType is "host" or "srflx" or "prflx" or "relay" ? candidateType : null;
                    // The reason is kept only if it is 1 to 40 lowercase letters, digits or
                    // hyphens.
                    source.Reason = reason is not null && System.Text.RegularExpressions.Regex.IsMatch(reason, "\\A[a-z0-9-]{1,40}\\z") ? reason : null;
                    // A failure stops the session, counts an attempt for the backoff and ends the
                    // source's buffer ownership. `Reconcile` can restart it once the backoff has
                    // passed.
                    if (source.State == "failed") { Retire(source.Lifetime); source.Lifetime = null; source.Attempts++; source.FailedAt = time.GetTimestamp(); buffer.EndSource(camera, owner); source.HudFrameReady = false; }
                }
                changed = true;
            }
        }
        if (changed) Notify();
    }
    /// <summary>
    /// Starts a new buffer ownership for a known source and resets its frame sequence. It throws
    /// for unknown cameras.
    /// </summary>
    public long BeginSource(Guid camera) { Admission[] observations = ObserveAdmissions(); bool changed; long owner; lock (gate) { changed = ApplyAdmissions(observations); if (!sources.TryGetValue(camera, out Source? source)) throw new InvalidOperationException("Unknown camera."); source.Owner = owner = buffer.BeginSource(camera); source.Sequence = 0; changed |= source.HudFrameReady; source.HudFrameReady = false; } if (changed) Notify(); return owner; }
    public void EndSource(Guid camera, long owner) => ReportSourceState(camera, owner, "failed", reason: "source-ended");
    /// <summary>
    /// Wraps a raw VP8 frame and sends it through the same path as session pushes.
    /// </summary>
    public PlayercamPushResult AcceptFrame(Guid camera, long owner, Guid epoch, bool keyFrame, uint rtpTimestamp, ReadOnlyMemory<byte> payload) =>
        AcceptEncodedFrame(camera, owner, new CameraEncodedFrame(CameraVideoCodec.Vp8, epoch, keyFrame, rtpTimestamp, payload));

    /// <summary>
    /// Frames the payload with a header and pushes it into the buffer for the current owner.
    /// </summary>
    private PlayercamPushResult AcceptEncodedFrame(Guid camera, long owner, CameraEncodedFrame frame) {
        // Rejects non-VP8 frames, empty or oversized payloads, and an empty epoch.
        if (frame.Codec != CameraVideoCodec.Vp8 || frame.Payload.Length is 0 or > PlayercamFrameWire.MaximumPayload || frame.Epoch == Guid.Empty) return PlayercamPushResult.Invalid;
        Admission[] observations = ObserveAdmissions(); bool changed; PlayercamPushResult result;
        lock (gate) {
            changed = ApplyAdmissions(observations);
            // A stale owner, an unknown or expired source, or a disposed service all give
            // `StaleOwner`.
            if (disposed || !sources.TryGetValue(camera, out Source? source) || source.Owner != owner || source.Descriptor.ExpiresAt is { } expiresAt && expiresAt <= time.GetUtcNow()) result = PlayercamPushResult.StaleOwner;
            else if (source.Sequence == uint.MaxValue) result = PlayercamPushResult.NeedKeyframe;
            else {
                // Header layout: "PCF1" at bytes 0-3, the keyframe flag at byte 4, 1 at byte 5,
                // the epoch big-endian at 8-23, then big-endian sequence, 90 kHz timestamp and
                // payload length at 24, 28 and 32. The payload follows at `HeaderLength`.
                byte[] encoded = new byte[PlayercamFrameWire.HeaderLength + frame.Payload.Length];
                "PCF1"u8.CopyTo(encoded); encoded[4] = frame.KeyFrame ? (byte)1 : (byte)0; encoded[5] = 1; frame.Epoch.TryWriteBytes(encoded.AsSpan(8, 16), true, out _);
                // The sequence is pre-incremented, so the first frame after a reset carries 1. At
                // `uint.MaxValue` the frame is refused with `NeedKeyframe` rather than wrapping.
                BinaryPrimitives.WriteUInt32BigEndian(encoded.AsSpan(24), ++source.Sequence); BinaryPrimitives.WriteUInt32BigEndian(encoded.AsSpan(28), frame.Timestamp90Khz); BinaryPrimitives.WriteUInt32BigEndian(encoded.AsSpan(32), (uint)frame.Payload.Length);
                frame.Payload.Span.CopyTo(encoded.AsSpan(PlayercamFrameWire.HeaderLength));
                result = buffer.Push(camera, owner, encoded);
                // An accepted frame clears the failure count, so the next failure waits only 1 s.
                if (result == PlayercamPushResult.Accepted) { source.State = "receiving"; source.Attempts = 0; source.AcceptedFrames++; }
                changed |= UpdateHudFrameReadiness(source);
            }
        }
        if (changed) Notify();
        return result;
    }
    /// <summary>
    /// Stores whether the buffer now holds a playable HUD frame for the source and reports whether
    /// that value changed.
    /// </summary>
    private bool UpdateHudFrameReadiness(
        Source source) {
        bool ready = buffer.HasPlayableHudFrame(source.Descriptor.Id);
        if (ready == source.HudFrameReady) return false;
        source.HudFrameReady = ready;
        return true;
    }
    /// <summary>
    /// Viewable means the service is live, a match is active, and the source is admitted. It also
    /// requires the adapter's scope to be unchanged since admission and not denied.
    /// </summary>
    bool CanView(Guid camera) => !disposed && match is not null && sources.TryGetValue(camera, out Source? source) && source.Registration.Scope is not null && source.Scope == source.Registration.Scope && source.Registration.DeniedScope != source.Registration.Scope;
    public bool HasViewerAccess(Guid camera) { CheckContext(); Admission[] observations = ObserveAdmissions(); bool changed, result; lock (gate) { changed = ApplyAdmissions(observations); changed |= Expire(); result = CanView(camera); } if (changed) Notify(); return result; }
    /// <summary>
    /// Returns an uppercase hex SHA-256 of the context revision, adapter identity and revision,
    /// source admission identity and scope. The value changes whenever any of these change, so a
    /// viewer can tell the camera was readmitted. It returns null when the camera is not viewable.
    /// </summary>
    public string? ViewerAdmissionId(Guid camera) {
        CheckContext(); Admission[] observations = ObserveAdmissions(); bool changed; string? result = null;
        lock (gate) {
            changed = ApplyAdmissions(observations); changed |= Expire();
            if (CanView(camera) && sources.TryGetValue(camera, out Source? source)) {
                string value = contextRevision.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + source.Registration.Identity.ToString("N") + ":" + source.Registration.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + source.AdmissionIdentity.ToString("N") + ":" + source.Scope;
                result = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
            }
        }
        if (changed) Notify();
        return result;
    }
    /// <summary>
    /// Finds the source bound to the player and returns its grant URL. If that camera cannot be
    /// viewed, `CreateGrant` throws.
    /// </summary>
    public string? ViewerUrl(string steamId) { CheckContext(); Admission[] observations = ObserveAdmissions(); bool changed; string? result; lock (gate) { changed = ApplyAdmissions(observations); changed |= Expire(); Source? source = sources.Values.SingleOrDefault(source => bindings.GetValueOrDefault(source.Descriptor.Id) == steamId); result = source is null ? null : CreateGrant(source.Descriptor.Id).Url; } if (changed) Notify(); return result; }
    public PlayercamLocalViewerGrant CreateViewerGrant(Guid camera) {
        CheckContext();
        Admission[] observations = ObserveAdmissions();
        bool changed;
        Grant? grant;
        lock (gate) { changed = ApplyAdmissions(observations); changed |= Expire(); grant = CanView(camera) ? CreateGrant(camera) : null; }
        if (changed) Notify();
        if (grant is null) throw new InvalidOperationException("Camera is unavailable in the active match.");
        return new(grant.Url, grant.Text);
    }
    /// <summary>
    /// Returns the camera's existing grant, or makes one with a fresh id and 32 random bytes. Only
    /// the SHA-256 of the secret is stored.
    /// </summary>
    Grant CreateGrant(Guid camera) {
        if (!CanView(camera)) throw new InvalidOperationException("Camera is unavailable in the active match.");
        Grant? existing = grants.Values.FirstOrDefault(value => value.Camera == camera);
        if (existing is not null) return existing;
        Guid id = Guid.NewGuid();
        byte[] secret = RandomNumberGenerator.GetBytes(32);
        string text = id.ToString("N") + ":" + Convert.ToHexString(secret);
        // The grant text goes after '#' in the URL, in the form 32 hex id digits, ':' and 64 hex
        // secret digits.
        Grant grant = new(camera, SHA256.HashData(secret), text, "/playercams/local/view/" + camera.ToString("N") + "#" + text);
        grants.Add(id, grant);
        return grant;
    }
    /// <summary>
    /// Checks grant text for a viewable camera. On success it returns the grant's lifetime token,
    /// which is cancelled when the grant is revoked.
    /// </summary>
    internal bool AuthorizeViewer(Guid camera, string text, out CancellationToken lifetime) {
        lifetime = default; CheckContext();
        if (!TryGrant(text, out Guid id, out byte[] secret)) return false;
        Admission[] observations = ObserveAdmissions();
        bool changed;
        bool result;
        // Hashes are compared in fixed time, and the grant must belong to the requested camera.
        lock (gate) { changed = ApplyAdmissions(observations); changed |= Expire(); result = CanView(camera) && grants.TryGetValue(id, out Grant? grant) && grant.Camera == camera && CryptographicOperations.FixedTimeEquals(grant.Hash, SHA256.HashData(secret)); if (result) lifetime = grants[id].Lifetime.Token; }
        if (changed) Notify();
        return result;
    }
    /// <summary>
    /// Accepts exactly 97 characters: 32 for the id, ':' at index 32, and 64 hex digits decoding to
    /// 32 bytes.
    /// </summary>
    static bool TryGrant(string value, out Guid id, out byte[] secret) {
        id = default; secret = [];
        if (value.Length != 97 || value[32] != ':' || !Guid.TryParseExact(value[..32], "N", out id)) return false;
        try { secret = Convert.FromHexString(value[33..]); return secret.Length == 32; }
        catch (FormatException) { return false; }
    }
    /// <summary>
    /// For a camera that cannot be viewed, it reports a reset with nothing available instead of
    /// reading the buffer.
    /// </summary>
    internal PlayercamFrameLease? Read(Guid camera, PlayercamPlaybackCursor cursor, out bool reset, out bool available) { Admission[] observations = ObserveAdmissions(); bool changed; PlayercamFrameLease? result; lock (gate) { changed = ApplyAdmissions(observations); changed |= Expire(); if (!CanView(camera)) { reset = true; available = false; result = null; } else result = buffer.Read(camera, cursor, out reset, out available); } if (changed) Notify(); return result; }
    /// <summary>
    /// Marks the camera revoked on every adapter whose snapshot lists it, so `Reconcile` does not
    /// readmit it until that adapter is invalidated.
    /// </summary>
    public void Revoke(Guid camera) { lock (gate) { foreach (Registration registration in adapters.Values.Where(registration => registration.Snapshot.Sources.Any(source => source.Id == camera))) registration.Revoked.Add(camera); RevokeCore(camera); } Notify(); }
    /// <summary>
    /// Removes one source from an adapter's snapshot. The snapshot revision bump discards any
    /// discovery already in flight that could bring it back.
    /// </summary>
    internal void RetireAdapterSource(string adapterId, Guid camera) {
        lock (gate) {
            if (disposed || !adapters.TryGetValue(adapterId, out Registration? registration)) return;
            registration.SnapshotRevision++;
            CameraSourceSnapshot current = registration.Snapshot;
            registration.Snapshot = new(
                current.Sources.Where(source => source.Id != camera).ToArray(),
                current.Bindings.Where(binding => binding.SourceId != camera).ToArray());
            if (sources.TryGetValue(camera, out Source? active) && ReferenceEquals(active.Registration, registration)) RevokeCore(camera, remember: false);
        }
        Notify();
    }
    /// <summary>
    /// Drops everything but keeps the workspace and match. The revision bump invalidates in-flight
    /// queries and starts.
    /// </summary>
    public void Reset() { lock (gate) { Clear(); contextRevision++; } Notify(); }
    /// <summary>
    /// Removes a source, stops its session and purges its frames, binding and grants. With
    /// `remember`, the owning adapter will not readmit it.
    /// </summary>
    void RevokeCore(Guid camera, bool remember = true) {
        if (sources.Remove(camera, out Source? source)) { if (remember) source.Registration.Revoked.Add(camera); Retire(source.Lifetime); source.Lifetime = null; }
        buffer.Purge(camera); bindings.Remove(camera); RevokeGrants(camera);
    }
    void RevokeGrants(Guid camera) { foreach (Guid id in grants.Where(pair => pair.Value.Camera == camera).Select(pair => pair.Key).ToArray()) { Grant grant = grants[id]; grants.Remove(id); Retire(grant.Lifetime); } }
    /// <summary>
    /// Revokes and remembers every source whose expiry has passed; returns whether any did.
    /// </summary>
    bool Expire() { Guid[] expired = sources.Values.Where(source => source.Descriptor.ExpiresAt is { } value && value <= time.GetUtcNow()).Select(source => source.Descriptor.Id).ToArray(); foreach (Guid camera in expired) RevokeCore(camera); return expired.Length != 0; }
    /// <summary>
    /// Runs every second until disposal. It syncs the context, expires sources, updates HUD
    /// readiness as buffered frames reach their delay, and starts a refresh when the previous one
    /// has finished.
    /// </summary>
    async Task Poll() {
        CancellationToken token = stopping.Token;
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(1));
        Task pendingRefresh = Task.CompletedTask;
        try {
            while (await timer.WaitForNextTickAsync(token)) {
                CheckContext();
                bool changed;
                lock (gate) {
                    changed = Expire();
                    foreach (Source source in sources.Values) changed |= UpdateHudFrameReadiness(source);
                }
                if (changed) Notify();
                if (pendingRefresh.IsCompleted) pendingRefresh = PollSourcesAsync(token);
            }
        } catch (OperationCanceledException) when (token.IsCancellationRequested) { } finally { await pendingRefresh; }
    }
    async Task PollSourcesAsync(CancellationToken token) { try { await RefreshSourcesAsync(token); } catch (Exception exception) when (exception is not OutOfMemoryException) { } }
    /// <summary>
    /// Marks the service disposed and drops all state. Cancelling `stopping` ends polling,
    /// refreshes and sessions, and then it waits up to 5 seconds for capture and retirement tasks.
    /// </summary>
    public async ValueTask DisposeAsync() {
        Task[] work;
        // The task lists are copied inside the lock because `Clear` and `Retire` add to them.
        lock (gate) { if (disposed) return; disposed = true; Clear(); Retire(stopping); adapters.Clear(); work = [.. starts, .. retirements]; }
        library.Changed -= LibraryChanged; await polling;
        try { await Task.WhenAll(work).WaitAsync(TimeSpan.FromSeconds(5)); } catch (Exception exception) when (exception is not OutOfMemoryException) { }
        refreshing.Dispose();
    }

    /// <summary>
    /// Per-adapter state. `Revision` rises on each invalidation, `SnapshotRevision` on each retired
    /// source, and `Generation` parents every session and query token.
    /// </summary>
    sealed class Registration { internal readonly string Id; internal readonly ICameraSourceAdapter Adapter; internal readonly Guid Identity; internal CancellationTokenSource Generation; internal long Revision, SnapshotRevision; internal string? Scope, DeniedScope; internal bool Retired; internal CameraSourceSnapshot Snapshot; internal readonly HashSet<Guid> Revoked; public Registration(string id, ICameraSourceAdapter adapter) { Id = id; Adapter = adapter; Identity = Guid.NewGuid(); Generation = new(); Snapshot = Empty; Revoked = []; } }
    /// <summary>
    /// Unregisters once; `Interlocked.Exchange` makes repeated or concurrent `Dispose` calls do
    /// nothing.
    /// </summary>
    sealed class Lease(PlayercamLocalService owner, Registration registration) : IDisposable {
        public void Dispose() => Interlocked.Exchange(ref service, null)?.Unregister(registration);
        PlayercamLocalService? service = owner;
    }
    sealed record Admission(Registration Registration, long Revision, string? Scope);
    sealed record Query(Registration Registration, long Revision, long SnapshotRevision, string Scope, CancellationToken Token);
    sealed record Candidate(Registration Registration, CameraSourceDescriptor Descriptor);
    /// <summary>
    /// An admitted source. `Scope` is the adapter scope at admission, `Owner` the current buffer
    /// ownership, and `FailedAt` a `TimeProvider` timestamp used for backoff.
    /// </summary>
    sealed class Source { internal readonly Guid AdmissionIdentity; internal readonly Registration Registration; internal readonly string? Scope; internal CameraSourceDescriptor Descriptor; internal CancellationTokenSource? Lifetime; internal long Owner, FailedAt; internal uint Sequence; internal int Attempts; internal long AcceptedFrames; internal bool HudFrameReady; internal string State; internal string? CandidateType, Reason; public Source(Registration registration, CameraSourceDescriptor descriptor, string? scope) { AdmissionIdentity = Guid.NewGuid(); Registration = registration; Scope = scope; Descriptor = descriptor; State = "connecting"; } }
    /// <summary>
    /// Handed to the adapter, it binds every push and report to the owner token current at session
    /// start.
    /// </summary>
    sealed class Session(PlayercamLocalService service, Guid sourceId, long owner) : ICameraSourceSession {
        public Guid SourceId { get; } = sourceId;
        public long Owner { get; } = owner;
        public PlayercamPushResult PushFrame(CameraEncodedFrame frame) => service.AcceptEncodedFrame(SourceId, Owner, frame);
        public void ReportState(string state, string? candidateType = null, string? reason = null) => service.ReportSourceState(SourceId, Owner, state, candidateType, reason);
    }
    /// <summary>
    /// `Lifetime` is cancelled when the grant is revoked, which ends viewers authorized with it.
    /// </summary>
    sealed class Grant(Guid camera, byte[] hash, string text, string url) { internal readonly Guid Camera = camera; internal readonly byte[] Hash = hash; internal readonly string Text = text, Url = url; internal readonly CancellationTokenSource Lifetime = new(); }
    /// <summary>
    /// Persisted per workspace: delay seconds per match id and one memory limit.
    /// </summary>
    sealed record Settings(Dictionary<string, int> Delays, long MemoryLimitBytes);
}
