/*
 * Turns radar economy frames into per-round recording updates by pairing them with game state from
 * GSI. Gsi sets the current session, workspace, match, map, round, freeze flag and roster. It
 * opens a new generation GUID when that context or the round changes, and an empty generation
 * means nothing is captured. Accept drops stale frames and keeps the newest as pending. Process
 * binds each stream, timeline and round token to a Binding snapshot and sends filtered,
 * de-duplicated updates to the recording service. Suspend, Disconnect and Resync mark boundaries
 * where continuity cannot be proven.
 */
using System.Collections.Immutable;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local.Recordings;

internal sealed class EconomyCapture(MatchRecordingService? recordings)
{
    /// <summary>
    /// Binds a stream, timeline and round token to the context it was first seen in. A null value
    /// is a tombstone: the key stays known, Valid rejects it and Process never rebinds it, until
    /// the entry is trimmed or cleared.
    /// </summary>
    private readonly Dictionary<(string Stream, long Timeline, long Round), Binding?> assigned = [];
    /// <summary>
    /// Current generation per round number. Issuing a new generation for a round, or clearing this
    /// map, makes Valid reject every older binding of that round.
    /// </summary>
    private readonly Dictionary<int, Guid> versions = [];
    /// <summary>
    /// Guid.Empty turns capture off: Accept and Process return early and NeedsResync reports true.
    /// </summary>
    private Guid generation = Guid.Empty;
    private Guid session;
    private string workspace = null!;
    private string match = null!;
    private string map = null!;
    private int round;
    private int? skippedRound;
    private bool freeze;
    private bool gap;
    /// <summary>
    /// Set by Resync because the generation began mid-round, so its bindings record Started as
    /// false and the freeze-start rule in Process is waived.
    /// </summary>
    private bool partial;
    private long sequence;
    /// <summary>
    /// Newest accepted frame, kept so a following Gsi call or a disconnect can process it again.
    /// </summary>
    private (Guid Connection, RadarInput Input, DateTimeOffset At)? pending;
    private (string Stream, long Timeline)? stream;
    /// <summary>
    /// Event cursor for the current stream and timeline. Ids below nextEvent count as delivered,
    /// and dropped is the highest dropped count seen. Both reset on a stream change and only
    /// advance when every send for a frame succeeds.
    /// </summary>
    private long nextEvent;
    private long dropped;
    /// <summary>
    /// Last accepted stream, timeline and round token, used by Accept to discard older frames of
    /// the same stream.
    /// </summary>
    private string? seenStream;
    private long seenTimeline = -1;
    private long seenRound = -1;
    private IReadOnlySet<string> coaches = new HashSet<string>();
    private System.Collections.Immutable.ImmutableHashSet<string> roster
        = System.Collections.Immutable.ImmutableHashSet.Create<string>();

    /// <summary>
    /// Marks the current round as skipped, so Gsi keeps capture off for it. The pending frame is
    /// flushed through Disconnect with a gap before all bindings and generations are dropped.
    /// </summary>
    internal void Suspend()
    {
        if (round > 0)
        {
            skippedRound = round;
        }

        if (pending is { } last)
        {
            Disconnect(last.Connection);
        }

        assigned.Clear();
        versions.Clear();
        generation = Guid.Empty;
        pending = null;
    }

    /// <summary>
    /// Hidden ids leave the roster at once and are excluded as coaches; the next Gsi call replaces
    /// both sets.
    /// </summary>
    internal void Hide(IReadOnlySet<string> hidden)
    {
        coaches = hidden;
        roster = roster.Except(hidden);
    }

    /// <summary>
    /// True when capture is off or the round was skipped. Otherwise it checks the pending frame. If
    /// its key is bound, a resync is needed once that binding is invalid. If it is unbound, one is
    /// needed when this generation already owns a binding and the frame is started and matches
    /// GSI's freeze state, since Process would refuse that token.
    /// </summary>
    internal bool NeedsResync
    {
        get
        {
            if (generation == Guid.Empty ||
                skippedRound is int skipped && skipped == round)
            {
                return true;
            }

            var v = pending?.Input.Economy;

            return v is not null &&
                   (assigned.TryGetValue((v.StreamId, v.Timeline, v.RoundToken), out var existing)
                       ? !Valid(existing)
                       : assigned.Values.Any(b => b?.Generation == generation) && v.Started &&
                         ((v.Phase == "freeze" && freeze) ||
                          (v.Phase is "live" or "over" && !freeze)));
        }
    }

