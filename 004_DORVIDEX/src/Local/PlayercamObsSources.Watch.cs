using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace DORVIDEX.Local;

public sealed partial class PlayercamObsSources
{
    /// <summary>
    /// The view link of the camera of the one player in this observer slot, or null when the slot
    /// is empty, shared or has no viewable camera.
    /// </summary>
    internal string? SlotViewerUrl(int slot)
    {
        if (CurrentScope() is null) return null;
        var players = live.Current.Game?.Players.Where(player => player.ObserverSlot == slot && player.SteamId is { Length: 17 }).ToArray();
        return players is { Length: 1 } ? cameras.ViewerUrl(players[0].SteamId!) : null;
    }
}

public static partial class PlayercamObsEndpoints
{
    /// <summary>
    /// The slot page's WebSocket: sends {"url":…} with the slot's current view link whenever it
    /// changes, so the page follows the player in that observer slot.
    /// </summary>
    private static async Task Watch(string slot, HttpContext context, PlayercamObsSources sources)
    {
        if (!Local(context) || context.Request.QueryString.HasValue || !Slot(slot, out int number) || !context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        Task closing = ObserveClose(socket, lifetime);
        string? sent = null;
        var first = true;
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                var url = sources.SlotViewerUrl(number);
                if (first || url != sent)
                {
                    await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { url }), WebSocketMessageType.Text, true, lifetime.Token);
                    sent = url; first = false;
                }
                await Task.Delay(250, lifetime.Token);
            }
        }
        catch (Exception error) when (error is OperationCanceledException or WebSocketException) { }
        await PlayercamLocalEndpoints.CloseAsync(socket, lifetime, closing);
    }
}
