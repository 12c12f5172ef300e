/*
 * Live game snapshots and economy updates are queued into a bounded channel, and one background
 * loop drains that channel into a SQLite match database. The loop also keeps an in-memory round
 * history per workspace, match and map, and wakes change subscribers for that key after each
 * durable write. Readers wait on the ready task before querying, and FlushAsync inserts a barrier
 * item to wait for earlier queued work. The first storage failure latches an error that stops all
 * later writes but still lets barriers complete. MatchRecordingSnapshot merges three analyses of
 * one recording detail into a HUD snapshot with a hashed revision.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using JsonException = System.Text.Json.JsonException;

namespace DORVIDEX.Local.Recordings;

/// <summary>
/// Durable, cross-provider persistence for managed matches. Live ingestion only
/// enqueues bounded, in-memory snapshots; this hosted writer owns the database
/// single-writer lock, flush barriers, and shutdown close semantics.
/// </summary>
public sealed class MatchRecordingService(
    string profileDirectory,
    ILogger<MatchRecordingService> logger) : BackgroundService
{
    /// <summary>
    /// Producers call TryWrite, which returns false instead of waiting when all 256 slots are full,
    /// so Capture and CaptureEconomy drop and count the item; only FlushAsync's WriteAsync waits
    /// for space. SingleReader matches the one ExecuteAsync loop.
    /// </summary>
    private readonly Channel<Work> queue = Channel.CreateBounded<Work>(
        new BoundedChannelOptions(256)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
        });
    /// <summary>
    /// Completes once the lock is held, the database is open and histories are loaded, or faults
    /// with the startup exception; asynchronous continuations keep waiting readers off the writer
    /// loop.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string directory = Path.Combine(profileDirectory, "recordings");
    /// <summary>
    /// Both counters are changed and read with Interlocked so Status can be built from any thread
    /// while the loop runs.
    /// </summary>
    private long dropped;
    private long stored;
    private string? error;
    /// <summary>
    /// Stays null until startup loads histories, which lets TryLoadHistory report "not loaded"
    /// apart from "no rounds"; the whole immutable map is swapped with Volatile.Write, so readers
    /// never see a half-made update.
    /// </summary>
    private ImmutableDictionary<RecordingKey, ImmutableArray<RecordingRound>>? histories;
    private readonly object changesGate = new();
    /// <summary>
    /// Guarded by changesGate, so Changed cannot enumerate the set while a subscription's Dispose
    /// is removing itself.
    /// </summary>
    private readonly HashSet<ChangeSubscription> changeSubscriptions = [];

    internal int RecordingSubscribers
    {
        get { lock (changesGate) return changeSubscriptions.Count; }
    }

    // New subscriptions get one initial wakeup. A one-slot drop-oldest queue
    // coalesces bursts and never blocks the caller.
    internal ChangeSubscription SubscribeChanges(RecordingKey key)
    {
        var subscription = new ChangeSubscription(this, key);
        lock (changesGate) changeSubscriptions.Add(subscription);
        subscription.Signal();
        return subscription;
    }

    // Context/database switches wake every subscriber once.
    internal void ContextChanged() => Changed();

    /// <summary>
    /// A null key wakes every subscriber (context switch or failure); otherwise only subscriptions
    /// whose key equals the given key are signalled.
    /// </summary>
    private void Changed(RecordingKey? key = null)
    {
        lock (changesGate)
        {
            foreach (var subscription in changeSubscriptions)
            {
                if (key is not null && subscription.Key != key.Value) continue;
                subscription.Signal();
            }
        }
    }
    public string DatabasePath => Path.Combine(directory, "matches.sqlite");
    public MatchRecordingStatus Status =>
        new(Volatile.Read(ref error), Interlocked.Read(ref dropped), Interlocked.Read(ref stored));

    internal bool CaptureEconomy(RecordingEconomyUpdate update)
    {
        // A missed price update self-corrects on the next update. If this
        // already narrow queue is saturated, never add equipment-value backlog.
        if (queue.Writer.TryWrite(new Work(null, Economy: update))) return true;
        Interlocked.Increment(ref dropped);
        return false;
    }

    /// <summary>
    /// Captures only players with an id on either team. Observers (including
    /// in-game team coaches) never become rows.
    /// </summary>
    public void Capture(LiveSnapshot snapshot, string workspace, bool interrupted,
        int attempt, ImmutableArray<RoundPlayerStatistics> statistics,
        IReadOnlySet<string> coaches, bool roundEndConfirmed = true,
        bool startsRound = false)
    {
        // Snapshots without a game or a receive time return early and are not counted as dropped.
        if (snapshot.Game is not { } game || snapshot.ReceivedAt is not { } received) return;
        // Only players with a non-empty SteamId, not listed as a coach and on CT or T are kept;
        // each gets the managed match's team id for the side they are on.
        var players = game.Players
            .Where(p => p.SteamId is { Length: > 0 } id && !coaches.Contains(id)
                && p.Side is TeamSide.CounterTerrorists or TeamSide.Terrorists)
            .Select(p => new RecordingPlayer(p.SteamId, p.Name, p.Side,
                p.Side == TeamSide.CounterTerrorists ? game.ManagedMatch?.Ct.TeamId : game.ManagedMatch?.T.TeamId,
                p.Health, p.Money, p.EquipmentValue, p.Armor, p.Helmet, p.DefuseKit,
                p.Weapons, p.Stats, p.RoundKills, p.RoundHeadshotKills, p.RoundDamage,
                p.RecordedStats))
            .ToImmutableArray();
        // Ordinal id set restricts the per-round statistics below to the players kept here.
        var ids = players.Select(p => p.SteamId).ToHashSet(StringComparer.Ordinal);
        // Missing map becomes "" and missing round 0; the freeze flag is true only outside game
        // over when either the round phase or the countdown phase is freeze time. The frame
        // records the drop count as of this capture.
        var frame = new RecordingFrame(
            snapshot.SessionId, workspace,
            game.ManagedMatch?.Id is { Length: > 0 } mid ? mid : null,
            game.ManagedMatch?.Name,
            game.Provider?.SteamId, received, game.Provider?.TimestampUnixSeconds,
            snapshot.GsiSequence, interrupted, Interlocked.Read(ref dropped), attempt,
            new RecordingGame(game.Map ?? "", game.Phase, game.RoundNumber ?? 0,
                game.RoundPhase,
                game.Phase != MatchPhase.GameOver
                    && (game.RoundPhase == RoundPhase.FreezeTime
                        || game.Countdown?.Phase == CountdownPhase.FreezeTime),
                game.Ct?.Score, game.T?.Score, game.ManagedMatch?.Ct.TeamId,
                game.ManagedMatch?.T.TeamId, players,
                statistics.Where(p => ids.Contains(p.SteamId)).ToImmutableArray())
            { RoundNumberFormat = 2, RoundEndConfirmed = roundEndConfirmed })
        { StartsRound = startsRound };
        if (!queue.Writer.TryWrite(new Work(frame))) Interlocked.Increment(ref dropped);
    }

    /// <summary>
    /// Returns false while histories are still unloaded; rounds is always a usable array, empty
    /// when the key is absent or the cache is null.
    /// </summary>
    internal bool TryLoadHistory(RecordingKey key, out ImmutableArray<RecordingRound> rounds)
    {
        var protectedMaps = Volatile.Read(ref histories);
        rounds = protectedMaps is not null
            ? protectedMaps.GetValueOrDefault(key)
            : ImmutableArray<RecordingRound>.Empty;
        if (rounds.IsDefault) rounds = ImmutableArray<RecordingRound>.Empty;
        return protectedMaps is not null;
    }

    /// <summary>Wait until every item queued before this call has been processed.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // The channel is FIFO with one reader, so the barrier is reached only after every earlier
        // item; it faults with an IOException once an error has been latched.
        var barrier = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await queue.Writer.WriteAsync(new Work(null, Barrier: barrier), cancellationToken);
        await barrier.Task.WaitAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<MatchRecordingInfo>> ListAsync(
        string workspace, CancellationToken token = default)
    {
        // If startup failed, ready is faulted and every read rethrows that startup exception.
        await ready.Task.WaitAsync(token);
        return await Task.Run(() => MatchRecordingDatabase.List(DatabasePath, workspace), token);
    }

    public async Task<MatchRecordingDetail> ReadAsync(
        string id, string workspace, CancellationToken token = default)
    {
        await ready.Task.WaitAsync(token);
        return await Task.Run(() => MatchRecordingDatabase.Read(DatabasePath, id, workspace), token);
    }

    internal async Task<MatchRecordingDetail> ReadMapAsync(
        string workspace, string match, string map, CancellationToken token)
    {
        await ready.Task.WaitAsync(token);
        // Flushing first makes the map read include frames queued before this call.
        await FlushAsync(token);
        return await Task.Run(() => MatchRecordingDatabase.ReadMap(
            DatabasePath, workspace, match, map), token);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yield lets host startup continue before the synchronous directory, lock and database
        // work below.
        await Task.Yield();
        MatchRecordingDatabase? database = null;
        FileStream? owner = null;
        try
        {
            try
            {
                Directory.CreateDirectory(directory);
                // FileShare.None makes this file a cross-process writer lock; a second instance
                // fails here with an IOException, which is handled as a recording failure.
                owner = new FileStream(Path.Combine(directory, "writer.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                database = new MatchRecordingDatabase(DatabasePath);
                Volatile.Write(ref histories, database.LoadHistories());
                ready.TrySetResult();
            }
            catch (Exception ex) when (Expected(ex))
            {
                Fail(ex);
                ready.TrySetException(ex);
            }
            // No token is passed, so the loop ends only after StopAsync completes the writer and
            // every queued item has been drained.
            await foreach (var item in queue.Reader.ReadAllAsync())
            {
                if (item.Barrier is { } barrier)
                {
                    if (error is null) barrier.TrySetResult();
                    else barrier.TrySetException(new IOException(error));
                    continue;
                }
                // Once an error is latched or no database exists, frames and economy updates are
                // discarded without counting.
                if (database is null || error is not null) continue;
                try
                {
                    if (item.Economy is { } economy)
                    {
                        if (database.WriteEconomy(economy))
                        {
                            Changed(new RecordingKey(economy.Workspace, economy.MatchId, economy.Map));
                        }
                        continue;
                    }
                    var state = item.Frame!;
                    // The key before the write is kept so that subscribers of a recording the
                    // database moved away from can be woken below.
                    var previous = database.CurrentKey;
                    if (database.Write(state))
                    {
                        Interlocked.Increment(ref stored);
                        // Durable success updates the process cache.
                        if (state.MatchId is { Length: > 0 } id && state.Game.Round > 0)
                        {
                            var key = new RecordingKey(state.Workspace, id, state.Game.Map);
                            var cached = histories;
                            var rounds = cached?.GetValueOrDefault(key) ?? [];
                            if (rounds.IsDefault) rounds = [];
                            var round = new RecordingRound(
                                state.Game.Round, 1,
                                state.Game.Phase == MatchPhase.GameOver ||
                                    (state.Game.RoundPhase == RoundPhase.Over &&
                                        state.Game.RoundEndConfirmed)
                                        ? "ended" : "recording", state.Game.RoundStatistics);
                            Volatile.Write(ref histories, cached!.SetItem(key,
                                [.. rounds.Where(r => r.Number != round.Number), round]));
                            Changed(key);
                        }
                    }
                    // When the write switched the database's current key, the old key's
                    // subscribers get one final wakeup.
                    if (previous is { } before && before != database.CurrentKey)
                        Changed(before);
                }
                catch (Exception ex) when (Expected(ex)) { Fail(ex); }
            }
            // On a normal shutdown with no error, the open recording is closed as "interrupted"
            // along with the total drop count.
            if (database is not null && error is null)
            {
                try { database.CloseRecording("interrupted", Interlocked.Read(ref dropped)); }
                catch (Exception ex) when (Expected(ex)) { Fail(ex); }
            }
        }
        finally
        {
            // The database is disposed before the lock file, so another writer cannot get the lock
            // while this connection is still open.
            database?.Dispose();
            owner?.Dispose();
        }
    }

    private void Fail(Exception errorValue)
    {
        // Stores a fixed user-facing message; the exception details go only to the log. Changed()
        // wakes every subscriber so they can show the failure.
        Volatile.Write(ref error, "Matchaufzeichnung konnte nicht gespeichert werden.");
        logger.LogWarning(errorValue,
            "Local match recording failed; live ingestion remains available.");
        Changed();
    }

    /// <summary>
    /// Only these storage and data exception types are handled; any other exception ends
    /// ExecuteAsync.
    /// </summary>
    private static bool Expected(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException
        or JsonException or InvalidDataException;

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Completing the writer lets the read loop drain and close the recording; later TryWrite
        // calls return false and count as dropped.
        queue.Writer.TryComplete();
        await base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Each producer sets just one of Frame, Barrier or Economy, and the loop checks them in the
    /// order Barrier, Economy, Frame.
    /// </summary>
    private sealed record Work(RecordingFrame? Frame, TaskCompletionSource? Barrier = null,
        RecordingEconomyUpdate? Economy = null);

    internal sealed class ChangeSubscription(
        MatchRecordingService owner, RecordingKey key) : IDisposable
    {
        /// <summary>
        /// One slot with DropOldest means any number of signals before a wait collapse into one
        /// pending wakeup, and Signal never blocks.
        /// </summary>
        private readonly Channel<bool> dirty = Channel.CreateBounded<bool>(
            new BoundedChannelOptions(1)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true
            });

        internal RecordingKey Key { get; } = key;
        internal void Signal() => dirty.Writer.TryWrite(true);
        internal async Task WaitAsync(CancellationToken token)
        {
            await dirty.Reader.ReadAsync(token);
            while (dirty.Reader.TryRead(out _)) { } // one refresh can span many frames
        }
        public void Dispose()
        {
            // After removal no new signals arrive; completing the channel makes a later WaitAsync
            // throw once any pending signal has been read.
            lock (owner.changesGate) owner.changeSubscriptions.Remove(this);
            dirty.Writer.TryComplete();
        }
    }
}

public static class MatchRecordingSnapshot
{
    /// <summary>
    /// Each part is built from the detail, or made empty with the given missing status when there
    /// is no detail. The revision is a lowercase SHA-256 hex of the three part revisions joined by
    /// "/", and it is null without a detail. UpdatedAt takes the later of the economy and analysis
    /// timestamps.
    /// </summary>
    public static HudRecordingSnapshot Build(MatchRecordingDetail? detail,
        string match, string map, HudRoundHistoryStatus missing = HudRoundHistoryStatus.NotRecorded)
    {
        var history = detail is null ? MatchRoundHistory.Empty(match, map, missing)
            : MatchRoundHistory.Build(detail, match, map);
        var analysis = detail is null ? MatchRecordingAnalysis.Empty(match, map, missing)
            : MatchRecordingAnalysis.Build(detail, match, map);
        var economy = detail is null ? MatchEconomyAnalysis.Empty(match, map, missing)
            : MatchEconomyAnalysis.Build(detail, match, map);
        var revision = detail is null ? null : Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{history.Revision}/{analysis.Revision}/{economy.Revision}")));
        return new HudRecordingSnapshot(1,
            match, map, history.Status, revision,
            economy.UpdatedAt > analysis.UpdatedAt ? economy.UpdatedAt : analysis.UpdatedAt,
            history, analysis, economy);
    }
}