    /// <summary>
    /// Opens a fresh generation for the current round without waiting for GSI. The round start was
    /// not seen, so new bindings carry a gap and Started false, and the pending frame is dropped
    /// rather than replayed.
    /// </summary>
    internal void Resync()
    {
        skippedRound = null;
        partial = true;
        gap = true;
        generation = Guid.NewGuid();
        versions[round] = generation;
        pending = null;
    }

    /// <summary>
    /// Applies one GSI snapshot: decides whether capture is on, retires or reopens generations,
    /// refreshes context and roster, then replays a recent pending frame.
    /// </summary>
    internal void Gsi(LiveSnapshot state, string work, bool startsRound, bool interrupted,
        IReadOnlySet<string> hidden)
    {
        var g = state.Game;
        // Rounds are captured only for a managed match with a map and a positive round number,
        // during live play or after the match ends.
        var chosen = g is { Phase: MatchPhase.Live or MatchPhase.GameOver, RoundNumber: > 0 } &&
                     !string.IsNullOrEmpty(g.Map)
            ? g.ManagedMatch?.Id
            : null;

        if (string.IsNullOrEmpty(chosen))
        {
            generation = Guid.Empty;
            pending = null;
            return;
        }

        // A change of session, workspace, match or map empties versions and tombstones every
        // binding, so frames from the old context are never recorded.
        var changed = session != state.SessionId || workspace != work || match != chosen || map != g.Map;

        if (changed)
        {
            versions.Clear();

            foreach (var key in assigned.Keys.ToArray())
            {
                assigned[key] = null;
            }
        }

        // An interruption or a jump past the next round, such as 5 to 7, marks the new round
        // skipped and tombstones the pending key. The check below then leaves capture off until
        // Resync.
        if (interrupted || round > 0 && g.RoundNumber > round + 1)
        {
            skippedRound = g.RoundNumber;
            var queued = pending?.Input.Economy;

            if (queued is not null)
            {
                assigned[(queued.StreamId, queued.Timeline, queued.RoundToken)] = null;
            }

            pending = null;
        }

        // gap records whether this generation opened after an interruption.
        if (changed || startsRound || interrupted || round != g.RoundNumber)
        {
            generation = Guid.NewGuid();
            gap = interrupted;
            partial = false;
            sequence = state.GsiSequence;
            versions[g.RoundNumber.Value] = generation;

            // Recordings can span much more than one map; keep per-round correlation finite.
            if (assigned.Count > 4_096)
            {
                // Removes 2,048 keys in dictionary enumeration order, so 4,097 entries leave
                // 2,049. Removed keys lose their tombstones and can be bound again.
                foreach (var key in assigned.Keys.Take(2_048).ToArray())
                {
                    assigned.Remove(key);
                }
            }
        }

        session = state.SessionId;
        workspace = work;
        match = chosen;
        map = g.Map;
        round = g.RoundNumber.Value;
        // Within a generation the sequence only grows, so later bindings carry the highest
        // sequence seen.
        sequence = Math.Max(sequence, state.GsiSequence);

        freeze = g.Phase == MatchPhase.Live && (g.RoundPhase == RoundPhase.FreezeTime ||
                                                        g.Countdown is { Phase: CountdownPhase.FreezeTime });
        coaches = hidden;
        // Roster holds players with a non-empty SteamId who are not in the new coach set.
        roster = g.Players.Where(Real).Select(p => p.SteamId)
            .ToImmutableHashSet(StringComparer.Ordinal);

        // Capture stays off for a skipped round; reaching any other round clears the skip.
        if (skippedRound == round)
        {
            generation = Guid.Empty;
            pending = null;
            return;
        }

        skippedRound = null;

        // A frame received up to 750 ms before this snapshot is processed again against the
        // updated round and freeze state, which may now let it bind. Negative delays are ignored.
        if (pending is { } p &&
            state.ReceivedAt - p.At is { } delay &&
            delay >= TimeSpan.Zero && delay < TimeSpan.FromMilliseconds(750))
        {
            Process(p.Input, p.At);
        }
    }

