/*
 * Keeps a bounded, newest-first history of camera decision messages. Record drops anything that is
 * not a camera instruction and rewrites the rest as indented JSON with credential-like keys and
 * given tokens masked. It reparses that redacted text to get the type and sequence, then appends
 * the entry under the lock and drops the oldest entry once there are 50. Changed fires after each
 * append, and Snapshot and BeginConnection use the same locked state.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ralrolia.Hud;

/// <summary>
/// The most recent camera decisions, kept in memory with credentials redacted.
/// </summary>
public sealed class RalroliaResponseTrace
{
    public const int Capacity = 50;

    private readonly object gate = new();
    private readonly Queue<RalroliaResponse> entries = new(Capacity);
    private long nextId;
    private int nextConnection;

    public event Action? Changed;
    /// <summary>
    /// The queue holds the oldest entry at its head, so it is reversed here to return newest first.
    /// </summary>
    public RalroliaResponse[] Snapshot() { lock (gate) return [.. entries.Reverse()]; }
    /// <summary>
    /// Hands out connection numbers 1, 2, 3 and so on; Record's connection stays 0 when a caller
    /// gives none.
    /// </summary>
    internal int BeginConnection() { lock (gate) return ++nextConnection; }

    public void Record(JsonElement message, int connection = 0, params string?[] accessTokens)
    {
        // Every non-empty supplied token is replaced verbatim, then any Bearer value: "Bearer
        // abc.def" becomes "Bearer [redacted]", with the value ending at whitespace, a quote or an
        // angle bracket.
        string Redact(string value)
        {
            foreach (var token in accessTokens)
                if (!string.IsNullOrEmpty(token)) value = value.Replace(token, "[redacted]", StringComparison.Ordinal);
            return Regex.Replace(value, @"\bBearer\s+[^\s""'<>]+", "Bearer [redacted]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        void Write(Utf8JsonWriter writer, JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject();
                    foreach (var property in value.EnumerateObject())
                    {
                        writer.WritePropertyName(Redact(property.Name));
                        // With underscores and hyphens removed, "access_token" and "api-key"
                        // compare as "accesstoken" and "apikey". Token, secret, password,
                        // credential and cookie match anywhere in the name, while auth,
                        // authorization, apiKey and privateKey must match the whole name; case is
                        // ignored.
                        var key = property.Name.Replace("_", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal);
                        if (key.Contains("token", StringComparison.OrdinalIgnoreCase)
                            || key.Contains("secret", StringComparison.OrdinalIgnoreCase)
                            || key.Contains("password", StringComparison.OrdinalIgnoreCase)
                            || key.Contains("credential", StringComparison.OrdinalIgnoreCase)
                            || key.Equals("auth", StringComparison.OrdinalIgnoreCase)
                            || key.Equals("authorization", StringComparison.OrdinalIgnoreCase)
                            || key.Contains("cookie", StringComparison.OrdinalIgnoreCase)
                            || key.Equals("apiKey", StringComparison.OrdinalIgnoreCase)
                            || key.Equals("privateKey", StringComparison.OrdinalIgnoreCase))
                            writer.WriteStringValue("[redacted]");
                        else Write(writer, property.Value);
                    }
                    writer.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    foreach (var item in value.EnumerateArray()) Write(writer, item);
                    writer.WriteEndArray();
                    break;
                case JsonValueKind.String:
                    // String values at any depth are scrubbed even under keys that are not
                    // sensitive.
                    writer.WriteStringValue(Redact(value.GetString()!));
                    break;
                default:
                    value.WriteTo(writer);
                    break;
            }
        }

        // Filtering comes first, so non-instructions are never serialized or stored.
        if (!IsCameraInstruction(message)) return;
        var now = DateTimeOffset.UtcNow;
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            Write(writer, message);
        var payload = System.Text.Encoding.UTF8.GetString(stream.ToArray());
        // The redacted text is reparsed so kind and sequence describe exactly what is stored; seq
        // is kept only if it fits in a long.
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        var kind = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out var type)
            && type.ValueKind == JsonValueKind.String ? type.GetString()! : "unknown";
        long? sequence = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("seq", out var value)
            && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var parsed) ? parsed : null;
        // Any focus other than "player", including "cinematic" or none at all in a commands-only
        // decision, is filed as Camera.
        var responseKind = message.TryGetProperty("focus", out var focus) && focus.ValueKind == JsonValueKind.Object
            && focus.TryGetProperty("kind", out var focusKind) && focusKind.ValueKind == JsonValueKind.String
            && focusKind.GetString() == "player" ? RalroliaResponseKind.Player : RalroliaResponseKind.Camera;
        lock (gate)
        {
            if (entries.Count == Capacity) entries.Dequeue();
            entries.Enqueue(new(++nextId, now, connection, kind, sequence, payload) { Kind = responseKind });
        }
        // Handlers run outside the lock, and an exception from one is swallowed so the rest still
        // run.
        foreach (var subscriber in Changed?.GetInvocationList() ?? []) try { ((Action)subscriber)(); } catch { }
    }

    /// <summary>
    /// Qualifies when type is "decision", changed is absent or not false, and focus.kind is
    /// "player" or "cinematic" or commands holds a non-blank string.
    /// </summary>
    static bool IsCameraInstruction(JsonElement message) =>
        message.ValueKind == JsonValueKind.Object
        && message.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String
        && type.GetString() == "decision"
        && (!message.TryGetProperty("changed", out var changed) || changed.ValueKind != JsonValueKind.False)
        && (message.TryGetProperty("focus", out var focus)
            && focus.ValueKind == JsonValueKind.Object
            && focus.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String && kind.GetString() is "player" or "cinematic"
            || message.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array
            && commands.EnumerateArray().Any(command => command.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(command.GetString())));
}
