/*
 * Drives an automatic spectator camera. Game snapshots flow from a source into a one-slot channel,
 * and a periodic timer hands the newest one to ProcessAsync. ProcessAsync turns it into pair rows,
 * horizon predictions, candidate features and a model ranking, and CameraPolicy turns that ranking
 * into a switch decision sent as a console spectate command. Automatic cinematics hook in before
 * and after each decision and can hold the camera. Every public operation that touches director
 * state waits on one semaphore, so decisions, manual commands, pause, resume and cinematic
 * playback never interleave.
 */
using System.Linq;
namespace Ralrolia.Hud;

public sealed class HudDirector : IAsyncDisposable
{
    readonly IHudCameraControl camera;
    readonly IArtifacts maps;
    readonly string mapRoot;
    readonly HorizonRuntime horizons;
    readonly DirectorRuntime director;
    readonly PairFeatureBuilder pairs = new();
    readonly DirectorFeatureBuilder features = new();
    readonly CameraPolicy policy;
    readonly Dictionary<string, MapGeometry> geometry = [];
    readonly HudDirectorOptions options;
    readonly TimeProvider time;
    readonly CinematicPlayer cinematics;
    AutomaticCinematics automaticCinematics;
    readonly Func<DateTimeOffset?>? expiresAt;
    /// <summary>
    /// Not reentrant, so helpers called while it is held (TakeManualCoreAsync, SuspendAsync) must
    /// never wait on it again.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync to stop a running loop, and also used as the lock guarding running
    /// and disposed.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    Task? running;
    bool paused;
    bool disposed;
    /// <summary>
    /// Set by ResumeAsync so the next decision re-sends a spectate command even when the policy
    /// does not ask to switch.
    /// </summary>
    bool resumeCamera;
    GameFrame? latestFrame;

    /// <summary>
    /// When the session id or map changes, all per-match state is reset. Sequence starts at
    /// long.MinValue so the first snapshot passes the ordering check.
    /// </summary>
    string session = "", map = "";
    int round = -1;
    long sequence = long.MinValue;
    /// <summary>
    /// Negative infinity lets the first decision and first command pass the interval and cooldown
    /// checks.
    /// </summary>
    double lastCommand = double.NegativeInfinity, lastDecision = double.NegativeInfinity;
    public DirectorUpdate Status { get; private set; } = new("stopped", null, "not_started", null);
    public event Action<DirectorUpdate>? Updated;

