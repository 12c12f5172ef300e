using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Ralrolia.Hud;

namespace DORVIDEX.Local;

/// <summary>
/// /hlae/control: the WebSocket of the HLAE control script. Its first message must be
/// {"type":"hello","secret":…,"observe":bool} with this run's secret; afterwards the app sends
/// "exec", "observe" and "outline" messages with an id and the script answers each with
/// {"type":"done","id":…,"ok":bool}.
/// </summary>
public sealed partial class HlaeCameraControl(string directory) : IHudCameraControl
{
    private static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(3);
    private const int MaximumMessageBytes = 64 * 1024;
    private sealed record Link(WebSocket Socket, bool Observe, long Generation);
    private sealed record Incoming(string? Type, string? Secret, bool Observe, long Id, bool Ok);
    private readonly SemaphoreSlim sending = new(1, 1);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<bool>> pending = new();
    private Link? current;
    private long generations, ids;

    /// <summary>
    /// New for every run of the app and written into the script, so only the script written by this
    /// run can steer the camera.
    /// </summary>
    public string Secret { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public bool Connected => Volatile.Read(ref current) is not null;
    /// <summary>
    /// Player switches by SteamID need a script that announced them in its hello.
    /// </summary>
    public bool ObservationSupported => Volatile.Read(ref current) is { Observe: true };
    /// <summary>
    /// Changes with every accepted script connection, 0 while none is connected.
    /// </summary>
    public long Connection => Volatile.Read(ref current)?.Generation ?? 0;

    /// <summary>
    /// Compared in constant time; anything but the exact secret is refused.
    /// </summary>
    public bool Accepts(string? secret) => secret is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(Secret));

    public async Task HandleAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        Link? link = null;
        try
        {
            Incoming? hello;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted))
            {
                timeout.CancelAfter(HelloTimeout);
                hello = Parse(await RadarEndpoint.ReceiveTextAsync(socket, MaximumMessageBytes, timeout.Token));
            }
            if (hello is not { Type: "hello" } || !Accepts(hello.Secret))
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized", CancellationToken.None);
                return;
            }
            link = new(socket, hello.Observe, Interlocked.Increment(ref generations));
            // A newer script (a restarted game) takes over from the older connection.
            Interlocked.Exchange(ref current, link)?.Socket.Abort();
            while (Parse(await RadarEndpoint.ReceiveTextAsync(socket, MaximumMessageBytes, context.RequestAborted)) is { } message)
                if (message.Type == "done" && pending.TryRemove(message.Id, out var reply)) reply.TrySetResult(message.Ok);
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or JsonException) { }
        finally { if (link is not null) Interlocked.CompareExchange(ref current, null, link); }
    }

    public ValueTask SendCommandAsync(string command, CancellationToken cancellationToken) =>
        new(ConfirmAsync(id => new { type = "exec", id, command }, cancellationToken));

    public Task ObservePlayerAsync(string steamId, CancellationToken cancellationToken) =>
        ObservationSupported ? ConfirmAsync(id => new { type = "observe", id, steamId }, cancellationToken)
            : Task.FromException(new IOException("The HLAE script cannot switch players."));

    /// <summary>
    /// The HUD's outline colours for CT and T players; null colours restore the game's own. False
    /// when the script cannot colour outlines.
    /// </summary>
    public Task<bool> SetOutlineAsync(HudOutlineColors? colors, CancellationToken cancellationToken) =>
        SendAsync(id => new { type = "outline", id, ct = colors?.Ct, t = colors?.T }, cancellationToken);

    /// <summary>
    /// Writes the camera path where HLAE can load it and returns the full file path. The file is
    /// replaced atomically, so HLAE never reads a half-written path.
    /// </summary>
    public async ValueTask<string> PublishCameraPathAsync(string name, ReadOnlyMemory<byte> xml, CancellationToken cancellationToken)
    {
        var folder = Path.GetFullPath(Path.Combine(directory, "campaths"));
        Directory.CreateDirectory(folder);
        var safe = UnsafeName().Replace(name, "_");
        var file = Path.Combine(folder, (safe.Length is 0 ? "path" : safe[..Math.Min(safe.Length, 128)]) + ".xml");
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, xml, cancellationToken);
            File.Move(temporary, file, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return file;
    }

    private async Task ConfirmAsync(Func<long, object> message, CancellationToken token)
    {
        if (!await SendAsync(message, token)) throw new IOException("HLAE refused the command.");
    }

    /// <summary>
    /// Sends one message and returns the script's answer; a missing connection or no answer within
    /// three seconds is an IOException.
    /// </summary>
    private async Task<bool> SendAsync(Func<long, object> message, CancellationToken token)
    {
        var link = Volatile.Read(ref current) ?? throw new IOException("The HLAE control script is not connected.");
        var id = Interlocked.Increment(ref ids);
        var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = reply;
        try
        {
            await sending.WaitAsync(token);
            try { await link.Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message(id), HudPanelSchema.Json), WebSocketMessageType.Text, true, token); }
            finally { sending.Release(); }
            return await reply.Task.WaitAsync(ReplyTimeout, token);
        }
        catch (TimeoutException) { throw new IOException("HLAE did not confirm the command."); }
        catch (WebSocketException exception) { throw new IOException("The HLAE control connection failed.", exception); }
        finally { pending.TryRemove(id, out _); }
    }

    private static Incoming? Parse(string? text) => text is null ? null : JsonSerializer.Deserialize<Incoming>(text, HudPanelSchema.Json);

    [GeneratedRegex("[^A-Za-z0-9_-]")]
    private static partial Regex UnsafeName();
}