    internal void Accept(Guid connection, RadarInput input, DateTimeOffset at)
    {
        if (input.Economy is null || generation == Guid.Empty || input.Map != map)
        {
            return;
        }

        var cumulative = input.Economy;

        // Within one stream, a frame is discarded when its timeline is older, or when the timeline
        // matches and its round token is lower. Equal tokens pass, and a different stream becomes
        // the new reference.
        if (cumulative.StreamId == seenStream &&
            (cumulative.Timeline < seenTimeline ||
             cumulative.Timeline == seenTimeline && cumulative.RoundToken < seenRound))
        {
            return;
        }

        seenStream = cumulative.StreamId;
        seenTimeline = cumulative.Timeline;
        seenRound = cumulative.RoundToken;

        // Keep only the newest frame; its paired GSI may repair this generation's opening boundary.
        pending = (connection, input, at);
        Process(input, at);
    }

    /// <summary>
    /// Acts only when the pending frame came from this connection. Every binding, and any binding
    /// created later in this generation, gets a gap and loses its digest, so the final pass
    /// re-sends an update for each target.
    /// </summary>
    internal void Disconnect(Guid connection)
    {
        if (pending is { } p && p.Connection == connection)
        {
            // A rollback cannot prove the still-unseen round boundary is safe.
            gap = true;

            foreach (var binding in assigned.Values.OfType<Binding>())
            {
                binding.Gap = true;
                binding.Previous = null;
            }

            Process(p.Input, p.At);
            pending = null;
        }
    }

    /// <summary>
    /// A binding counts only while the context is unchanged, its round is not after the current
    /// one, and its generation is still the one registered for that round.
    /// </summary>
    private bool Valid(Binding? binding) => binding is not null &&
                                            binding.Session == session &&
                                            binding.Workspace == workspace &&
                                            binding.Match == match && binding.Map == map &&
                                            binding.Round <= round &&
                                            versions.GetValueOrDefault(binding.Round) == binding.Generation;

