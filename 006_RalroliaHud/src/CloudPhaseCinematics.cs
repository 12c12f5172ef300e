/*
 * Runs camera flythroughs for the HUD from prepared per-map paths, either on a server request or
 * on its own during warmup, pauses and freezetime. ProcessAsync is called once per snapshot. It
 * watches for scope changes (session, context, map or round) and phase boundaries, and it stops
 * playback when a snapshot is paused, stale or no longer current. It then fills a queue with one
 * warmup path, or with one spawn path per side that still has a living player. When a path ends,
 * FinishAsync cuts back to a valid player through observe and otherwise stops the player. Once the
 * player throws, outputFailed latches, and StartServerAsync and ProcessAsync then throw
 * IOException.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Ralrolia.Hud;

internal sealed class CloudPhaseCinematics
{
    /// <summary>
    /// Replaced by SetAssetsAsync; while null, no map has paths and server requests return false.
    /// </summary>
    private CloudCameraAssets? assets;
    private readonly CinematicPlayer player;
    private readonly Queue<CloudCameraPath> plan = new();
    /// <summary>
    /// Moves the camera onto a player id; a false result means the cut did not take, and state is
    /// left as it was.
    /// </summary>
    private readonly Func<GameSnapshot, string, CancellationToken, ValueTask<bool>> observe;
    private readonly Func<GameSnapshot, bool> current;
    private readonly TimeProvider clock;
    private CinematicOptions options;
    /// <summary>
    /// scope is the last processed snapshot and is used for scope and phase comparisons;
    /// serverScope is the snapshot that started a server path and is null otherwise.
    /// </summary>
    private GameSnapshot? scope, serverScope;
    /// <summary>
    /// returnTo is the player to cut back to after a path, and lastFocus is the last player focused
    /// by a cut or by RememberPlayerFocus.
    /// </summary>
    private string phase = "", returnTo = "", lastFocus = "";
    /// <summary>
    /// consumed means the automatic plan for this phase was already built or is suppressed; a phase
    /// boundary or scope change clears it.
    /// </summary>
    private bool consumed, outputFailed, server;
    private int variant;
    private long started;
    /// <summary>
    /// Seconds after started at which the current path is due to end.
    /// </summary>
    private double until;
    public bool Active => !outputFailed && player.IsPlaying;
    public bool ServerActive => server && Active;
    public string? PathId { get; private set; }
    public CloudPhaseCinematics(IHudCameraControl camera, CloudCameraAssets? assets, CinematicOptions options, Func<GameSnapshot, string, CancellationToken, ValueTask<bool>> observe, Func<GameSnapshot, bool> current, TimeProvider? clock = null)
    {
        this.assets = assets;
        this.options = options;
        this.observe = observe;
        this.current = current;
        this.clock = clock ?? TimeProvider.System;
        player = new(camera);
    }
    public async ValueTask SetAssetsAsync(CloudCameraAssets next, CancellationToken ct)
    {
        // A running server path keeps playing; consumed stays true, so no automatic plan starts
        // until the next boundary.
        if (!ServerActive) await StopAsync(ct);
        plan.Clear();
        consumed = true;
        assets = next;
    }
    public void RememberPlayerFocus(string id) => lastFocus = id;
    public async ValueTask<bool> StartServerAsync(GameSnapshot snapshot, string pathId, double duration, double delay, string target, CancellationToken ct)
    {
        if (outputFailed) throw new IOException("Cinematic output failed.");
        var map = GameJson.S(GameJson.P(GameJson.P(snapshot.State, "map"), "name"));
        // Any failed precondition returns false before any state changes; duration must lie in (0,
        // 3600] and delay in [0, 30].
        if (assets is null || !assets.Contains(map, pathId) || !current(snapshot) || !ValidTarget(target, snapshot) || !double.IsFinite(duration) || duration is <= 0 or > 3600 || !double.IsFinite(delay) || delay is < 0 or > 30) return false;
        // A new match forgets lastFocus, so FinishAsync cannot return to a player from the old
        // match.
        if (scope is not null && !SameMatch(scope, snapshot)) lastFocus = "";
        var prepared = assets.Prepare(map, pathId, duration);
        try
        {
            await player.PlayAsync(pathId!, prepared.Xml, Active, ct, delay);
        }
        catch
        {
            outputFailed = true;
            throw;
        }
        started = clock.GetTimestamp();
        // started is taken after play begins, so the delay counts toward the end; duration 12 and
        // delay 3 end 15 s later.
        until = duration + delay;
        scope = serverScope = snapshot;
        server = true;
        returnTo = target;
        PathId = pathId;
        phase = Phase(snapshot);
        consumed = true;
        plan.Clear();
        return true;
    }
    /// <summary>
    /// Works only while a path plays; a successful cut ends server mode and the automatic plan for
    /// this phase and records target as lastFocus.
    /// </summary>
    public async ValueTask<bool> CutToAsync(GameSnapshot snapshot, string? target, CancellationToken ct)
    {
        if (!Active || !current(snapshot) || !ValidTarget(target, snapshot)) return false;
        try
        {
            if (!await player.CutAsync(token => observe(snapshot, target!, token), ct)) return false;
            server = false;
            serverScope = null;
            PathId = null;
            plan.Clear();
            consumed = true;
            lastFocus = target!;
            scope = snapshot;
            phase = Phase(snapshot);
            return true;
        }
        catch
        {
            outputFailed = true;
            throw;
        }
    }
    public async ValueTask SetOptionsAsync(CinematicOptions next, bool paused, CancellationToken ct)
    {
        // Only the Warmup and Freezetime flags are compared; when both match, nothing is stored.
        if (options.Warmup == next.Warmup && options.Freezetime == next.Freezetime) return;
        options = next;
        if (ServerActive) return;
        await StopAsync(ct);
        plan.Clear();
        // consumed follows paused, so an unpaused caller can build a new plan on the next
        // snapshot.
        consumed = paused;
    }
    public async ValueTask ProcessAsync(GameSnapshot snapshot, bool paused, bool fresh, CancellationToken ct)
    {
        if (outputFailed) throw new IOException("Client cinematic output failed.");
        var nextPhase = Phase(snapshot);
        if (ServerActive)
        {
            var changedMatch = serverScope is not null && !SameMatch(serverScope, snapshot);
            // For the same match, consumed stays true so no automatic plan starts mid-phase; on a
            // match change, phase "" makes the next snapshot a boundary.
            if (changedMatch || paused || !fresh || !current(snapshot))
            {
                await StopAsync(ct);
                plan.Clear();
                scope = snapshot;
                phase = changedMatch ? "" : nextPhase;
                consumed = !changedMatch;
                if (changedMatch) returnTo = lastFocus = "";
            }
            else
            {
                // During live play, a round value that differs from the one at server start ends
                // the path early.
                var liveRound = nextPhase == "live" && serverScope is not null &&
                    GameJson.S(GameJson.P(GameJson.P(serverScope.State, "map"), "round")) != GameJson.S(GameJson.P(GameJson.P(snapshot.State, "map"), "round"));
                scope = snapshot;
                if (liveRound || clock.GetElapsedTime(started).TotalSeconds >= until)
                    await FinishAsync(snapshot, ct);
            }
            return;
        }
        // Unlike the server branch, a round change alone also resets returnTo and lastFocus.
        var changedScope = scope is not null && !SameScope(scope, snapshot);
        if (changedScope)
        {
            await StopAsync(ct);
            plan.Clear();
            consumed = false;
            phase = returnTo = lastFocus = "";
        }
        var boundary = nextPhase != phase;
        scope = snapshot;
        if (boundary)
        {
            // FinishAsync runs only for a same-scope boundary on a playable snapshot; otherwise
            // the path just stops.
            if (!changedScope && fresh && !paused && current(snapshot)) await FinishAsync(snapshot, ct);
            else await StopAsync(ct);
            phase = nextPhase;
            plan.Clear();
            consumed = false;
        }
        // Stale or paused snapshots mark the plan consumed, so resuming in the same phase builds
        // nothing new.
        if (paused || !fresh || !current(snapshot))
        {
            await StopAsync(ct);
            plan.Clear();
            consumed = true;
            return;
        }
        var map = GameJson.S(GameJson.P(GameJson.P(snapshot.State, "map"), "name"));
        var available = assets?.PathsFor(map) ?? Array.Empty<CloudCameraPath>();
        // Timeouts count as warmup, so they use warmup paths when that option is on.
        var warmup = phase is "warmup" or "paused";
        var eligible = available.Count > 0 && (warmup && options.Warmup || phase == "freezetime" && options.Freezetime);
        if (!eligible)
        {
            await StopAsync(ct);
            plan.Clear();
            return;
        }
        if (consumed && !Active && plan.Count == 0) return;
        var elapsed = clock.GetElapsedTime(started).TotalSeconds;
        // A path with a queued follow-up, or any warmup path, hands over 0.35 s early; until 8.25
        // starts the next path at 7.9 s.
        if (Active && elapsed < until - (plan.Count > 0 || warmup ? 0.35 : 0)) return;
        // The last freezetime path has ended, so the camera returns to a player.
        if (Active && plan.Count == 0 && !warmup)
        {
            await FinishAsync(snapshot, ct);
            return;
        }
        if (plan.Count == 0 && !consumed)
        {
            if (warmup)
            {
                var reveal = available.FirstOrDefault(p => p.Id == "warmup_map_tour") ?? Pick(available, "warmup");
                if (reveal is not null) plan.Enqueue(reveal);
            }
            else
            {
                // Sides are visited ct then t over ordinally sorted spawn paths; with 3 ct paths
                // and variant 4, paths[1] plays.
                foreach (var side in new[] { "ct", "t" })
                {
                    var paths = available.Where(p => p.Id.StartsWith($"freeze_{side}_spawn_", StringComparison.Ordinal)).OrderBy(p => p.Id, StringComparer.Ordinal).ToArray();
                    if (paths.Length > 0 && GameJson.Values(GameJson.P(snapshot.State, "allplayers")).Any(p => GameJson.S(GameJson.P(p, "team")).Equals(side, StringComparison.OrdinalIgnoreCase) && GameJson.N(GameJson.P(GameJson.P(p, "state"), "health")) > 0))
                        plan.Enqueue(paths[variant % paths.Length]);
                }
                variant++;
            }
            consumed = true;
        }
        else if (plan.Count == 0 && warmup)
        {
            var reveal = Pick(available, "warmup");
            if (reveal is not null) plan.Enqueue(reveal);
        }
        // The queue stays empty when, for example, no side has a living player.
        if (!plan.TryDequeue(out var path)) return;
        if (!current(snapshot))
        {
            await StopAsync(ct);
            plan.Clear();
            return;
        }
        var target = GameJson.S(GameJson.P(GameJson.P(snapshot.State, "player"), "spectarget"));
        // The spectated player is preferred, then the local player; if neither is valid, the
        // previous returnTo is kept.
        if (!ValidTarget(target, snapshot)) target = GameJson.S(GameJson.P(GameJson.P(snapshot.State, "player"), "steamid"));
        if (ValidTarget(target, snapshot)) returnTo = target!;
        var prepared = assets!.Prepare(map, path.Id, path.Duration);
        var morph = Active;
        started = clock.GetTimestamp();
        // A fresh start waits 0.25 s, and that wait is counted in until; a morph from an active
        // path starts at once.
        until = path.Duration + (morph ? 0 : .25);
        try
        {
            await player.PlayAsync(path.Id, prepared.Xml, morph, ct, morph ? 0 : .25);
        }
        catch
        {
            outputFailed = true;
            throw;
        }
        PathId = path.Id;
    }
    /// <summary>
    /// Picks from the category sorted by Id with the tour removed, advancing variant; 2 paths at
    /// variant 5 gives paths[1] and leaves variant at 6.
    /// </summary>
    private CloudCameraPath? Pick(IReadOnlyList<CloudCameraPath> available, string category)
    {
        var paths = available.Where(p => p.Category == category && p.Id != "warmup_map_tour").OrderBy(p => p.Id, StringComparer.Ordinal).ToArray();
        return paths.Length == 0 ? null : paths[variant++ % paths.Length];
    }
    private async ValueTask FinishAsync(GameSnapshot snapshot, CancellationToken ct)
    {
        if (!Active) return;
        try
        {
            // Order of preference: a valid server returnTo, then a valid lastFocus, then returnTo,
            // which ValidTarget then rechecks.
            var target = ServerActive && ValidTarget(returnTo, snapshot) ? returnTo
                : ValidTarget(lastFocus, snapshot) ? lastFocus
                : returnTo;
            var cut = current(snapshot) && ValidTarget(target, snapshot) && await player.CutAsync(token => observe(snapshot, target!, token), ct);
            // A successful cut clears server state without calling StopAsync.
            if (cut) { PathId = null; server = false; serverScope = null; return; }
        }
        catch
        {
            outputFailed = true;
            throw;
        }
        await StopAsync(ct);
    }
    public async ValueTask PauseAsync(CancellationToken ct)
    {
        consumed = true;
        plan.Clear();
        await StopAsync(ct);
    }
    public async ValueTask StopAsync(CancellationToken ct)
    {
        // After a failure the player is not called again; PathId and server state are cleared
        // either way.
        if (!outputFailed && player.IsPlaying) { try { await player.StopAsync(ct); } catch { outputFailed = true; throw; } }
        PathId = null;
        server = false;
        serverScope = null;
    }
    /// <summary>
    /// Needs exactly 17 ASCII digits and positive health at allplayers.&lt;id&gt;.state, so a dead
    /// or absent player is not a target.
    /// </summary>
    private static bool ValidTarget(string? id, GameSnapshot snapshot) => id is { Length: 17 } && id.All(c => c is >= '0' and <= '9') && GameJson.N(GameJson.P(GameJson.P(GameJson.P(GameJson.P(snapshot.State, "allplayers"), id), "state"), "health")) > 0;
    private static bool SameScope(GameSnapshot a, GameSnapshot b) => a.SessionId == b.SessionId && a.ContextId == b.ContextId && GameJson.S(GameJson.P(GameJson.P(a.State, "map"), "name")) == GameJson.S(GameJson.P(GameJson.P(b.State, "map"), "name")) && GameJson.S(GameJson.P(GameJson.P(a.State, "map"), "round")) == GameJson.S(GameJson.P(GameJson.P(b.State, "map"), "round"));
    /// <summary>
    /// Same as SameScope but without the round, so new rounds stay in the same match.
    /// </summary>
    private static bool SameMatch(GameSnapshot a, GameSnapshot b) => a.SessionId == b.SessionId && a.ContextId == b.ContextId && GameJson.S(GameJson.P(GameJson.P(a.State, "map"), "name")) == GameJson.S(GameJson.P(GameJson.P(b.State, "map"), "name"));
    private static string Phase(GameSnapshot snapshot)
    {
        // A timeout or "paused" value in any of the three phase fields wins, then map warmup, then
        // the round phase as given.
        if (new[] { GameJson.S(GameJson.P(GameJson.P(snapshot.State, "phase_countdowns"), "phase")), GameJson.S(GameJson.P(GameJson.P(snapshot.State, "map"), "phase")), GameJson.S(GameJson.P(GameJson.P(snapshot.State, "round"), "phase")) }.Any(p => p.Contains("timeout", StringComparison.OrdinalIgnoreCase) || p.Equals("paused", StringComparison.OrdinalIgnoreCase))) return "paused";
        if (GameJson.S(GameJson.P(GameJson.P(snapshot.State, "map"), "phase")) == "warmup") return "warmup";
        return GameJson.S(GameJson.P(GameJson.P(snapshot.State, "round"), "phase"));
    }
}
