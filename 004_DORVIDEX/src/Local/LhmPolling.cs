/*
 * Serves a HUD client over Engine.IO v4 long-polling with Socket.IO-style packets, keeping
 * sessions in a concurrent map keyed by a random id. A GET without sid opens a session and starts
 * its heartbeat. Later GETs drain that session's outbound channel, and POSTs pass packets to
 * Receive. After the client connects and registers, Feed and Panel push live match and panel state
 * into the same channel as events. Failure paths end in Session.Dispose; the heartbeat's finally
 * block then removes the session, awaits Feed and Panel, and drops the connection entry.
 */
using Microsoft.AspNetCore.Http;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace DORVIDEX.Local;

sealed class LhmPolling : IAsyncDisposable
{
    readonly LiveStateStore live;
    readonly HudPanelStore panels;
    readonly InstalledHud package;
    readonly CastLibraryStore library;
    readonly HudConnections connections;
    /// <summary>
    /// Entries are removed only by Heartbeat's cleanup, so Count includes sessions that are still
    /// shutting down.
    /// </summary>
    readonly ConcurrentDictionary<string, Session> sessions = new();

    public LhmPolling(LiveStateStore live, HudPanelStore panels, InstalledHud package, CastLibraryStore library, HudConnections connections)
    {
        this.live = live;
        this.panels = panels;
        this.package = package;
        this.library = library;
        this.connections = connections;
    }

