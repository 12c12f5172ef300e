/*
 * Upgrades the local recording storage in two separate steps. Backup copies the live SQLite
 * database into a timestamped snapshot file and gzips that snapshot into a temporary file. It then
 * checks that the decompressed bytes hash the same as the snapshot before renaming the archive
 * into place. Run merges the recordings that belong to one match: it replays their observations in
 * stored row order into an in-memory database through LegacyRoundRepair, and adds the merged gaps,
 * the earliest start and the latest status. It then swaps the group's old rows for the rebuilt
 * ones under the first recording's id. All of Run's merging happens in one transaction, which also
 * marks the storage upgrade complete.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DORVIDEX.Local.Recordings;

/// <summary>Local migration of the recording storage, with a verified compressed backup.</summary>
internal static class RecordingArchiveUpgrade
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static void Backup(SqliteConnection source, string path, string reason = "compact")
    {
        // An in-memory database has no file beside which a backup could be written.
        if (path == ":memory:") return;
        // For reason "compact", the result is path + ".before-compact-<UTC timestamp with
        // ticks>.sqlite", and the final archive adds ".gz".
        var sqliteBackup = path + ".before-" + reason + "-" +
            DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffffZ", CultureInfo.InvariantCulture) + ".sqlite";
        var gzipBackup = sqliteBackup + ".gz";
        var temporaryGzip = gzipBackup + ".tmp";
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = sqliteBackup,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };
        // Pooling is off so that disposing the connection really closes the snapshot file before
        // it is read, hashed and deleted.
        using (var destination = new SqliteConnection(builder.ToString()))
        {
            // Copy the complete SQLite state into one snapshot first, then compress
            // that snapshot.
            destination.Open();
            source.BackupDatabase(destination);
        }
        try
        {
            byte[] expected;
            using (var input = File.OpenRead(sqliteBackup))
            {
                // The hash is taken from the uncompressed snapshot, and the stream is then rewound
                // so the same bytes are compressed.
                expected = SHA256.HashData(input);
                input.Position = 0;
                // CreateNew throws if a temporary file with this name already exists.
                using (var output = new FileStream(temporaryGzip, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    // Disposing the gzip stream writes its trailer into the still-open output.
                    // Flush(true) then pushes everything to disk before verification reads it
                    // back.
                    using (var gzip = new GZipStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
                        input.CopyTo(gzip);
                    output.Flush(true);
                }
            }
            // Verify the exact compressed file before it becomes the backup.
            // An interrupted backup remains only a temporary file.
            using (var compressed = File.OpenRead(temporaryGzip))
            using (var gzip = new GZipStream(compressed, CompressionMode.Decompress))
                if (!CryptographicOperations.FixedTimeEquals(expected, SHA256.HashData(gzip)))
                    throw new InvalidDataException("Recording backup verification failed.");
            // The archive gets its final name only after verification passes. If verification
            // fails, the uncompressed snapshot stays on disk.
            File.Move(temporaryGzip, gzipBackup);
            File.Delete(sqliteBackup);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // what a failed or interrupted step left behind.
            if (File.Exists(temporaryGzip)) File.Delete(temporaryGzip);
        }
    }

    internal static void Run(MatchRecordingDatabase database)
    {
        var connection = database.Connection;
        using var list = connection.CreateCommand();
        list.CommandText = "SELECT id,workspace FROM recordings ORDER BY started_at,rowid";
        var ids = new List<(string Id, string Workspace)>();
        // All recording ids are read and the reader is closed before the current details are
        // loaded, because those loads issue further commands.
        using (var reader = list.ExecuteReader()) while (reader.Read()) ids.Add((reader.GetString(0), reader.GetString(1)));
        var current = ids.Select(item => database.ReadCurrent(item.Id, item.Workspace)).ToArray();
        using var transaction = connection.BeginTransaction();
        list.Transaction = transaction;
        // The last key part is the recording id only when MatchId is null. Two recordings with
        // match "m1" in the same workspace and map become one group, while two recordings without
        // a match id stay in separate groups.
        foreach (var group in current.GroupBy(item => (item.Info.Workspace, item.Info.MatchId,
            item.Info.Map, item.Info.MatchId is null ? item.Info.Id : null)))
        {
            var observations = new List<(MatchRecordingDetail Detail, RecordingObservation Value)>();
            foreach (var detail in group)
            {
                list.CommandText = "SELECT id,source_sequence,received_at,source_timestamp,payload_json FROM observations WHERE recording_id=$id ORDER BY id";
                // The list command is reused, so its parameters are cleared before each
                // recording's query.
                list.Parameters.Clear(); list.Parameters.AddWithValue("$id", detail.Info.Id);
                using var reader = list.ExecuteReader();
                while (reader.Read())
                {
                    // Order keeps the observation's row id, so the replay follows insertion order
                    // across all recordings of the group.
                    observations.Add((detail, new RecordingObservation(reader.GetInt64(1),
                        DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                        reader.IsDBNull(3) ? null : reader.GetDouble(3),
                        JsonSerializer.Deserialize<RecordingGame>(reader.GetString(4), Json)!)
                    { Order = reader.GetInt64(0) }));
                }
            }
            // A group without observations is skipped entirely, and its old rows are neither
            // deleted nor rewritten.
            if (observations.Count == 0) continue;
            using var clone = new MatchRecordingDatabase(":memory:");
            LegacyRoundRepair.Replay(clone, observations.OrderBy(item => item.Value.Order));
            // This id exists only in the clone; when rows are copied back, it is replaced by the
            // first recording's id.
            var id = clone.CurrentRecordingId!;
            var first = group.First().Info;
            // The recording that owns the highest-ordered observation supplies the final status.
            var last = observations.MaxBy(item => item.Value.Order).Detail.Info;
            // Close the replay copy with the latest status before merging gaps.
            clone.CloseRecording(last.Status, 0);
            // Distinct removes gaps repeated across recordings, and the NOT EXISTS guard skips
            // gaps that the replay already stored.
            foreach (var gap in group.SelectMany(item => item.Gaps).Distinct())
            {
                using var insert = clone.Connection.CreateCommand();
                insert.CommandText = "INSERT INTO gaps(recording_id,at,reason) SELECT $id,$at,$reason WHERE NOT EXISTS (SELECT 1 FROM gaps WHERE recording_id=$id AND at=$at AND reason=$reason)";
                insert.Parameters.AddWithValue("$id", id); insert.Parameters.AddWithValue("$at", gap.At.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
                insert.Parameters.AddWithValue("$reason", gap.Reason); insert.ExecuteNonQuery();
            }
            using (var update = clone.Connection.CreateCommand())
            {
                // The group is in started_at order, so first carries the earliest start time.
                update.CommandText = "UPDATE recordings SET started_at=$at,status=$status";
                update.Parameters.AddWithValue("$at", first.StartedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
                update.Parameters.AddWithValue("$status", last.Status);
                update.ExecuteNonQuery();
            }
            // Child rows are deleted before each recordings row.
            foreach (var detail in group)
                // Delete the old rows from current storage; the complete replacement
                // is already in `clone`.
                foreach (var table in new[] { "observations", "checkpoints", "rounds", "segments", "gaps", "recordings" })
                {
                    using var delete = connection.CreateCommand();
                    delete.CommandText = $"DELETE FROM {table} WHERE {(table == "recordings" ? "id" : "recording_id")}=$id";
                    delete.Parameters.AddWithValue("$id", detail.Info.Id); delete.ExecuteNonQuery();
                }
            // The recordings row is copied before its dependent tables.
            foreach (var table in new[] { "recordings", "segments", "observations", "rounds", "checkpoints", "gaps" })
            {
                using var read = clone.Connection.CreateCommand();
                read.CommandText = $"SELECT * FROM {table} WHERE {(table == "recordings" ? "id" : "recording_id")}=$id";
                read.Parameters.AddWithValue("$id", id);
                using var reader = read.ExecuteReader();
                while (reader.Read())
                {
                    using var insert = connection.CreateCommand();
                    // The insert is positional, so it depends on the clone and the main database
                    // having the same column order in each table.
                    insert.CommandText = $"INSERT INTO {table} VALUES ({string.Join(',', Enumerable.Range(0, reader.FieldCount).Select(i => "$p" + i))})";
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        object value = reader.GetValue(i);
                        // Every copied row is re-keyed to the earliest recording's id, which
                        // becomes the merged recording's id.
                        if (reader.GetName(i) == "recording_id" || (table == "recordings" && reader.GetName(i) == "id")) value = first.Id;
                        // The first column of observations and gaps is inserted as NULL instead of
                        // the clone's value, leaving that column for the main database to fill.
                        if ((i == 0 && (table == "observations" || table == "gaps"))) value = DBNull.Value;
                        insert.Parameters.AddWithValue("$p" + i, value);
                    }
                    insert.ExecuteNonQuery();
                }
            }
        }
        // The upgrade marker and all merges commit together; an exception before the commit rolls
        // back both when the transaction is disposed.
        database.CompleteStorageUpgrade();
        transaction.Commit();
    }
}
