/*
 * Loads or creates the port and two random tokens for reaching the local server, kept as
 * connection.json in a directory. A first run in the default directory copies an existing legacy
 * file instead of generating tokens. New files go to a unique temp file that is then moved into
 * place, so when callers race, the loser reloads the winner's file and all end up with the same
 * tokens. GsiConfig renders a text config whose uri points at this server's gsi path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace DORVIDEX.Live.Client;

public sealed partial record LocalSettings(int Port, string GsiToken, string HudToken)
{
    public string BaseUrl => $"http://127.0.0.1:{Port}/";
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dorvidex", "local");
    public static string LegacyDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORVIDEX", "Local");

    public static LocalSettings LoadOrCreate(string directory, int port = 5085, string? migrateFromDirectory = null)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "connection.json");
        if (File.Exists(path))
        {
            var loaded = JsonSerializer.Deserialize<LocalSettings>(ReadSettings(path)) ??
                         throw new InvalidDataException("Invalid local connection settings.");
            // Stored files are checked too: port must be 1024–65535 and HudToken at least 32
            // characters. Generated tokens are 32 random bytes, which is 64 hex characters.
            if (loaded.Port is < 1024 or > 65535 || loaded.HudToken is null || loaded.HudToken.Length < 32)
                throw new InvalidDataException("Invalid local connection settings.");
            return loaded;
        }

        if (port is < 1024 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        // Migration is implied only when the caller names no source and the target resolves to
        // DefaultDirectory, compared case-insensitively.
        if (migrateFromDirectory is null
            && Path.GetFullPath(directory).Equals(Path.GetFullPath(DefaultDirectory), StringComparison.OrdinalIgnoreCase))
            migrateFromDirectory = LegacyDirectory;
        // The recursive call loads and validates the legacy file and leaves it in place; its
        // content is then written to the new path.
        var value = migrateFromDirectory is not null
                    && File.Exists(Path.Combine(migrateFromDirectory, "connection.json"))
            ? LoadOrCreate(migrateFromDirectory, port)
            : new LocalSettings(port,
                Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value));
            try
            {
                // Move without overwrite throws if another caller created the file meanwhile, and
                // that case reloads the existing file.
                File.Move(temp, path);
            }
            catch (IOException) when (File.Exists(path))
            {
                return LoadOrCreate(directory, port);
            }
            return value;
        }
        finally
        {
            // Removes the temp file whenever the move did not happen, including after a failed
            // write or move.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    private static string ReadSettings(string path) => File.ReadAllText(path);

    public string GsiConfig => string.Join("\r\n",
        "\"DORVIDEX Local\"",
        "{",
        "    \"uri\" \"" + BaseUrl + "gsi\"",
        "    \"timeout\" \"5.0\"",
        "    \"buffer\" \"0.0\"",
        "    \"throttle\" \"0.05\"",
        "    \"heartbeat\" \"5.0\"",
        "    \"data\"",
        "    {",
        "        \"provider\" \"1\"",
        "        \"map\" \"1\"",
        "        \"round\" \"1\"",
        "        \"player_id\" \"1\"",
        "        \"player_state\" \"1\"",
        "        \"allplayers_id\" \"1\"",
        "        \"allplayers_state\" \"1\"",
        "        \"tournamentdraft\" \"1\"",
        "        \"map_round_wins\" \"1\"",
        "        \"player_weapons\" \"1\"",
        "        \"player_match_stats\" \"1\"",
        "        \"player_position\" \"1\"",
        "        \"phase_countdowns\" \"1\"",
        "        \"allplayers_match_stats\" \"1\"",
        "        \"allplayers_weapons\" \"1\"",
        "        \"allplayers_position\" \"1\"",
        "        \"allgrenades\" \"1\"",
        "        \"bomb\" \"1\"",
        "    }",
        "}");
}
