/*
 * Loads and saves the preferences as indented JSON with web defaults (camelCase names,
 * case-insensitive reading) in one file; saving writes a uniquely named temporary file and moves
 * it over the target.
 */
using System.Text.Json;

namespace Dorvidex.RemoteBridge;

/// <summary>Reads and writes mobile-remote.json in the data folder.</summary>
public static class MobileRemotePreferencesStore
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>No file gives the defaults; an unreadable or invalid one throws.</summary>
    public static MobileRemotePreferences Load(string directory)
    {
        var path = Path.Combine(directory, "mobile-remote.json");
        if (!File.Exists(path)) return new();
        // A JSON null literal throws InvalidDataException, malformed JSON throws JsonException,
        // and Validate checks the values.
        var preferences = JsonSerializer.Deserialize<MobileRemotePreferences>(File.ReadAllBytes(path), Json) ??
            throw new InvalidDataException("Invalid mobile remote preferences.");
        preferences.Validate();
        return preferences;
    }

    public static void Save(string directory, MobileRemotePreferences preferences)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "mobile-remote.json");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(preferences, Json));
            // The target is only ever replaced by a fully written file; the finally deletes the
            // temporary file when the write or the move fails.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
