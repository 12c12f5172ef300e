/*
 * Keeps a SignalR stream of live snapshots open against the local server and reconnects after it
 * ends or fails, reporting each status to the caller's callback. Each loop pass builds a hub,
 * streams until the stream stops, reports Disconnected, waits one second and disposes the hub
 * before the next pass.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Live.Client;

public sealed class LiveFeed(LocalSettings settings)
{
    /// <summary>
    /// Loops until cancelled, building a new hub each pass; onUpdate gets null with Connecting or
    /// Disconnected, and a snapshot only with Connected.
    /// </summary>
    public async Task RunAsync(Func<LiveSnapshot?, FeedConnectionStatus, Task> onUpdate, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var hub = new HubConnectionBuilder()
                .WithUrl(settings.BaseUrl + "live/v2",
                    options => options.AccessTokenProvider = () => Task.FromResult<string?>(settings.HudToken))
                .Build();
            try
            {
                try
                {
                    await onUpdate(null, FeedConnectionStatus.Connecting);
                    await hub.StartAsync(token);
                    // A stream that completes without error also falls through to the Disconnected
                    // report and the retry.
                    await foreach (var snapshot in hub.StreamAsync<LiveSnapshot>("Watch", token))
                        await onUpdate(snapshot, FeedConnectionStatus.Connected);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancellation by the caller ends the loop, and the finally block still
                    // disposes the hub.
                    return;
                }
                catch (Exception exception)
                    when (exception is HttpRequestException or IOException or HubException or OperationCanceledException
                          or WebSocketException or InvalidOperationException)
                {
                }

                // Only the listed exception types are swallowed; any other exception leaves
                // RunAsync after the hub is disposed.
                if (token.IsCancellationRequested)
                    return;
                await onUpdate(null, FeedConnectionStatus.Disconnected);
                try
                {
                    await Task.Delay(1000, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
            finally
            {
                await hub.DisposeAsync();
            }
        }
    }
}