    /// <summary>
    /// Binds the frame's round token if allowed, then sends one update per affected binding.
    /// </summary>
    private void Process(RadarInput frame, DateTimeOffset at)
    {
        if (recordings is null || generation == Guid.Empty || frame.Map != map || frame.Economy is not { } input)
        {
            return;
        }

        var key = (input.StreamId, input.Timeline, input.RoundToken);

        if (!assigned.TryGetValue(key, out var link))
        {
            // Refused when this generation already owns a binding, or GSI is in freeze time but
            // the stream has not started and the generation is not partial. It is also refused
            // when the frame's phase disagrees with GSI's freeze state.
            var cannotInitiate = assigned.Values.Any(b => b?.Generation == generation) ||
                                 freeze && !input.Started && !partial ||
                                 input.Phase == "freeze" && !freeze ||
                                 input.Phase is "live" or "over" && freeze;

            if (cannotInitiate)
            {
                return;
            }

            assigned[key] = link = new Binding(generation, session, workspace, match, map, round, sequence, roster)
            {
                Gap = gap, Started = input.Started && !partial
            };
        }

        if (!Valid(link))
        {
            return;
        }

        // A new stream or timeline restarts the cursors and clears the digest. The binding is
        // marked as a gap unless the stream started and its events begin at id 0.
        if (stream != (input.StreamId, input.Timeline))
        {
            stream = (input.StreamId, input.Timeline);
            nextEvent = 0;
            dropped = 0;
            link.Previous = null;
            link.Gap |= !input.Started || input.FirstEventId > 0;
        }

        // Continuity is lost when events were skipped, more were dropped, or events belong to a
        // token without a valid binding. Example: cursor 10 with FirstEventId 12 means ids 10 and
        // 11 were missed.
        var stateGap = input.FirstEventId > nextEvent || input.DroppedEvents > dropped;

        var groups = input.Events.Where(e => e.Id >= nextEvent).GroupBy(e => e.RoundToken).ToArray();
        stateGap |= groups.Any(g => !assigned.TryGetValue((input.StreamId, input.Timeline, g.Key), out var bound) ||
                                    !Valid(bound));

        var targets = groups.Select(g =>
                assigned.GetValueOrDefault((input.StreamId, input.Timeline, g.Key)))
            .OfType<Binding>().Where(Valid).Append(link).Distinct().ToArray();

        if (stateGap)
        {
            // On a gap, every valid binding of this stream and timeline is also updated so each
            // records it.
            targets = targets.Concat(assigned.Where(p => p.Key.Stream == input.StreamId &&
                                                         p.Key.Timeline == input.Timeline)
                    .Select(p => p.Value)
                    .OfType<Binding>().Where(Valid))
                .Distinct().ToArray();
        }

        var commit = true;

        foreach (var target in targets)
        {
            // Each Binding is created under one key only, so Single recovers its round token.
            var token = assigned.Single(p => p.Value == target).Key.Round;

            var frameEvents = input.Events
                .Where(e => e.Id >= nextEvent && e.RoundToken == token).ToArray();

            // Events naming a non-coach outside the roster mark a gap; events involving coaches
            // are dropped silently.
            target.Gap |= stateGap || frameEvents.Any(Foreign);

            // Private damage is included wholly, or omitted wholly if any endpoint is not visible.
            var combat = input.CombatVersion == 1
                ? frameEvents.Where(e => e.Combat is not null && Visible(e))
                    .Select(e => new RecordingCombatEvent(input.StreamId, input.Timeline, e.Id,
                        e.GameTimeSeconds, at, e.Phase, e.Kind, e.Item, e.Combat)).ToImmutableArray()
                : (System.Collections.Immutable.ImmutableArray<RecordingCombatEvent>?)null;

            var econ = frameEvents.Where(e => e.Combat is null && Visible(e))
                .Select(e => new RecordingEconomyEvent(input.StreamId, input.Timeline, e.Id,
                    e.GameTimeSeconds, at, e.Phase, e.Kind, e.SteamId, e.Item)).ToImmutableArray();

            // Weapons and the frame's phase belong only to the binding that owns the frame; other
            // targets get none and phase "unknown".
            var weapons =
                target == link
                    ? input.Weapons.Where(w => target.Roster.Contains(w.SteamId) && !coaches.Contains(w.SteamId))
                        .ToImmutableArray()
                    : ImmutableArray<EconomyWeaponInput>.Empty;

            var phase = target == link ? input.Phase : "unknown";

            // The digest covers what would be sent, using event ids. An identical digest means
            // nothing changed and the send is skipped.
            var digest = System.Text.Json.JsonSerializer.Serialize(
                new
                {
                    input.StreamId, input.Timeline, Round = token, Phase = phase,
                    target.Started,
                    target.Gap, Events = econ.Select(e => e.Id),
                    Combat = combat?.Select(e => e.Id), Weapons = weapons
                });

            if (digest == target.Previous)
            {
                continue;
            }

            var update = new RecordingEconomyUpdate(target.Workspace, target.Match, target.Map,
                target.Session, target.Round, input.StreamId, input.Timeline, token, target.Started,
                target.Gap, phase, econ, new RecordingEconomyWeapons(at, frame.GameTimeSeconds, weapons))
            {
                GsiSequence = target.Sequence, CombatEvents = combat
            };

            // A failed send marks a gap, clears the digest so the next frame resends, and holds
            // the cursor back so these events are offered again.
            if (recordings.CaptureEconomy(update))
            {
                target.Previous = digest;
            }
            else
            {
                target.Gap = true;
                target.Previous = null;
                commit = false;
            }

            continue;

            // Visible when every non-null player id on the event is in the binding's roster and
            // not a coach; an event with no ids is visible.
            bool Visible(EconomyItemInput e) => new[] { e.SteamId, e.Combat?.Actor?.SteamId, e.Combat?.Victim?.SteamId,
                e.Combat?.Assister?.SteamId }.OfType<string>()
                .All(id => target.Roster.Contains(id) && !coaches.Contains(id));

            bool Foreign(EconomyItemInput e) =>
                !new[] { e.SteamId, e.Combat?.Actor?.SteamId, e.Combat?.Victim?.SteamId, e.Combat?.Assister?.SteamId }
                    .OfType<string>().Any(coaches.Contains) && !Visible(e);
        }

        if (commit)
        {
            // Max keeps the cursors from moving backwards.
            nextEvent = Math.Max(nextEvent, input.NextEventId);
            dropped = Math.Max(dropped, input.DroppedEvents);
        }
    }

    private bool Real(PlayerState p) =>
        p.SteamId is { Length: > 0 } id && !coaches.Contains(id);

    /// <summary>
    /// Snapshot of the context a token was bound in. Only Gap, Started and the last sent digest,
    /// Previous, change afterwards.
    /// </summary>
    private sealed class Binding(
        Guid generation, Guid session, string workspace, string match, string map, int round, long sequence,
        System.Collections.Immutable.ImmutableHashSet<string> roster)
    {
        public readonly Guid Generation = generation;
        public readonly Guid Session = session;
        public readonly string Workspace = workspace, Match = match, Map = map;
        public readonly int Round = round;
        public readonly long Sequence = sequence;
        public readonly System.Collections.Immutable.ImmutableHashSet<string> Roster = roster;
        public bool Gap, Started;
        public string? Previous;
    }
}