    public async Task Handle(HttpContext context)
    {
        context.Response.ContentType = "text/plain; charset=UTF-8";
        // The handshake advertises no upgrades, and only protocol version 4 over polling passes
        // this check.
        if (context.Request.Query["EIO"] != "4" || context.Request.Query["transport"] != "polling")
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var sid = context.Request.Query["sid"].ToString();
        if (sid.Length == 0 && HttpMethods.IsGet(context.Request.Method))
        {
            // A client that leaves without closing holds its slot until the pong check ends it,
            // about 15 seconds after its last pong.
            if (sessions.Count >= 16)
            {
                context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                return;
            }

            var record = new Session();
            if (MobileHudWeb.Scope(context) is { } lease)
            {
                record.MobileScope = lease.Target.Id;
                // Ending the mobile lease disposes the session, and Dispose undoes this
                // registration.
                record.MobileStop = lease.Stop.Token.Register(record.Dispose);
            }
            sessions[record.Id] = record;
            // Heartbeat is kept as Worker so DisposeAsync can wait for its cleanup.
            record.Worker = Heartbeat(record);
            // The "0" open packet carries the sid. pingInterval matches the 5 second heartbeat
            // timer, and maxPayload matches the POST body limit.
            await context.Response.WriteAsync("0" + JsonSerializer.Serialize(new
            {
                sid = record.Id,
                upgrades = Array.Empty<string>(),
                pingInterval = 5000,
                pingTimeout = 5000,
                maxPayload = 65536,
            }));
            return;
        }

        // The request must come from the same mobile scope the session was opened under; with no
        // scope on either side, both are null and match.
        if (!sessions.TryGetValue(sid, out var session) || session.Stop.IsCancellationRequested
            || session.MobileScope != MobileHudWeb.Scope(context)?.Target.Id)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        if (HttpMethods.IsGet(context.Request.Method))
        {
            // Only one GET may be pending per session, and a second concurrent poll ends the
            // session.
            if (Interlocked.Exchange(ref session.Reading, 1) != 0)
            {
                session.Dispose();
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, session.Stop.Token);
            try
            {
                // The poll blocks for one packet, then takes more without waiting while the total
                // stays under 262144 characters. With three queued 100000-character packets, the
                // checks pass at 100000 and 200000, so all three go out as 300000 characters.
                var packets = new List<string> { await session.Out.Reader.ReadAsync(cancel.Token) };
                while (packets.Sum(p => p.Length) < 262144 && session.Out.Reader.TryRead(out var packet))
                    packets.Add(packet);

                await context.Response.WriteAsync(string.Join('\x1e', packets), cancel.Token);
            }
            catch (OperationCanceledException)
            {
                // The request was aborted or the session stopped; either way the session ends.
                session.Dispose();
            }
            finally
            {
                Interlocked.Exchange(ref session.Reading, 0);
            }
            return;
        }
        if (!HttpMethods.IsPost(context.Request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            return;
        }
        // POSTs follow the same one-at-a-time rule as GETs.
        if (Interlocked.Exchange(ref session.Writing, 1) != 0)
        {
            session.Dispose();
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        try
        {
            using var buffer = new MemoryStream();
            var bytes = new byte[4096];
            for (int read; (read = await context.Request.Body.ReadAsync(bytes, context.RequestAborted)) > 0;)
            {
                // The body is read in 4096-byte chunks. A chunk that would push the total past
                // 65536 bytes ends the session with 413.
                if (buffer.Length + read > 65536)
                {
                    session.Dispose();
                    context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                    return;
                }
                buffer.Write(bytes, 0, read);
            }

            // Packets are handled in order, so a bad packet throws after earlier ones in the same
            // body have already taken effect.
            foreach (var packet in Encoding.UTF8.GetString(buffer.ToArray()).Split('\x1e'))
                Receive(session, packet);
            await context.Response.WriteAsync("ok");
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or InvalidOperationException)
        {
            session.Dispose();
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
        }
        finally
        {
            Interlocked.Exchange(ref session.Writing, 0);
        }
    }

    /// <summary>
    /// "3" is a pong, "1" and "41" close, and "40" connects once. Anything else must be a "42"
    /// event after connect, otherwise it throws so that Handle ends the session.
    /// </summary>
    void Receive(Session s, string packet)
    {
        if (packet == "3")
        {
            s.Pong = DateTimeOffset.UtcNow;
            return;
        }
        if (packet is "1" or "41")
        {
            s.Dispose();
            return;
        }
        // A repeated "40" falls through to the check below and throws.
        if (packet == "40" && !s.Connected)
        {
            s.Connected = true;
            s.Send("40" + JsonSerializer.Serialize(new { sid = s.Id }));
            s.Event("readyToRegister");
            return;
        }
        if (!s.Connected || !packet.StartsWith("42[", StringComparison.Ordinal))
            throw new InvalidDataException("Unsupported packet.");

        using var document = JsonDocument.Parse(packet[2..]);
        var arguments = document.RootElement;
        if (arguments.ValueKind != JsonValueKind.Array || arguments.GetArrayLength() == 0 || arguments[0].ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Invalid event.");
        switch (arguments[0].GetString())
        {
            case "started":
                s.Event("readyToRegister");
                break;
            case "register":
                // Registration needs at least five arguments: the second must be the manifest id
                // and version joined by a slash, and the fourth must be "cs2".
                if (arguments.GetArrayLength() < 5 || arguments[1].GetString() != package.Manifest.Id + "/" + package.Manifest.Version || arguments[3].GetString() != "cs2")
                    throw new InvalidDataException("Wrong HUD registration.");
                // Repeated registrations start Feed and Panel only once per session.
                if (!s.Registered)
                {
                    s.Registered = true;
                    connections.Add(s.Id);
                    s.Feed = Feed(s);
                    s.Panel = Panel(s);
                }
                break;
            case "registerAsHUD":
                s.Event("playersCameraStatus", (object)Array.Empty<object>());
                break;
            default:
                throw new InvalidDataException("Unsupported event.");
        }
    }

    /// <summary>
    /// A bare "match" event is sent only when the serialized match projection changes, and "update"
    /// is sent for each snapshot that has a game projection.
    /// </summary>
    async Task Feed(Session s)
    {
        string? previous = null;
        Guid? previousSession = null;
        var knownKills = new HashSet<(Guid Connection, long Epoch, long Id)>();
        try
        {
            await foreach (var snapshot in live.Watch(s.Stop.Token))
            {
                var match = JsonSerializer.Serialize(LhmProjection.Match(snapshot.ManagedMatch, snapshot.Game, current: true), HudPanelSchema.Json);
                if (previous != match)
                {
                    previous = match;
                    s.Event("match");
                }

                // Kills are keyed by connection, epoch and id, and knownKills holds the keys
                // already seen, so each kill is sent at most once as "update_mirv".
                var kills = snapshot.Game?.KillFeed ?? [];
                var changed = previousSession != snapshot.SessionId;
                if (changed)
                {
                    // A new reader session rebuilds the complete LHM feed.
                    // Existing event identifiers from the old bridge process
                    // must not suppress the rebuilt state.
                    knownKills.Clear();
                    previousSession = snapshot.SessionId;
                }

                // On a reader-session change, the current kills are recorded but not sent. A
                // snapshot with no game projection also marks its kills as seen without sending
                // them.
                if (LhmProjection.Game(snapshot) is { } game)
                {
                    s.Event("update", game);
                    foreach (var kill in kills)
                    {
                        if (knownKills.Add((kill.ConnectionId, kill.Epoch, kill.Id)) && !changed)
                            s.Event("update_mirv", LhmProjection.Kill(kill));
                    }
                }
                else
                    foreach (var kill in kills) knownKills.Add((kill.ConnectionId, kill.Epoch, kill.Id));

                // Keeping only keys present in this snapshot bounds the set, and a kill that drops
                // out and later returns counts as new again.
                knownKills.IntersectWith(kills.Select(k => (k.ConnectionId, k.Epoch, k.Id)));
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or InvalidOperationException)
        { s.Dispose(); }
    }

    /// <summary>
    /// Sends panel state as "hud_config", projected through the package panel and the cast library,
    /// and sends each action as "hud_action" with its name and value.
    /// </summary>
    async Task Panel(Session s)
    {
        try
        {
            await foreach (var message in panels.Watch(package.Manifest.Id, package.Manifest.Version, s.Stop.Token))
            {
                if (message.State is { } state)
                    s.Event("hud_config", LhmPanelValues.Project(state, package.Panel, library));
                if (message.Action is { } action)
                    s.Event("hud_action", new { name = action.Name, value = action.Value });
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or InvalidOperationException)
        { s.Dispose(); }
    }

    /// <summary>
    /// Sends a "2" ping every 5 seconds and stops once no pong has come for over 12 seconds. With
    /// the last pong at 0 s, the ticks at 5 and 10 pass and the tick at 15 ends the loop.
    /// </summary>
    async Task Heartbeat(Session s)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            while (await timer.WaitForNextTickAsync(s.Stop.Token))
            {
                if (DateTimeOffset.UtcNow - s.Pong > TimeSpan.FromSeconds(12)) break;
                s.Send("2");
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or InvalidOperationException)
        { s.Dispose(); }
        finally
        {
            // Runs on every exit. Feed and Panel see the cancelled Stop and finish, and the
            // connection entry is removed even if one of them faults.
            s.Dispose();
            sessions.TryRemove(s.Id, out _);
            try { await Task.WhenAll(s.Feed, s.Panel); }
            finally { connections.Remove(s.Id); }
        }
    }

    /// <summary>
    /// Waits on each Worker, which in turn waits for that session's Feed and Panel.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Session[] active = [.. sessions.Values];
        foreach (var session in active) session.Dispose();
        await Task.WhenAll(active.Select(s => s.Worker));
    }

    sealed class Session : IDisposable
    {
        public readonly string Id = Guid.NewGuid().ToString("N");
        public readonly CancellationTokenSource Stop = new();
        /// <summary>
        /// Holds up to eight unsent packets. TryWrite never waits, so when the queue is full, Send
        /// cancels the session instead of blocking.
        /// </summary>
        public readonly Channel<string> Out = Channel.CreateBounded<string>(new BoundedChannelOptions(8) { FullMode = BoundedChannelFullMode.Wait });
        public int Reading, Writing;
        public DateTimeOffset Pong = DateTimeOffset.UtcNow;
        public Task Worker = Task.CompletedTask;
        public Task Feed = Task.CompletedTask;
        public Task Panel = Task.CompletedTask;
        public bool Connected, Registered;
        public string? MobileScope;
        public CancellationTokenRegistration MobileStop;
        int disposed;

        /// <summary>
        /// A packet over 96 MiB, or one that cannot be queued, is dropped and stops the session.
        /// </summary>
        public void Send(string packet)
        { if (packet.Length > 96 * 1024 * 1024 || !Out.Writer.TryWrite(packet)) Stop.Cancel(); }

        /// <summary>
        /// The event is serialized as a single JSON array, with the name followed by the arguments.
        /// </summary>
        public void Event(string name, params object?[] data)
        => Send("42" + JsonSerializer.Serialize(new[] { name }.Concat(data), HudPanelSchema.Json));

        public void Dispose()
        {
            // The exchange makes the body run only once, even when Dispose is called from several
            // threads.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            Stop.Cancel();
            Out.Writer.TryComplete();
            MobileStop.Unregister();
        }
    }
}