    public HudDirector(IArtifacts models, IArtifacts maps, IHudCameraControl camera, HudDirectorOptions? options = null, TimeProvider? timeProvider = null, Func<DateTimeOffset?>? expiresAt = null, string ownerRoot = "models/director_v2", string decisionRoot = "models/director_switch_v2", string sceneRoot = "models/director_scene_v2", string horizonRoot = "models/v3_1_history500ms", string mapRoot = "map_assets_v2")
    {
        this.maps = maps;
        this.camera = camera;
        this.options = options ?? new();
        time = timeProvider ?? TimeProvider.System;
        this.expiresAt = expiresAt;
        // Trimmed because the map path is later built as mapRoot + "/" + map.
        this.mapRoot = mapRoot.TrimEnd('/');
        // The cooldown may be zero, which disables command throttling, but the interval and age
        // limits must be positive.
        if (this.options.DecisionInterval <= TimeSpan.Zero || this.options.MaximumSnapshotAge <= TimeSpan.Zero || this.options.CommandCooldown < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options));
        horizons = new(models, horizonRoot);
        director = new(models, ownerRoot, decisionRoot, sceneRoot);
        policy = new(this.options.Policy);
        cinematics = new(camera);
        automaticCinematics = new(maps, this.mapRoot, cinematics, this.options.Cinematics, Random.Shared);
    }

    public Task RunAsync(IHudGameStateSource source, CancellationToken ct = default)
    {
        Task task;
        // The lock makes check-and-start atomic against DisposeAsync; a finished earlier run may
        // be replaced.
        lock (lifetime)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            task = running ?? Task.CompletedTask;
            if (!task.IsCompleted) throw new InvalidOperationException("Director already running.");
            running = task = RunCoreAsync(source, ct);
        }
        return task;
    }

    async Task RunCoreAsync(IHudGameStateSource source, CancellationToken ct)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        var token = cancel.Token;
        // Capacity one with DropOldest means the producer never waits on slow decisions and only
        // the newest snapshot is kept.
        var channel = System.Threading.Channels.Channel.CreateBounded<GameSnapshot>(new System.Threading.Channels.BoundedChannelOptions(1) { FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });
        async Task ProduceAsync()
        {
            try
            {
                await foreach (var item in source.ReadAllAsync(token).WithCancellation(token))
                    await channel.Writer.WriteAsync(item with { State = item.State.Clone() }, token);
                channel.Writer.TryComplete();
            }
            catch (Exception error) { channel.Writer.TryComplete(error); }
        }
        var producer = ProduceAsync();
        using var timer = new PeriodicTimer(options.DecisionInterval, time);
        GameSnapshot? latest = null;
        try
        {
            // Latest survives across ticks, so if the source goes quiet the same snapshot is
            // reprocessed. The sequence check then skips the decision, but the freshness check
            // still runs first, so a silent source ends in a stale_data suspension.
            while (await timer.WaitForNextTickAsync(token))
            {
                while (channel.Reader.TryRead(out var item)) latest = item;
                if (latest is not null) await ProcessAsync(latest, token);
                // Awaiting a completed channel rethrows the producer's error; a normal end just
                // leaves the loop.
                if (channel.Reader.Completion.IsCompleted) { await channel.Reader.Completion; break; }
            }
        }
        finally
        {
            // After the run the director is left paused, so a later RunAsync stays manual until
            // ResumeAsync is called.
            await cancel.CancelAsync();
            await producer;
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await PauseAsync(stop.Token);
            SetStatus("stopped", "source_ended");
        }
    }

    public async ValueTask ProcessAsync(GameSnapshot snapshot, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var now = time.GetUtcNow(); var entitlement = expiresAt?.Invoke(); if (entitlement is { } expiry && now >= expiry) { await SuspendAsync("entitlement_expired", ct); return; }
            // The age window is symmetric. With a two-second limit, a snapshot captured 2.5 s ago,
            // or stamped 2.5 s in the future, suspends the director and resets its state.
            if (!snapshot.IsFresh || now - snapshot.CapturedAt > options.MaximumSnapshotAge || snapshot.CapturedAt - now > options.MaximumSnapshotAge) { await SuspendAsync("stale_data", ct); return; }
            var frame = new GameFrame(snapshot);
            if (frame.Map.Length == 0) { await SuspendAsync("no_map", ct); return; }
            if (snapshot.SessionId != session || frame.Map != map) { if (cinematics.IsPlaying) await cinematics.StopAsync(ct); automaticCinematics.Reset(); ResetState(); session = snapshot.SessionId; map = frame.Map; round = frame.Round; }
            round = frame.Round;
            latestFrame = frame;
            // Monotonic seconds, so intervals and cooldowns are unaffected by wall-clock changes.
            var monotonic = (double)time.GetTimestamp() / time.TimestampFrequency;
            var phase = Phase(frame);
            // A true result means a cinematic owns this tick. Neither sequence nor lastDecision is
            // updated, so the same snapshot can still drive a decision later.
            if (!paused && await automaticCinematics.BeforeAsync(frame, phase, monotonic, ct)) { SetStatus("waiting", phase); return; }
            if (paused) automaticCinematics.ObserveWithoutOutput(frame, phase, null);
            // Runs after the cinematic hooks, so cinematics still see repeated frames that are
            // ignored for decisions.
            if (snapshot.SessionId == session && snapshot.Sequence <= sequence) return;
            // With a 0.5 s interval, a decision at 10.0 blocks another until 10.5; a call at 10.4
            // returns here.
            if (monotonic - lastDecision < options.DecisionInterval.TotalSeconds) return;
            lastDecision = monotonic; sequence = snapshot.Sequence;
            if (frame.Players.Count == 0) { SetStatus(paused ? "manual" : "waiting", paused ? "operator_pause" : "no_candidates"); return; }
            // Geometry is loaded once per map name and cached across sessions.
            if (!geometry.TryGetValue(frame.Map, out var mapGeometry)) geometry[frame.Map] = mapGeometry = new MapGeometry(maps, mapRoot + "/" + frame.Map);
            var rows = pairs.Build(frame, mapGeometry);
            var horizon = horizons.Predict(rows); var candidates = features.Build(rows, horizon, policy.Current, policy.TimeOnAir(monotonic));
            if (candidates.Candidates.Count == 0) { SetStatus(paused ? "manual" : "waiting", paused ? "operator_pause" : "no_candidates"); return; }
            var prediction = director.Predict(candidates, policy.Current);
            var alive = frame.Players.Any(p => p.Id == policy.Current && p.Health > 0);
            // A switch is forced when the bomb state changed this tick, kills happened, or the
            // current target is missing or dead. With no current target, only the first two apply.
            var forced = DirectorFeatureBuilder.N(prediction.Tick, "bomb_state_changed_now") != 0 || candidates.KillsNow > 0 || policy.Current is not null && !alive;
            var currentRow = prediction.Ranked.FirstOrDefault(r => DirectorFeatureBuilder.S(r, "player_id") == policy.Current);
            // The current target keeps priority if it is engaged; otherwise the first engaged
            // player in ranked order is used, or null.
            var activatorId = currentRow is not null && IsEngaged(currentRow) ? policy.Current : prediction.Ranked.Where(IsEngaged).Select(r => DirectorFeatureBuilder.S(r, "player_id")).FirstOrDefault();
            // ToDictionary throws on a repeated player_id, which ends this call as faulted.
            var choice = policy.Decide(prediction.Ranked.Select(r => DirectorFeatureBuilder.S(r, "player_id")).ToArray(), alive, prediction.Decision.Label, prediction.Scene.Label, forced, activatorId, monotonic, prediction.Ranked.ToDictionary(r => DirectorFeatureBuilder.S(r, "player_id"), r => DirectorFeatureBuilder.N(r, "director_score")));
            var cinematicHandoff = false;
            if (!paused) cinematicHandoff = await automaticCinematics.AfterAsync(frame, prediction, forced, !string.IsNullOrEmpty(activatorId), monotonic, ct);
            else automaticCinematics.ObserveWithoutOutput(frame, phase, prediction);
            // A command needs manual mode off and no active cinematic, plus one trigger: a policy
            // switch, a pending resume, or a cinematic handoff while the current target lives. A
            // handoff skips the cooldown. With a 3 s cooldown, a switch at 22.0 after a command at
            // 20.0 waits.
            if (!paused && !automaticCinematics.Active(monotonic) && (choice.ShouldSwitch || resumeCamera || (cinematicHandoff && alive)) && (cinematicHandoff || monotonic - lastCommand >= options.CommandCooldown.TotalSeconds))
            {
                var target = frame.Players.First(p => p.Id == choice.TargetId);
                if (cinematics.IsPlaying) await cinematics.StopAsync(ct);
                await camera.SendCommandAsync(SpectateCommand(target.Name, target.Id), ct);
                // A resume re-send to the same target without a switch does not restart the
                // target's time on air.
                if (policy.Current != target.Id || choice.ShouldSwitch) policy.Confirm(target.Id, monotonic);
                lastCommand = monotonic;
                resumeCamera = false;
            }
            // Committed after any switch, so the builder records the confirmed target.
            features.Commit(candidates.Candidates, policy.Current);
            SetStatus(paused ? "manual" : "running", paused ? "operator_pause" : choice.Reason, prediction);
        }
        catch (OperationCanceledException) { throw; }
        catch { SetStatus("faulted", "processing_failed"); throw; }
        finally { gate.Release(); }
    }
    /// <summary>
    /// A null value means default options. While paused, the new instance is given the last frame
    /// and prediction without producing output.
    /// </summary>
    public async ValueTask SetCinematicsAsync(CinematicOptions? value, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (cinematics.IsPlaying) await cinematics.StopAsync(ct);
            automaticCinematics = new AutomaticCinematics(maps, mapRoot, cinematics, value ?? new(), Random.Shared);
            if (paused && latestFrame is not null) automaticCinematics.ObserveWithoutOutput(latestFrame, Phase(latestFrame), Status.Prediction);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Has no disposed check, so DisposeAsync and the loop's cleanup can still use it after
    /// disposal.
    /// </summary>
    public async ValueTask PauseAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try { await TakeManualCoreAsync(ct); }
        finally { gate.Release(); }
    }
    /// <summary>
    /// The command runs under the same gate hold as the pause, so no automatic command can land
    /// between them.
    /// </summary>
    public async ValueTask ExecuteManualAsync(Func<CancellationToken, ValueTask> command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        await gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            await TakeManualCoreAsync(ct);
            await command(ct);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Callers must already hold the gate.
    /// </summary>
    private async ValueTask TakeManualCoreAsync(CancellationToken ct)
    {
        paused = true;
        resumeCamera = false;
        if (cinematics.IsPlaying) await cinematics.StopAsync(ct);
        automaticCinematics.Reset();
        if (latestFrame is not null) automaticCinematics.ObserveWithoutOutput(latestFrame, Phase(latestFrame), Status.Prediction);
        SetStatus("manual", "operator_pause", Status.Prediction);
    }
    /// <summary>
    /// Nothing is sent here. The next decision sends the command through resumeCamera, and that
    /// command is still subject to cinematics and the cooldown.
    /// </summary>
    public async ValueTask ResumeAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!paused) return;
            if (cinematics.IsPlaying) await cinematics.StopAsync(ct);
            automaticCinematics.ReleaseManual();
            paused = false;
            resumeCamera = true;
            SetStatus("running", "resumed", Status.Prediction);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// The director is left paused, so automatic decisions will not interrupt this cinematic;
    /// ResumeAsync stops it.
    /// </summary>
    public async ValueTask PlayCinematicAsync(string name, byte[] xml, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            await TakeManualCoreAsync(ct);
            await cinematics.PlayAsync(name, xml, false, ct);
            SetStatus("cinematic", name, Status.Prediction);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Callers hold the gate. The paused flag is kept, and the target history is cleared so the
    /// next valid snapshot starts fresh.
    /// </summary>
    async ValueTask SuspendAsync(string reason, CancellationToken ct)
    {
        if (cinematics.IsPlaying) await cinematics.StopAsync(ct);
        automaticCinematics.Reset();
        ResetState(); SetStatus("waiting", reason);
    }
    /// <summary>
    /// Session, map, round, paused and the geometry cache are left as they are.
    /// </summary>
    void ResetState()
    {
        pairs.Reset(); features.Reset(); policy.Reset();
        latestFrame = null; resumeCamera = false; sequence = long.MinValue;
        lastDecision = lastCommand = double.NegativeInfinity;
    }
    void SetStatus(string state, string? reason, DirectorPrediction? prediction = null)
    {
        Status = new DirectorUpdate(state, policy.Current, reason, prediction);
        // Handlers run one by one so that a throwing handler neither stops the rest nor escapes
        // into the director.
        foreach (Action<DirectorUpdate> d in Updated?.GetInvocationList() ?? [])
        { try { d(Status); } catch { } } // Observers must not alter the runtime contract.
    }
    /// <summary>
    /// The name is preferred; the id is used when the name is blank or contains CR, LF, NUL or a
    /// semicolon, and an id with those characters throws. Backslashes and quotes are escaped, so
    /// the name a"b yields spec_mode 6;spec_player "a\"b".
    /// </summary>
    public static string SpectateCommand(string name, string id)
    {
        var target = string.IsNullOrWhiteSpace(name) ? id : name;
        if (target.IndexOfAny(['\r', '\n', '\0', ';']) >= 0) target = id;
        if (target.IndexOfAny(['\r', '\n', '\0', ';']) >= 0) throw new ArgumentException("Invalid spectate target.");
        return "spec_mode 6;spec_player \"" + target.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
    /// <summary>
    /// Reads the countdown, round and map phases, each lowercased, with missing values read as
    /// empty. Paused or any timeout wins; otherwise round beats map, which beats countdown. For
    /// example, an empty round phase, a map phase of live and a countdown of freezetime give live.
    /// </summary>
    public static string Phase(GameFrame frame)
    {
        var phases = new[] { GameJson.S(GameJson.P(GameJson.P(frame.Raw, "phase_countdowns"), "phase"), ""), GameJson.S(GameJson.P(GameJson.P(frame.Raw, "round"), "phase"), ""), GameJson.S(GameJson.P(GameJson.P(frame.Raw, "map"), "phase"), "") }.Select(p => p.ToLowerInvariant()).ToArray();
        if (phases.Any(p => p == "paused" || p.Contains("timeout"))) return "paused";
        if (phases[1].Length > 0) return phases[1];
        return phases[2].Length > 0 ? phases[2] : phases[0];
    }
    internal static bool IsEngaged(IReadOnlyDictionary<string, object> r) => DirectorFeatureBuilder.N(r, "shots_at_player_last_500ms") > 0 || DirectorFeatureBuilder.N(r, "being_shot_at_last_500ms") > 0;
    /// <summary>
    /// Idempotent. Disposed is set under the lock so RunAsync cannot start afterwards. Cancellation
    /// from the loop is swallowed, while other loop errors propagate after the pause and cleanup.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task task;
        lock (lifetime)
        {
            if (disposed) return;
            disposed = true;
            task = running ?? Task.CompletedTask;
        }
        await lifetime.CancelAsync();
        try { if (task != Task.CompletedTask) await task; }
        catch (OperationCanceledException) { }
        finally
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await PauseAsync(timeout.Token);
            lifetime.Dispose();
        }
    }
}
