/*
 * Declares the record for one decoded live-endpoint message, holding its raw JSON with receipt
 * metadata; Kind is Camera unless an initializer sets it.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace Ralrolia.Hud;

/// <summary>One decoded message received from the live endpoint.</summary>
public sealed record RalroliaResponse(long Id, DateTimeOffset ReceivedAt, int Connection,
                                   string Type, long? Sequence, string Json)
{
    public RalroliaResponseKind Kind { get; init; } = RalroliaResponseKind.Camera;
}
