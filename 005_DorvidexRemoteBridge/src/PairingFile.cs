using System.Text.Json;

namespace Dorvidex.RemoteBridge;

/// <summary>The fallback pairing file that a phone can import instead of scanning the QR code.</summary>
internal static class PairingFile
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static async Task WriteAsync(string path, Pairing pairing, bool overwrite)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(pairing, Json));
            File.Move(temporary, path, overwrite);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Deletes the file only while it still holds this token, so a file the user replaced stays;
    /// failures are ignored because this runs while a session shuts down.
    /// </summary>
    public static async Task RemoveIfOwnedAsync(string path, string token)
    {
        try
        {
            await using (var file = File.OpenRead(path))
            {
                using var json = await JsonDocument.ParseAsync(file);
                if (json.RootElement.GetProperty("token").GetString() != token) return;
            }
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or InvalidOperationException) { }
    }
}
