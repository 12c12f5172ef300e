using System.Text.Json;

namespace Dorvidex.RemoteBridge;

/// <summary>
/// The local service's address and Stream Deck token, read from the connection.json it writes.
/// It is read again for each request, so a restarted service is picked up.
/// </summary>
internal sealed record LocalConnection(Uri BaseUrl, string Token)
{
    /// <summary>
    /// Only a loopback http address and a 64-hex token are accepted; anything else is an
    /// IOException, which the forwarders answer as unavailable.
    /// </summary>
    public static async Task<LocalConnection> ReadAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            await using var file = File.OpenRead(path);
            using var json = await JsonDocument.ParseAsync(file, cancellationToken: cancellationToken);
            var root = json.RootElement;
            if (Uri.TryCreate(root.GetProperty("baseUrl").GetString(), UriKind.Absolute, out var baseUrl) &&
                baseUrl.Scheme == Uri.UriSchemeHttp && baseUrl.IsLoopback &&
                root.GetProperty("token").GetString() is { Length: 64 } token && token.All(char.IsAsciiHexDigit))
                return new(baseUrl, token);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new IOException("Local connection unavailable.", exception);
        }
        throw new IOException("Local connection unavailable.");
    }
}
