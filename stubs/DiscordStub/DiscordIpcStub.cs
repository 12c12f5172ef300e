// Stands in for the Discord desktop client's local IPC (Rich Presence): a Unix domain socket
// discord-ipc-0 that confirms the handshake and records every SET_ACTIVITY it is sent.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace DiscordStub;

/// <summary>Listens on FOLDER/discord-ipc-0 and hands each activity (null when cleared) to record.</summary>
public sealed class DiscordIpcStub : IAsyncDisposable
{
    readonly Socket listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    readonly CancellationTokenSource stop = new();
    readonly Action<JsonNode?> record;
    readonly Task loop;

    public DiscordIpcStub(string folder, Action<JsonNode?> record)
    {
        this.record = record;
        var path = Path.Combine(folder, "discord-ipc-0");
        File.Delete(path);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        loop = Accept();
    }

    /// <summary>The first folder Discord's clients look in: XDG_RUNTIME_DIR, TMPDIR, TMP, TEMP, else /tmp.</summary>
    public static string DefaultFolder => new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" }
        .Select(Environment.GetEnvironmentVariable).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "/tmp";

    async Task Accept()
    {
        try { while (true) _ = Serve(await listener.AcceptAsync(stop.Token)); }
        catch (Exception) when (stop.IsCancellationRequested) { }
    }

    async Task Serve(Socket socket)
    {
        await using var stream = new NetworkStream(socket, true);
        try
        {
            var (opcode, _) = await Read(stream);
            if (opcode != 0) return;
            await Write(stream, 1, new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY", ["data"] = new JsonObject { ["v"] = 1 } });
            while (true)
            {
                (opcode, var body) = await Read(stream);
                if (opcode == 2) return;
                if (opcode == 3) { await Write(stream, 4, body); continue; }
                if (opcode != 1 || body?["cmd"]?.GetValue<string>() != "SET_ACTIVITY") continue;
                var activity = body["args"]?["activity"]?.DeepClone();
                record(activity);
                await Write(stream, 1, new JsonObject { ["cmd"] = "SET_ACTIVITY", ["nonce"] = body["nonce"]?.DeepClone(), ["data"] = activity?.DeepClone() });
            }
        }
        // A peer that hangs up ends only its own session.
        catch (Exception) { }
    }

    // Frame: little-endian opcode, little-endian body length, UTF-8 JSON body.
    async Task<(int, JsonNode?)> Read(Stream stream)
    {
        var head = new byte[8];
        await stream.ReadExactlyAsync(head, stop.Token);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4))];
        await stream.ReadExactlyAsync(body, stop.Token);
        return (BinaryPrimitives.ReadInt32LittleEndian(head), body.Length == 0 ? null : JsonNode.Parse(body));
    }

    async Task Write(Stream stream, int opcode, JsonNode? body)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(body?.ToJsonString() ?? "{}");
        var frame = new byte[8 + bytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), bytes.Length);
        bytes.CopyTo(frame, 8);
        await stream.WriteAsync(frame, stop.Token);
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Dispose();
        await loop;
    }
}
