using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using DORVIDEX.Live;
using Microsoft.AspNetCore.Http;

namespace DORVIDEX.Local;

/// <summary>
/// /hlae/radar: the WebSocket over which the HLAE radar script sends one RadarInput JSON frame per
/// message. Accepted frames update the live state; an economy resync request goes back as text.
/// </summary>
public static class RadarEndpoint
{
    public const int MaximumFrameBytes = 1024 * 1024;

    public static async Task Handle(HttpContext context, LiveStateStore store)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
        var id = Guid.NewGuid();
        // Only one radar connection is served; a second game instance is turned away.
        if (!store.OpenRadar(id)) { context.Response.StatusCode = StatusCodes.Status409Conflict; return; }
        try
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var token = context.RequestAborted;
            while (await ReceiveTextAsync(socket, MaximumFrameBytes, token) is { } text)
            {
                RadarInput? input;
                try { input = JsonSerializer.Deserialize<RadarInput>(text, HudPanelSchema.Json); }
                catch (JsonException) { continue; }
                if (input is null || !store.AcceptRadar(id, input)) continue;
                if (store.RadarResync(id, input) is { } resync)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(resync), WebSocketMessageType.Text, true, token);
            }
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, token);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException) { }
        finally { store.CloseRadar(id); }
    }

    /// <summary>
    /// Reads one whole text message; null when the peer closes. A binary or oversized message ends
    /// the connection.
    /// </summary>
    internal static async Task<string?> ReceiveTextAsync(WebSocket socket, int maximum, CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            if (result.MessageType != WebSocketMessageType.Text || message.Length + result.Count > maximum)
                throw new WebSocketException(WebSocketError.InvalidMessageType);
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
        }
    }
}
