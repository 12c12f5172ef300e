/*
 * Runs two separate pieces of broadcast logic. AutomaticCinematics is fed each frame twice.
 * BeforeAsync runs before the director's prediction and handles warmup, freezetime and
 * bomb-outcome clips. AfterAsync runs with the prediction and handles interrupts, objective scenes
 * and executes. ObserveWithoutOutput keeps the per-round bookkeeping current without playing
 * anything. Every clip starts through StartAsync, which records the clip's end time in `until`.
 * CameraPolicy separately decides whether the camera should leave its current owner for the
 * top-ranked player, and only Confirm changes the owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ralrolia.Hud;

/// <summary>
/// Automatic C4/site map-brain cinematics, kept deliberately separate from manual preview.
/// </summary>
sealed class AutomaticCinematics
{
    /// <summary>
    /// After freezetime turns live, a freezetime clip may run 2 more seconds before it is stopped.
    /// In meaningful phases, a clip counts as finished 0.45 s before its end, so the next clip can
    /// replace it without a gap.
    /// </summary>
    private const double ShortFreezeHandoffSeconds = 2, PreKillSeconds = 0.45;

    private readonly IArtifacts assets;
    private readonly string root;
    private readonly CinematicPlayer player;
    private readonly CinematicOptions options;
    private readonly Random random;
    private readonly Dictionary<string, CinematicCatalog> catalogs = new();
    /// <summary>
    /// Up to the 16 most recently played clip ids, oldest dropped first; LeastRecent uses them to
    /// avoid repeats.
    /// </summary>
    private readonly List<string> recent = new();
    /// <summary>
    /// Order in which teams are shown during freezetime this round; the front entry is dequeued
    /// only after its clip actually starts.
    /// </summary>
    private readonly Queue<string> sides = new();
    /// <summary>
    /// Objective scene labels already shown this round; cleared only by Reset, so each plays at
    /// most once per map and round.
    /// </summary>
    private readonly HashSet<string> triggers = new();

    private string map = "", lastPhase = "", category = "", lastBomb = "unknown";
    private int round = -1, freezeRound = -1;
    private int interruptCount = 0;
    /// <summary>
    /// `until` is the current clip's end time, with 0 meaning idle. `liveDeadline` stays infinite
    /// unless a freezetime-to-live handoff is pending.
    /// </summary>
    private double until, liveDeadline = double.PositiveInfinity;
    /// <summary>
    /// `replace` is passed to the next PlayAsync and then cleared. `bridge` makes a live phase be
    /// treated as freezetime. `terminalPreloaded` marks a save clip already chained into its
    /// detonation follow-up.
    /// </summary>
    private bool replace, bridge, terminalPreloaded, executePlayed;
    private WorldPosition bombPosition;
    private bool objectiveTransition;

    public AutomaticCinematics(IArtifacts assets, string root, CinematicPlayer player, CinematicOptions options, Random random)
    {
        this.assets = assets;
        this.root = root;
        this.player = player;
        this.options = options;
        this.random = random;
    }

    public bool Active(double now) => until > now;

    /// <summary>
    /// Marks this round's freezetime as consumed and records the predicted scene as already
    /// triggered, so later frames do not replay it.
    /// </summary>
    public void ObserveWithoutOutput(GameFrame frame, string phase, DirectorPrediction? prediction = null)
    {
        if (map != frame.Map || round != frame.Round) { Reset(); map = frame.Map; round = frame.Round; }
        lastPhase = phase; lastBomb = frame.BombState; objectiveTransition = false;
        var bomb = GameJson.Vector(GameJson.P(GameJson.P(frame.Raw, "bomb"), "position"));
        if (bomb != default) bombPosition = bomb;
        freezeRound = frame.Round; sides.Clear(); until = 0; replace = bridge = false; category = ""; liveDeadline = double.PositiveInfinity;
        interruptCount = 0;
        switch (prediction?.Scene.Label)
        {
            case "save": case "detonation": case "safe_defuse": triggers.Add(prediction.Scene.Label); break;
            case "execute_setup_pre": case "execute": executePlayed = true; break;
        }
    }

    /// <summary>
    /// With no remembered phase, none of the phase-transition rules in BeforeAsync fire on the next
    /// frame.
    /// </summary>
    public void ReleaseManual() => lastPhase = "";
    public void Reset()
    {
        round = freezeRound = -1; map = lastPhase = category = ""; lastBomb = "unknown"; sides.Clear(); triggers.Clear();
        until = 0; replace = bridge = terminalPreloaded = executePlayed = false; liveDeadline = double.PositiveInfinity;
        interruptCount = 0; bombPosition = default;
    }

    /// <summary>
    /// Only the playback state is cleared; the side queue and triggers survive, so the round can
    /// continue.
    /// </summary>
    public async ValueTask StopAsync(CancellationToken ct)
    {
        if (player.IsPlaying) await player.StopAsync(ct);
        until = 0; replace = false; category = ""; interruptCount = 0;
    }

    /// <summary>
    /// Returns true when the caller should not direct normally: during bridged freezetime and in
    /// any non-empty phase other than live or over.
    /// </summary>
    public async ValueTask<bool> BeforeAsync(GameFrame frame, string phase, double now, CancellationToken ct)
    {
        // A new map, a new round number, or freezetime following over/live all start from clean
        // state.
        if (map != frame.Map || round != frame.Round || (phase == "freezetime" && (lastPhase == "over" || lastPhase == "live")))
        { await StopAsync(ct); Reset(); map = frame.Map; round = frame.Round; }
        // Going live straight after warmup or a pause bridges into freezetime clips; freezeRound =
        // -1 forces both sides to be queued again.
        if (options.Freezetime && phase == "live" && (lastPhase == "warmup" || lastPhase == "paused"))
        { await StopAsync(ct); sides.Clear(); freezeRound = -1; bridge = true; }
        if (phase == "live" && lastPhase == "freezetime") liveDeadline = now + ShortFreezeHandoffSeconds;
        if (phase == "live" && now >= liveDeadline) { await StopAsync(ct); liveDeadline = double.PositiveInfinity; }
        var cinematicPhase = phase == "live" && bridge ? "freezetime" : phase;
        var meaningful = cinematicPhase is "paused" or "warmup" || cinematicPhase == "freezetime" && sides.Count > 0;
        // Example: until = 10.3 and now = 9.9 in a meaningful phase gives 0.4 <= 0.45, so the clip
        // counts as ended. Meaningful or objective clips keep running and are marked for
        // replacement; any other clip is stopped. The epsilon absorbs floating-point error.
        if (until > 0 && until - now <= (meaningful ? PreKillSeconds : 0) + 0.000001)
        {
            if (meaningful || category == "objective") { until = 0; replace = true; }
            else { if (cinematicPhase == "freezetime") bridge = false; await StopAsync(ct); }
        }
        if (cinematicPhase is "warmup" or "paused" && options.Warmup)
            await StartAsync(frame, "warmup", now, ct);

        if (cinematicPhase == "freezetime" && options.Freezetime)
        {
            if (freezeRound != frame.Round)
            {
                // The previous round's winner is shown first, or a random side if the winner is
                // unknown; the other side always follows.
                var won = GameJson.S(GameJson.P(GameJson.P(GameJson.P(frame.Raw, "previously"), "round"), "win_team")).ToUpperInvariant();
                var first = won is "CT" or "T" ? won : random.Next(2) == 0 ? "CT" : "T";
                freezeRound = frame.Round; sides.Enqueue(first); sides.Enqueue(first == "T" ? "CT" : "T");
            }
            if (!Active(now) && sides.TryPeek(out var side))
            {
                // The focus is a random living player on that side, or null when none is alive.
                var chosen = frame.Players.Where(p => p.Team == side && p.Health > 0).ToArray();
                WorldPosition? focus = chosen.Length == 0 ? null : chosen[random.Next(chosen.Length)].Position;
                if (await StartAsync(frame, "freezetime", now, ct, side: side, target: focus)) sides.Dequeue();
            }
        }
        lastPhase = phase;
        if (phase == "live" && cinematicPhase == "freezetime") return true;
        // An empty phase falls through to the bomb checks, as do live and over.
        if (phase.Length > 0 && phase is not ("live" or "over")) return true;

        var position = GameJson.Vector(GameJson.P(GameJson.P(frame.Raw, "bomb"), "position"));
        if (position != default) bombPosition = position;
        // A transition counts only when the bomb state changes into defusing, defused or exploded.
        var transition = lastBomb != frame.BombState && frame.BombState is "defusing" or "defused" or "exploded";
        objectiveTransition = transition;
        if (phase == "over") lastBomb = frame.BombState;
        if (options.Objective && transition && phase == "over" && bombPosition != default)
        {
            // An explosion is skipped when a save clip already chained into the detonation.
            if (!(frame.BombState == "exploded" && terminalPreloaded))
            {
                await ReplaceObjectiveAsync(ct);
                await StartAsync(frame, "objective", now, ct, target: bombPosition);
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true when a running cinematic was cut to hand the view back to players.
    /// </summary>
    public async ValueTask<bool> AfterAsync(GameFrame frame, DirectorPrediction prediction, bool hardFact, bool activeFirefight, double now, CancellationToken ct)
    {
        lastBomb = frame.BombState;
        var restorePlayerView = false;
        if (activeFirefight) { restorePlayerView = Active(now); interruptCount = 0; if (restorePlayerView) await StopAsync(ct); }
        else
        {
            // During an objective transition, a hard fact interrupts only if the model also labels
            // the decision hard_interrupt or urgent_switch.
            var interruptFact = hardFact && (!objectiveTransition
                || prediction.Decision.Label is "hard_interrupt" or "urgent_switch");
            // A projectile/player alone signals "inspect", not that it is
            // inherently worth preempting an objective explanation. Wait for a
            // second independent projection before letting it take over.
            interruptCount = interruptFact ? interruptCount + 1 : 0;
            // Two consecutive interrupting frames are needed; any other frame resets the count to
            // 0.
            if (interruptCount >= 2) { restorePlayerView = Active(now); await StopAsync(ct); }
        }

        var scene = prediction.Scene.Label;
        // A save scene plays only while 0 < TimeRemaining <= 9, and no objective scene starts
        // during a live objective transition.
        if (options.Objective && !activeFirefight && !(objectiveTransition && HudDirector.Phase(frame) == "live")
            && scene is "save" or "detonation" or "safe_defuse" && !triggers.Contains(scene)
            && bombPosition != default
            && (scene != "detonation" || !terminalPreloaded)
            && (scene != "save" || (frame.TimeRemaining > 0 && frame.TimeRemaining <= 9)))
        {
            await ReplaceObjectiveAsync(ct);
            // A save clip switches to its successor after TimeRemaining seconds; on success,
            // detonation is also marked as done.
            if (await StartAsync(frame, "objective", now, ct, target: bombPosition, chainAfter: scene == "save" ? frame.TimeRemaining : null))
            {
                triggers.Add(scene);
                if (scene == "save") { triggers.Add("detonation"); terminalPreloaded = true; }
            }
        }
        // executePlayed becomes true only if the clip actually started, so a failed start is
        // retried on later frames.
        if (options.Execute && !activeFirefight && scene is "execute_setup_pre" or "execute" && !executePlayed)
            executePlayed = await StartAsync(frame, "execute", now, ct);
        return restorePlayerView;
    }

    /// <summary>
    /// An objective clip is marked for replacement so the next clip cuts in; a clip of any other
    /// category is stopped first.
    /// </summary>
    private async ValueTask ReplaceObjectiveAsync(CancellationToken ct)
    { if (category == "objective") { until = 0; replace = true; } else await StopAsync(ct); }

    /// <summary>
    /// Returns false if a clip is still active or the pool is empty. Catalogs are built once per
    /// map and cached.
    /// </summary>
    private async ValueTask<bool> StartAsync(GameFrame frame, string kind, double now, CancellationToken ct, string? side = null, WorldPosition? target = null, double? chainAfter = null)
    {
        if (Active(now)) return false;
        if (!catalogs.TryGetValue(frame.Map, out var catalog)) catalogs[frame.Map] = catalog = new CinematicCatalog(assets, frame.Map, root);
        var pool = CinematicCatalog.LeastRecent(catalog.Pool(kind, side, target), recent);
        if (pool.Count == 0) return false;
        var id = pool[random.Next(pool.Count)];
        // A successor is chosen only for chained clips with a target: the farthest objective clip
        // at the site resolved from the target.
        var successor = chainAfter is null || target is null ? null
            : catalog.FarthestSuccessor(id, catalog.Pool("objective", site: catalog.ResolveSite(target.Value)));
        var prepared = catalog.Prepare(id, target: target, successor: successor, switchAt: chainAfter);
        await player.PlayAsync(id, prepared.Xml, replace, ct);
        replace = false; category = kind; until = now + prepared.Duration;
        // An unchained objective clip ends any preloaded detonation chain.
        if (kind == "objective" && chainAfter is null) terminalPreloaded = false;
        recent.Add(id); if (recent.Count > 16) recent.RemoveAt(0);
        return true;
    }
}

public sealed record CameraPolicyOptions(double MinimumHoldMs = 900, double DeadOwnerBreakMs = 120, double ChallengerConfirmMs = 60, double SetupMultiplier = 1.5, double CombatMultiplier = 0.65);
public sealed record CameraDecision(string? TargetId, bool ShouldSwitch, string Reason);

public sealed class CameraPolicy
{
    private readonly CameraPolicyOptions options;
    private string? owner, challenger;
    private double switchedAt, challengerSince;
    /// <summary>
    /// Confirmation times per player; only Reset prunes them, and OwnedCount counts those within a
    /// window.
    /// </summary>
    private readonly Dictionary<string, List<double>> owned = new();

    public CameraPolicy(CameraPolicyOptions? options = null) =>
        this.options = options ?? new();
    public string? Current => owner;
    public double TimeOnAir(double nowSeconds) => owner is null ? 0 : Math.Max(0, nowSeconds - switchedAt);

    public void Confirm(string playerId, double nowSeconds)
    {
        owner = playerId; switchedAt = nowSeconds; challenger = null; challengerSince = 0;
        if (!owned.TryGetValue(playerId, out var times)) owned[playerId] = times = [];
        times.Add(nowSeconds);
    }
    public int OwnedCount(string playerId, double nowSeconds, double windowSeconds)
        => owned.TryGetValue(playerId, out var times) ? times.Count(t => nowSeconds - t <= windowSeconds) : 0;
    public void Reset() { owner = challenger = null; switchedAt = challengerSince = 0; owned.Clear(); }

    /// <summary>
    /// The first matching rule wins and Decide never changes the owner; the caller must call
    /// Confirm to apply a switch.
    /// </summary>
    public CameraDecision Decide(IReadOnlyList<string> ranked, bool currentAlive, string decisionType, string sceneType,
        bool hardInterrupt, string? firefightFocusId, double nowSeconds, IReadOnlyDictionary<string, double>? scores = null)
    {
        if (ranked.Count == 0) return new(null, false, "no_candidates");
        var best = ranked[0];
        if (string.IsNullOrEmpty(best)) return new(null, false, "no_best_candidate");
        if (owner is null) return new(best, true, "switch_initial_owner");
        if (best == owner) { challenger = null; challengerSince = 0; return new(owner, false, "keep_same_owner"); }
        var hold = TimeOnAir(nowSeconds) * 1000.0;
        if (!string.IsNullOrEmpty(firefightFocusId))
        {
            if (firefightFocusId == owner) { challenger = null; challengerSince = 0; return new(owner, false, "keep_firefight_owner"); }
            if (firefightFocusId == best) return new(best, true, "switch_firefight_focus");
        }
        if (!currentAlive)
            return hold >= options.DeadOwnerBreakMs ? new(best, true, "switch_dead_owner") : new(owner, false, "keep_dead_owner_grace");
        if (hardInterrupt && decisionType is "hard_interrupt" or "urgent_switch")
            return new(best, true, "switch_hard_interrupt");
        // Missing scores default to 0, so with no scores the owner is always kept while still
        // ranked.
        if (ranked.Contains(owner) && (scores?.GetValueOrDefault(best) ?? 0) <= (scores?.GetValueOrDefault(owner) ?? 0))
        { challenger = null; challengerSince = 0; return new(owner, false, "keep_no_score_advantage"); }
        if (decisionType is not ("switch_armed" or "hard_interrupt" or "normal_switch" or "urgent_switch"))
        { challenger = null; challengerSince = 0; return new(owner, false, "keep_model_hold"); }
        // The challenger's timer restarts whenever the best candidate changes.
        if (challenger != best) { challenger = best; challengerSince = nowSeconds; }
        if (decisionType == "switch_armed") return new(owner, false, "keep_armed_challenger");
        // With a 900 ms minimum, setup scenes hold 1350 ms and combat scenes hold 585 ms.
        var multiplier = sceneType.ToLowerInvariant() switch
        {
            "setup" or "execute_setup_pre" => options.SetupMultiplier,
            "execute" or "postplant" or "retake" or "contact_fight" => options.CombatMultiplier,
            _ => 1.0,
        };
        if (hold < options.MinimumHoldMs * multiplier) return new(owner, false, "keep_min_hold");
        // A challenger seen for the first time has zero elapsed time, so it is kept waiting until
        // at least ChallengerConfirmMs later.
        if ((nowSeconds - challengerSince) * 1000.0 < Math.Max(0, options.ChallengerConfirmMs)) return new(owner, false, "keep_confirming_challenger");
        return new(best, true, "switch_confirmed_challenger");
    }
}
