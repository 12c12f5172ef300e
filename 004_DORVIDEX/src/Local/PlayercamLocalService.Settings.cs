using System.Text.Json;

namespace DORVIDEX.Local;

public sealed partial class PlayercamLocalService {
    /// <summary>
    /// Reads playercam-playback.local.json of the workspace. A missing or unreadable file, or values
    /// outside what SetDelay and SetMemoryLimit accept, fall back to no delay and the default
    /// limit, so a damaged file never stops the service.
    /// </summary>
    static Settings ReadSettings(string directory) {
        Settings fallback = new(new(StringComparer.Ordinal), DefaultMemoryLimitBytes);
        string path = Path.Combine(directory, "playercam-playback.local.json");
        try {
            if (!File.Exists(path) || JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) is not { Delays: not null } settings) return fallback;
            return new(new(settings.Delays.Where(item => item.Value is >= 0 and <= 600), StringComparer.Ordinal),
                settings.MemoryLimitBytes is >= 1_048_576 and <= DefaultMemoryLimitBytes ? settings.MemoryLimitBytes : DefaultMemoryLimitBytes);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return fallback; }
    }
}
