/*
 * Holds captured game state as raw JSON with sequence number, capture time, session and context
 * identifiers.
 */
using System.Text.Json;

namespace Ralrolia.Hud;

public sealed record GameSnapshot(
    long Sequence,
    DateTimeOffset CapturedAt,
    JsonElement State)
{
    public string SessionId { get; init; } = "";
    public string ContextId { get; init; } = "";
    public bool IsFresh { get; init; } = true;
}
