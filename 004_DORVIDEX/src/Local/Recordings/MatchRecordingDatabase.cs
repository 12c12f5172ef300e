/*
 * Records a live match feed into a SQLite file and reads it back. The constructor checks the
 * schema version, backs up and upgrades older files, marks rows left in progress as interrupted,
 * and compacts the file when needed. Write takes one frame at a time inside a transaction and
 * keeps per-recording state in memory (the open recording id, the last frame and its payload,
 * participants, round versions). WriteEconomy depends on that state to accept or reject economy
 * updates, and CloseRecording clears it. The static readers open their own read-only connections,
 * and ReadCurrent and LoadHistories reuse the writer's connection.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local.Recordings;

internal sealed class MatchRecordingDatabase : IDisposable
{
    /// <summary>
    /// Owned by this instance. It is disposed if the constructor fails and again by Dispose, and
    /// other code reaches it through Connection.
    /// </summary>
    private readonly SqliteConnection connection;
    /// <summary>
    /// Web defaults give camelCase property names. Text searches over stored JSON, such as the
    /// observations check in Read, depend on that casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// recording is the id of the open recordings row. context is the serialized key of the last
    /// committed frame. previousPayload is that frame's serialized game, used to skip frames that
    /// repeat it exactly.
    /// </summary>
    private string? recording, context, previousPayload;
    /// <summary>
    /// The last committed frame with FreezeCash already applied. Its Game.Players are the frame's
    /// raw players, not the aggregated list stored in latest_json.
    /// </summary>
    private RecordingFrame? previous;
    private string? segment;
    /// <summary>
    /// The DroppedFrames count already accounted for. A larger count on a later frame adds a
    /// writer-overflow gap. CloseRecording does not reset it, so the count carries over into the
    /// next recording.
    /// </summary>
    private long observedDropped;
    /// <summary>
    /// Latest player record per SteamId for the open recording. Players who left stay in it, so
    /// their totals remain in latest_json.
    /// </summary>
    private readonly Dictionary<string, RecordingPlayer> participants = new(StringComparer.Ordinal);
    /// <summary>
    /// Round number mapped to the session and sequence of the frame that last reset that round.
    /// WriteEconomy rejects updates older than this, and CloseRecording clears it.
    /// </summary>
    private readonly Dictionary<int, (Guid Session, long Sequence)> roundVersions = [];

    public MatchRecordingDatabase(string path)
    {
        connection = Open(path, false);
        try
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA user_version";
                var version = Convert.ToInt32(command.ExecuteScalar());
                // Only versions 0 through 5 are accepted. Any other value throws, and the catch
                // below disposes the connection.
                if (version is < 0 or > 5) throw new InvalidDataException("Unknown match recording database version.");
                // Backups are taken before any schema change runs. Versions 1–3 get a "compact"
                // backup and version 4 an "economy" backup.
                if (version is >= 1 and <= 3) RecordingArchiveUpgrade.Backup(connection, path, "compact");
                if (version == 4) RecordingArchiveUpgrade.Backup(connection, path, "economy");
                // auto_vacuum only takes effect on an empty database. Existing files get it
                // through the VACUUM further down.
                if (version == 0) Execute("PRAGMA auto_vacuum=INCREMENTAL");
                // Every statement is idempotent. Because no recording is open while the
                // constructor runs, any row still marked 'recording' here is left over and gets
                // downgraded.
                Execute("""
                    PRAGMA journal_mode=WAL;
                    PRAGMA synchronous=FULL;
                    CREATE TABLE IF NOT EXISTS recordings (
                        id TEXT PRIMARY KEY, workspace TEXT NOT NULL, match_id TEXT, match_name TEXT, map TEXT NOT NULL,
                        started_at TEXT NOT NULL, updated_at TEXT NOT NULL, status TEXT NOT NULL, latest_json TEXT NOT NULL);
                    CREATE INDEX IF NOT EXISTS recording_workspace ON recordings(workspace, started_at);
                    CREATE TABLE IF NOT EXISTS segments (
                        id TEXT PRIMARY KEY, recording_id TEXT NOT NULL, started_at TEXT NOT NULL, reason TEXT NOT NULL);
                    CREATE TABLE IF NOT EXISTS observations (
                        id INTEGER PRIMARY KEY, recording_id TEXT NOT NULL, segment_id TEXT NOT NULL,
                        source_sequence INTEGER NOT NULL, received_at TEXT NOT NULL, source_timestamp REAL, payload_json TEXT NOT NULL);
                    CREATE TABLE IF NOT EXISTS rounds (
                        recording_id TEXT NOT NULL, number INTEGER NOT NULL, attempt INTEGER NOT NULL,
                        status TEXT NOT NULL, statistics_json TEXT NOT NULL, PRIMARY KEY(recording_id, number, attempt));
                    CREATE TABLE IF NOT EXISTS checkpoints (
                        recording_id TEXT NOT NULL, number INTEGER NOT NULL, attempt INTEGER NOT NULL, kind TEXT NOT NULL,
                        received_at TEXT NOT NULL, source_timestamp REAL, payload_json TEXT NOT NULL,
                        PRIMARY KEY(recording_id, number, attempt, kind));
                    CREATE TABLE IF NOT EXISTS gaps (
                        id INTEGER PRIMARY KEY, recording_id TEXT NOT NULL, at TEXT NOT NULL, reason TEXT NOT NULL);
                    UPDATE recordings SET status='interrupted' WHERE status='recording';
                    UPDATE rounds SET status='incomplete' WHERE status='recording';
                    """);
                // Versions 1–2 go through the archive upgrade. Versions 0 and 3 get the indexes
                // and economy table, and version 4 only the economy table. Every path ends at
                // user_version 5, and version 5 needs nothing.
                if (version is >= 1 and <= 2)
                    RecordingArchiveUpgrade.Run(this);
                else if (version < 4)
                {
                    using var transaction = connection.BeginTransaction();
                    CompleteStorageUpgrade();
                    transaction.Commit();
                }
                else if (version == 4) using (var transaction = connection.BeginTransaction()) { CompleteEconomyUpgrade(); transaction.Commit(); }
                // Compaction runs after a 1–3 upgrade or when NeedsVacuum finds enough free pages.
                // The TRUNCATE checkpoint's first column is nonzero when another reader blocks it,
                // and that aborts the open.
                if (version is >= 1 and <= 3 || NeedsVacuum())
                {
                    Execute("PRAGMA auto_vacuum=INCREMENTAL; VACUUM");
                    using var checkpoint = connection.CreateCommand();
                    checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                    using var result = checkpoint.ExecuteReader();
                    if (result.Read() && result.GetInt32(0) != 0)
                        throw new IOException("Recording compaction is waiting for an active database reader.");
                }
            }
        }
        catch
        {
            // Disposing here stops a failed open from keeping the file handle, and the rethrow
            // keeps the original exception.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Pooling is off, so disposing a connection really closes the file. DefaultTimeout makes
    /// commands wait up to 3 seconds. Readers use ReadOnly, so they never create the file or change
    /// it.
    /// </summary>
    private static SqliteConnection Open(string path, bool readOnly)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Pooling = false, DefaultTimeout = 3
        }.ToString());
        try
        {
            connection.Open();
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Null parameter values become DBNull, which stores SQL NULL for optional columns such as
    /// match_id or source_timestamp. One call may hold several statements.
    /// </summary>
    private void Execute(string sql, params (string Name, object? Value)[] values)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var value in values) command.Parameters.AddWithValue(value.Name, value.Value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Deletes every observation row. It then adds unique indexes allowing at most one recording
    /// per workspace, match and map when match_id is set, and one rounds row per recording and
    /// number. The economy step also sets user_version.
    /// </summary>
    internal void CompleteStorageUpgrade()
    {
        Execute("""
            DELETE FROM observations;
            CREATE UNIQUE INDEX IF NOT EXISTS recording_match_map ON recordings(workspace,match_id,map) WHERE match_id IS NOT NULL;
            CREATE UNIQUE INDEX IF NOT EXISTS recording_round ON rounds(recording_id,number);
            """);
        CompleteEconomyUpgrade();
    }
    /// <summary>
    /// Callers run this inside their transaction, so the table and the user_version bump commit
    /// together.
    /// </summary>
    private void CompleteEconomyUpgrade()
    {
        Execute("""
            CREATE TABLE IF NOT EXISTS economy (
                recording_id TEXT NOT NULL, number INTEGER NOT NULL, payload_json TEXT NOT NULL,
                PRIMARY KEY(recording_id,number));
            PRAGMA user_version=5;
            """);
    }

    /// <summary>
    /// Example: 300 free pages of 1000 gives 300 &gt; 256 and 1200 &gt; 1000, so vacuum. 300 free
    /// of 1300 gives 1200 ≤ 1300, so no vacuum.
    /// </summary>
    private bool NeedsVacuum()
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA freelist_count";
        var free = Convert.ToInt64(command.ExecuteScalar());
        command.CommandText = "PRAGMA page_count";
        return free > 256 && free * 4 > Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// UTC round-trip text has one fixed shape, so the text comparisons in List ordering and
    /// WriteEconomy's updated_at check follow time order.
    /// </summary>
    private static string At(DateTimeOffset time) => time.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns true only when the frame was committed. Frames that are ignored, and frames that
    /// close the recording, return false.
    /// </summary>
    public bool Write(RecordingFrame frame)
    {
        var game = frame.Game;
        // The session id is part of the key only when there is no match id. Frames without a match
        // id therefore start a new recording whenever the session changes.
        var key = JsonSerializer.Serialize(new { frame.Workspace, frame.MatchId, game.Map, Session = string.IsNullOrEmpty(frame.MatchId) ? (Guid?)frame.SessionId : null });
        // Only Live or GameOver frames with a positive round and a map are stored. Anything else
        // closes the open recording as interrupted.
        if (game.Phase is not (MatchPhase.Live or MatchPhase.GameOver) || game.Round <= 0 || game.Map.Length == 0)
        {
            CloseRecording("interrupted", frame.DroppedFrames);
            return false;
        }
        var payload = JsonSerializer.Serialize(game, Json);
        // Identical frames are dropped. On the first frame previous is null, so the DroppedFrames
        // comparison fails and the frame is written.
        if (context == key && previousPayload == payload && !frame.Interrupted && previous?.DroppedFrames == frame.DroppedFrames
            && previous.SessionId == frame.SessionId && !frame.StartsRound) return false;
        // All rows for one frame commit together. The in-memory fields at the end are assigned
        // only after Commit.
        using var transaction = connection.BeginTransaction();
        var created = false;
        // A new key closes the old recording. With a match id, the stored row for the same
        // workspace, match and map is reused. Otherwise a fresh 32-hex-digit id is created.
        if (recording == null || context != key)
        {
            CloseRecording("interrupted", frame.DroppedFrames);
            var existing = string.IsNullOrEmpty(frame.MatchId) ? null : FindMap(frame.Workspace, frame.MatchId, game.Map);
            recording = existing?.Id ?? Guid.NewGuid().ToString("N");
            created = true;
            if (existing == null)
            {
                Execute("INSERT INTO recordings VALUES ($id,$workspace,$match,$name,$map,$at,$at,'recording',$json)",
                    ("$id", recording), ("$workspace", frame.Workspace), ("$match", frame.MatchId), ("$name", frame.MatchName),
                    ("$map", game.Map), ("$at", At(frame.ReceivedAt)), ("$json", payload));
                NewSegment(frame, "start");
                // A gap is recorded unless the recording begins during freeze time of round 1.
                if (!game.Freeze || game.Round != 1) Gap(frame, "late-start");
            }
            else
            {
                // Seeding participants from the stored snapshot keeps players from earlier in the
                // match who are absent now.
                foreach (var player in existing.Latest.Players) participants[player.SteamId] = player;
                NewSegment(frame, "automatic-resume");
                if (!game.Freeze) Gap(frame, "source-gap");
            }
        }
        // A new session under the same key opens a resume segment. After a new recording, previous
        // is null, so this adds no second segment.
        var resume = previous is { } previousFrame && previousFrame.SessionId != frame.SessionId;
        if (resume) NewSegment(frame, "automatic-resume");
        // An interrupted frame or a higher drop count opens a gap segment. The interruption reason
        // wins when both apply.
        if (frame.Interrupted || frame.DroppedFrames > observedDropped)
        {
            NewSegment(frame, "gap");
            Gap(frame, frame.Interrupted ? "source-gap" : "writer-overflow");
        }
        // Leaving a round marks it ended only when the round advanced by one and both score pairs
        // are non-negative and fit. Example: prior round 5 at 3–1 (sum 4 = 5−1), now round 6 at
        // 3–2 (sum 5): ended. Sums are taken as long.
        if (previous is { } prior && prior.Game.Round != game.Round)
        {
            var ended = game.Round == prior.Game.Round + 1 &&
                prior.Game.CtScore is >= 0 and var priorCt && prior.Game.TScore is >= 0 and var priorT &&
                game.CtScore is >= 0 and var ct && game.TScore is >= 0 and var t &&
                (long)priorCt + priorT == prior.Game.Round - 1 && (long)ct + t == prior.Game.Round;
            Execute("UPDATE rounds SET status=$status WHERE recording_id=$id AND number=$n AND status='recording'",
                ("$id", recording), ("$n", prior.Game.Round), ("$status", ended ? "ended" : "incomplete"));
            // Example: round 5 followed by round 8 records rounds-missing.
            if (game.Round > prior.Game.Round + 1) Gap(frame, "rounds-missing");
        }
        // A reset happens when the recording is new or reused, on a session change, on
        // StartsRound, on a round change, or when leaving the Over phase before game over. It
        // wipes this round's stored rows and records the frame that starts its new version.
        var resetRound = created || resume || frame.StartsRound
            || previous?.Game.Round != game.Round
            || previous.Game.RoundPhase == RoundPhase.Over && game.RoundPhase != RoundPhase.Over && game.Phase != MatchPhase.GameOver;
        if (resetRound)
        {
            Execute("DELETE FROM rounds WHERE recording_id=$id AND number=$n", ("$id", recording), ("$n", game.Round));
            Execute("DELETE FROM checkpoints WHERE recording_id=$id AND number=$n", ("$id", recording), ("$n", game.Round));
            Execute("DELETE FROM economy WHERE recording_id=$id AND number=$n", ("$id", recording), ("$n", game.Round));
            roundVersions[game.Round] = (frame.SessionId, frame.Sequence);
        }
        // Outside a reset, cash flow is carried from the previous frame. Outside freeze time it is
        // kept unchanged.
        var cash = resetRound ? null : previous?.Game.FreezeCash;
        // During freeze time each player's total is accumulated. delta is previous money minus
        // current money. Example: 4000 then 2700 adds 1300 to decrease and 1 to changes. Players
        // missing from this frame drop out, and duplicate SteamIds make SingleOrDefault throw.
        if (game.Freeze && game.Phase != MatchPhase.GameOver)
            cash = [.. game.Players.Select(p =>
            {
                var current = cash?.SingleOrDefault(c => c.SteamId == p.SteamId);
                var before = !resetRound && previous?.Game.Freeze == true
                    ? previous.Game.Players.SingleOrDefault(c => c.SteamId == p.SteamId)?.Money : null;
                var delta = before is >= 0 && p.Money is >= 0 ? before.Value - p.Money.Value : 0;
                var id = p.SteamId;
                var decrease = (current?.Decrease ?? 0) + Math.Max(0, delta);
                var increase = (current?.Increase ?? 0) + Math.Max(0, -delta);
                var changes = (current?.Changes ?? 0) + (delta != 0 ? 1 : 0);
                // A gap is flagged when the carried entry had one, current money is unknown, an
                // entry exists without a previous freeze value, or frames were lost.
                var gap = current?.HasGap == true || p.Money is not >= 0 || current is not null && before is null
                    || frame.Interrupted || frame.DroppedFrames > observedDropped;
                return new RecordingCashFlow(id, decrease, increase, changes, gap);
            })];
        game = game with { FreezeCash = cash };
        // Rebuilding the frame lets the checkpoints and previous carry the cash flow.
        frame = frame with { Game = game };
        var complete = game.Phase == MatchPhase.GameOver || (game.RoundPhase == RoundPhase.Over && game.RoundEndConfirmed);
        // attempt is always 1. The upsert keeps one row per round, replacing its status and
        // statistics.
        Execute("""
            INSERT INTO rounds VALUES ($id,$n,$a,$status,$json)
            ON CONFLICT(recording_id,number,attempt) DO UPDATE SET status=excluded.status,statistics_json=excluded.statistics_json
            """, ("$id", recording), ("$n", game.Round), ("$a", 1),
            ("$status", complete ? "ended" : "recording"),
            ("$json", JsonSerializer.Serialize(game.RoundStatistics, Json)));
        // Checkpoints that use IGNORE keep the first frame since the round's last reset. Those
        // that use REPLACE keep the latest, so freeze-last and round-end follow the newest frame.
        if (game.Freeze && !complete)
        {
            Checkpoint(frame, "freeze-start", false);
            Checkpoint(frame, "freeze-last", true);
        }
        else if (!complete && game.RoundPhase == RoundPhase.Live)
            Checkpoint(frame, "live-start", false);
        if (complete) Checkpoint(frame, "round-end", true);
        foreach (var player in game.Players) participants[player.SteamId] = player;
        // Reads every stored round's statistics, including the one just written, and groups them
        // per SteamId.
        var totals = new Dictionary<string, List<RoundPlayerStatistics>>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT statistics_json FROM rounds WHERE recording_id=$id";
            command.Parameters.AddWithValue("$id", recording);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                foreach (var player in JsonSerializer.Deserialize<RoundPlayerStatistics[]>(reader.GetString(0), Json)!)
                {
                    if (!totals.TryGetValue(player.SteamId, out var rounds)) totals[player.SteamId] = rounds = [];
                    rounds.Add(player);
                }
        }
        using var expectedCommand = connection.CreateCommand();
        expectedCommand.CommandText = "SELECT MAX(number) FROM rounds WHERE recording_id=$id AND number<>$n";
        expectedCommand.Parameters.AddWithValue("$id", recording);
        expectedCommand.Parameters.AddWithValue("$n", game.Round);
        var stored = expectedCommand.ExecuteScalar();
        // Rounds expected to have statistics. Example: live round 7 with rounds 1–6 stored gives
        // max(6, 6) = 6, and once round 7 completes it gives 7.
        var expected = Math.Max(game.Round - (complete ? 0 : 1), stored is DBNull or null ? 0 : Convert.ToInt32(stored));
        var currentIds = game.Players.Select(p => p.SteamId).ToHashSet(StringComparer.Ordinal);
        // Players are kept if they have stored statistics or are in this frame. Damage sums only
        // damage-complete rounds and kills only headshot-complete rounds. hasStatistics requires
        // every expected round to be fully reported, so 5 of 6 yields false.
        var availablePlayers = participants.Values.Where(p => totals.ContainsKey(p.SteamId) || currentIds.Contains(p.SteamId))
            .Select(player =>
            {
                var rounds = totals.GetValueOrDefault(player.SteamId) ?? [];
                var reportedRounds = rounds.Count(r => r.HeadshotsComplete && r.DamageComplete);
                var hasStatistics = reportedRounds > 0 && reportedRounds == expected;
                return player with
                {
                    Statistics = new RecordedPlayerStats(reportedRounds,
                        rounds.Where(r => r.DamageComplete).Sum(r => r.Damage.Value),
                        rounds.Where(r => r.HeadshotsComplete).Sum(r => r.Kills.Value),
                        rounds.Where(r => r.HeadshotsComplete).Sum(r => r.HeadshotKills.Value),
                        hasStatistics)
                    {
                        HeadshotRounds = rounds.Count(r => r.HeadshotsComplete),
                        DamageRounds = rounds.Count(r => r.DamageComplete)
                    }
                };
            }).ToImmutableArray();
        // latest_json stores this aggregated player list. The duplicate check still compares the
        // raw payload.
        game = game with { Players = availablePlayers };
        // A reused interrupted row returns to 'recording' here. GameOver turns it into
        // 'completed'.
        Execute("UPDATE recordings SET updated_at=$at, match_name=$name, status=$status,latest_json=$json WHERE id=$id",
            ("$id", recording), ("$at", At(frame.ReceivedAt)), ("$name", frame.MatchName),
            ("$status", game.Phase == MatchPhase.GameOver ? "completed" : "recording"),
            ("$json", JsonSerializer.Serialize(game, Json)));
        transaction.Commit();
        observedDropped = frame.DroppedFrames;
        context = key;
        previous = frame;
        previousPayload = payload;
        return true;
    }

    /// <summary>
    /// Accepts an update only for the open recording's session, workspace, match and map, for a
    /// round not ahead of the current one. Its sequence must fall between that round's reset frame
    /// and the last committed frame. Example: reset at 100, last frame 140: 120 is accepted, 90 and
    /// 150 are not.
    /// </summary>
    internal bool WriteEconomy(RecordingEconomyUpdate update)
    {
        if (recording is null || previous is not { } state || state.SessionId != update.GsiSession
            || state.Workspace != update.Workspace || state.MatchId != update.MatchId || state.Game.Map != update.Map
            || update.Round > state.Game.Round
            || !roundVersions.TryGetValue(update.Round, out var version) || version.Session != update.GsiSession
            || update.GsiSequence < version.Sequence || update.GsiSequence > state.Sequence) return false;
        using var transaction = connection.BeginTransaction();
        using var select = connection.CreateCommand();
        select.CommandText = "SELECT payload_json FROM economy WHERE recording_id=$id AND number=$n";
        select.Parameters.AddWithValue("$id", recording);
        select.Parameters.AddWithValue("$n", update.Round);
        var json = select.ExecuteScalar() as string;
        var old = json is null ? null : JsonSerializer.Deserialize<RecordingEconomyRound>(json, Json);
        var sameTimeline = old is not null && old.Source == update.Source && old.Timeline == update.Timeline && old.RoundToken == update.RoundToken;
        // Merging with the stored events drops repeats of (Source, Timeline, Id), keeping the
        // stored copy. The result is then sorted by arrival and id.
        var events = (old?.Events ?? ImmutableArray<RecordingEconomyEvent>.Empty).Concat(update.Events)
            .DistinctBy(e => (e.Source, e.Timeline, e.Id)).OrderBy(e => e.ReceivedAt).ThenBy(e => e.Id).ToArray();
        var allCombatEvents = (old?.CombatEvents ?? ImmutableArray<RecordingCombatEvent>.Empty)
            .Concat(update.CombatEvents ?? ImmutableArray<RecordingCombatEvent>.Empty)
            .DistinctBy(e => (e.Source, e.Timeline, e.Id)).OrderBy(e => e.ReceivedAt).ThenBy(e => e.Id).ToArray();
        // When more than 1024 combat events exist, deaths are kept first, then hurts, then others,
        // earliest first. The kept set is restored to arrival order.
        var combatEvents = ImmutableArray.ToImmutableArray(allCombatEvents.OrderBy(e => e.Kind == "death" ? 0 : e.Kind == "hurt" ? 1 : 2)
            .ThenBy(e => e.ReceivedAt).ThenBy(e => e.Id).Take(1024).OrderBy(e => e.ReceivedAt).ThenBy(e => e.Id));
        // StartObserved survives only on the same timeline. A gap is set by either side, a
        // timeline switch, or more than 512 events, of which only the first 512 are kept. Weapons
        // come from the update's phase, otherwise only from the same timeline.
        var round = new RecordingEconomyRound(update.Round, update.Source, update.Timeline, update.RoundToken,
            update.StartObserved && (old is null || sameTimeline && old.StartObserved),
            update.HasGap || old?.HasGap == true || old is not null && !sameTimeline || events.Length > 512,
            [.. events.Take(512)],
            update.Phase == "freeze" ? update.Weapons : sameTimeline ? old?.FreezeWeapons : null,
            update.Phase == "over" ? update.Weapons : sameTimeline ? old?.EndWeapons : null)
            { CombatEvents = old?.CombatEvents is null && update.CombatEvents is null ? null : combatEvents,
              CombatHasGap = old?.CombatEvents is null && update.CombatEvents is null ? null
                  : update.HasGap || old?.CombatHasGap == true || old is not null && !sameTimeline
                      || allCombatEvents.Length > 1024 };
        Execute("INSERT INTO economy VALUES ($id,$n,$json) ON CONFLICT(recording_id,number) DO UPDATE SET payload_json=excluded.payload_json",
            ("$id", recording), ("$n", update.Round), ("$json", JsonSerializer.Serialize(round, Json)));
        // updated_at only moves forward, compared as text.
        Execute("UPDATE recordings SET updated_at=$at WHERE id=$id AND updated_at<$at", ("$id", recording), ("$at", At(update.Weapons.ReceivedAt)));
        transaction.Commit();
        return true;
    }

    private void NewSegment(RecordingFrame frame, string reason)
    {
        segment = Guid.NewGuid().ToString("N");
        Execute("INSERT INTO segments VALUES ($segment,$id,$at,$reason)", ("$segment", segment), ("$id", recording), ("$at", At(frame.ReceivedAt)), ("$reason", reason));
    }

    private MatchRecordingInfo? FindMap(string workspace, string match, string map)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM recordings WHERE workspace=$workspace AND match_id=$match AND map=$map";
        command.Parameters.AddWithValue("$workspace", workspace);
        command.Parameters.AddWithValue("$match", match);
        command.Parameters.AddWithValue("$map", map);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Info(reader) : null;
    }

    private void Gap(RecordingFrame frame, string reason) => Execute("INSERT INTO gaps(recording_id,at,reason) VALUES ($id,$at,$reason)",
        ("$id", recording), ("$at", At(frame.ReceivedAt)), ("$reason", reason));

    /// <summary>
    /// For each recording, round, attempt and kind, OR IGNORE keeps the first row and OR REPLACE
    /// the newest.
    /// </summary>
    private void Checkpoint(RecordingFrame frame, string kind, bool replace) => Execute($"""
        INSERT {(replace ? "OR REPLACE" : "OR IGNORE")} INTO checkpoints VALUES ($id,$n,$a,$kind,$at,$source,$json)
        """, ("$id", recording), ("$n", frame.Game.Round), ("$a", 1), ("$kind", kind),
        ("$at", At(frame.ReceivedAt)), ("$source", frame.SourceTimestamp), ("$json", JsonSerializer.Serialize(frame.Game, Json)));

    /// <summary>
    /// roundVersions is cleared even with no recording open. A status is set only on a row still
    /// 'recording', so a completed match stays completed, and any round still open becomes
    /// incomplete.
    /// </summary>
    public void CloseRecording(string status, long droppedFrames = 0)
    {
        roundVersions.Clear();
        if (recording != null)
        {
            if (droppedFrames > observedDropped)
            {
                Execute("INSERT INTO gaps(recording_id,at,reason) VALUES ($id,$at,'writer-overflow')",
                    ("$id", recording), ("$at", At(DateTimeOffset.UtcNow)));
                observedDropped = droppedFrames;
            }
            Execute("UPDATE recordings SET status=$status WHERE id=$id AND status='recording'", ("$id", recording), ("$status", status));
            Execute("UPDATE rounds SET status='incomplete' WHERE recording_id=$id AND status='recording'", ("$id", recording));
        }
        recording = context = previousPayload = null; segment = null; previous = null; participants.Clear();
    }

    /// <summary>
    /// Reads columns by position, so SELECT * must return the recordings table's column order.
    /// </summary>
    private static MatchRecordingInfo Info(SqliteDataReader reader) => new(reader.GetString(0), reader.GetString(1),
        reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetString(4),
        DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture), DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture),
        reader.GetString(7), JsonSerializer.Deserialize<RecordingGame>(reader.GetString(8), Json)!);

    /// <summary>
    /// Newest 100 recordings of the workspace, ordered by started_at text.
    /// </summary>
    public static IReadOnlyList<MatchRecordingInfo> List(string path, string workspace)
    {
        using var connection = Open(path, true);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM recordings WHERE workspace=$workspace ORDER BY started_at DESC LIMIT 100";
        command.Parameters.AddWithValue("$workspace", workspace);
        using var reader = command.ExecuteReader();
        var result = new List<MatchRecordingInfo>();
        while (reader.Read()) result.Add(Info(reader));
        return result;
    }

    public static MatchRecordingDetail? Read(string path, string id, string workspace)
    {
        using var connection = Open(path, true);
        return Read(connection, id, workspace, allowRepair: true);
    }

    internal static MatchRecordingDetail? ReadMap(string path, string workspace, string match, string map)
    {
        using var connection = Open(path, true);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id FROM recordings WHERE workspace=$workspace AND match_id=$match AND map=$map";
        command.Parameters.AddWithValue("$workspace", workspace);
        command.Parameters.AddWithValue("$match", match);
        command.Parameters.AddWithValue("$map", map);
        return command.ExecuteScalar() is string id ? Read(connection, id, workspace, allowRepair: true) : null;
    }

    /// <summary>
    /// Uses the writer's connection and skips the observation repair.
    /// </summary>
    internal MatchRecordingDetail? ReadCurrent(string id, string workspace)
        => Read(connection, id, workspace, allowRepair: false);
    internal string? CurrentRecordingId => recording;
    /// <summary>
    /// Null when nothing is open or the match has no id.
    /// </summary>
    internal RecordingKey? CurrentKey => recording is not null && previous?.MatchId is { } match
        ? new RecordingKey(previous.Workspace, match, previous.Game.Map) : null;
    internal SqliteConnection Connection => connection;
    /// <summary>
    /// The unique match and map index keeps the dictionary keys distinct. Each id was just read, so
    /// ReadCurrent finds it.
    /// </summary>
    internal ImmutableDictionary<RecordingKey, ImmutableArray<RecordingRound>> LoadHistories()
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,workspace,match_id,map FROM recordings WHERE match_id IS NOT NULL";
        var entries = new List<(string Id, RecordingKey Key)>();
        using (var reader = command.ExecuteReader())
            while (reader.Read()) entries.Add((reader.GetString(0), new RecordingKey(reader.GetString(1), reader.GetString(2), reader.GetString(3))));
        return entries.ToImmutableDictionary(item => item.Key, item => ImmutableArray.ToImmutableArray(ReadCurrent(item.Id, item.Key.Workspace)!.Rounds));
    }
    /// <summary>
    /// A deferred transaction makes all these reads see one snapshot. A mismatched workspace
    /// returns null.
    /// </summary>
    private static MatchRecordingDetail? Read(SqliteConnection connection, string id, string workspace, bool allowRepair)
    {
        using var transaction = connection.BeginTransaction(true);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT * FROM recordings WHERE id=$id AND workspace=$workspace";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$workspace", workspace);
            MatchRecordingInfo info;
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) return null;
                info = Info(reader);
            }
            command.CommandText = "SELECT number,attempt,status,statistics_json FROM rounds WHERE recording_id=$id ORDER BY number,attempt";
            var rounds = new List<RecordingRound>();
            using (var rows = command.ExecuteReader()) while (rows.Read()) rounds.Add(new(rows.GetInt32(0), rows.GetInt32(1), rows.GetString(2),
                JsonSerializer.Deserialize<ImmutableArray<RoundPlayerStatistics>>(rows.GetString(3), Json)!));
            command.CommandText = "SELECT number,attempt,kind,received_at,source_timestamp,payload_json FROM checkpoints WHERE recording_id=$id ORDER BY number,attempt,received_at";
            var checkpoints = new List<RecordingCheckpoint>();
            using (var rows = command.ExecuteReader()) while (rows.Read()) checkpoints.Add(new(rows.GetInt32(0), rows.GetInt32(1), rows.GetString(2),
                DateTimeOffset.Parse(rows.GetString(3), CultureInfo.InvariantCulture), rows.IsDBNull(4) ? null : rows.GetDouble(4),
                JsonSerializer.Deserialize<RecordingGame>(rows.GetString(5), Json)!));
            command.CommandText = "SELECT at,reason FROM gaps WHERE recording_id=$id ORDER BY id";
            var gaps = new List<RecordingGap>();
            using (var rows = command.ExecuteReader()) while (rows.Read()) gaps.Add(new(DateTimeOffset.Parse(rows.GetString(0), CultureInfo.InvariantCulture), rows.GetString(1)));
            List<RecordingObservation>? observations = null;
            if (allowRepair)
            {
                // If any observation for this recording lacks that text, all of them are loaded
                // and passed with the detail to LegacyRoundRepair.Repair.
                command.CommandText = "SELECT 1 FROM observations WHERE recording_id=$id AND instr(payload_json,'\"roundNumberFormat\":2')=0 LIMIT 1";
                if (command.ExecuteScalar() is not null)
                {
                    observations = [];
                    command.CommandText = "SELECT source_sequence,received_at,source_timestamp,payload_json FROM observations WHERE recording_id=$id ORDER BY id";
                    using var rows = command.ExecuteReader();
                    while (rows.Read()) observations.Add(new(rows.GetInt64(0), DateTimeOffset.Parse(rows.GetString(1), CultureInfo.InvariantCulture),
                        rows.IsDBNull(2) ? null : rows.GetDouble(2), JsonSerializer.Deserialize<RecordingGame>(rows.GetString(3), Json)!));
                }
            }
            // Reads never create tables. A missing economy table, or one with no rows for this id,
            // leaves Economy null.
            command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='economy'";
            List<RecordingEconomyRound>? economy = null;
            if (command.ExecuteScalar() is not null)
            {
                command.CommandText = "SELECT payload_json FROM economy WHERE recording_id=$id ORDER BY number";
                using var rows = command.ExecuteReader();
                while (rows.Read()) (economy ??= []).Add(JsonSerializer.Deserialize<RecordingEconomyRound>(rows.GetString(0), Json)!);
            }
            transaction.Commit();
            var detail = new MatchRecordingDetail(info, rounds, checkpoints, gaps) { Economy = economy };
            return observations is null ? detail : LegacyRoundRepair.Repair(detail, observations);
        }
    }

    public void Dispose() => connection.Dispose();
}
