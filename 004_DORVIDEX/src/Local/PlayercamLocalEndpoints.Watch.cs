using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace DORVIDEX.Local;

public static partial class PlayercamLocalEndpoints
{
    /// <summary>
    /// The viewer's WebSocket: its first message is {"grant":…} from the view link; then every due
    /// frame goes out in the playercam frame wire format until the grant is revoked, the camera
    /// leaves the match or the viewer closes.
    /// </summary>
    static async Task Watch(string camera, HttpContext context, PlayercamLocalService cameras)
    {
        if (!Local(context) || context.Request.QueryString.HasValue || !Camera(camera, out Guid id) || !context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        string? grant;
        using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted))
        {
            handshake.CancelAfter(TimeSpan.FromSeconds(5));
            try { grant = await Authentication(socket, handshake.Token); }
            catch (Exception error) when (error is JsonException or WebSocketException or OperationCanceledException) { grant = null; }
        }
        if (grant is null || !cameras.AuthorizeViewer(id, grant, out CancellationToken revoked))
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized", CancellationToken.None);
            return;
        }
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, revoked);
        Task closing = ObserveClose(socket, lifetime, context.RequestAborted);
        PlayercamPlaybackCursor cursor = new();
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                using PlayercamFrameLease? frame = cameras.Read(id, cursor, out bool reset, out bool available);
                // A reset without a stream means the camera is no longer viewable in this match.
                if (frame is null && reset && !available) break;
                if (frame is null) { await Task.Delay(15, lifetime.Token); continue; }
                await Send(socket, frame.Data, WebSocketMessageType.Binary, lifetime.Token);
            }
        }
        catch (Exception error) when (error is OperationCanceledException or WebSocketException) { }
        await CloseAsync(socket, lifetime, closing);
    }

    /// <summary>Closes a watch socket still open, ends its lifetime and waits for its close observer.</summary>
    internal static async Task CloseAsync(WebSocket socket, CancellationTokenSource lifetime, Task closing)
    {
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
            catch (WebSocketException) { }
        lifetime.Cancel();
        await closing;
    }
}
