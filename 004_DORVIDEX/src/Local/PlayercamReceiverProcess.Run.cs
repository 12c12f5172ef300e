/*
 * Runs playercam sources through one shared receiver process. RunAsync registers a Source under
 * its id, sends a start line and waits on that source's Ended task, while Read consumes the
 * receiver's standard output and routes each message to the matching source's session. The sources
 * map, guarded by gate, is the shared state; a line is accepted only when its id, its owning
 * process and its Owner number all match, so replies for an earlier run are ignored. Ended
 * completes through the receiver (an ended line, a stale frame, end of output) or through
 * DisposeAsync, which cancels every open source, kills the process tree and awaits the background
 * tasks.
 */
using DORVIDEX.Contracts;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace DORVIDEX.Local;

/// <summary>
/// Control protocol with the receiver: one JSON object per line. The app writes "start" and "stop"
/// per source; the receiver answers with "state", "frame" (VP8, base64 payload) and "ended".
/// </summary>
public sealed partial class PlayercamReceiverProcess
{
    /// <summary>
    /// One decoded receiver line; absent JSON fields keep their defaults, so a missing source is
    /// Guid.Empty and a missing owner is null, and Payload is read from base64.
    /// </summary>
    private sealed record Message(string? Type, Guid Source, long? Owner, string? State, string? CandidateType,
        string? Reason, Guid Epoch, bool KeyFrame, uint Timestamp, byte[]? Payload);

    public async Task RunAsync(Guid sourceId, PlayercamConnection connection, ICameraSourceSession session, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so that completing Ended inside Read's loop does not
        // resume RunAsync inline on the reader.
        var source = new Source(session, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        // Awaited before taking the lock, since a lock cannot span an await.
        Process owned = await EnsureStarted(cancellationToken);
        lock (gate)
        {
            // Checked under gate because DisposeAsync snapshots sources under gate after setting
            // disposed, so a source added here is either in that snapshot or rejected.
            ObjectDisposedException.ThrowIf(disposed, this);
            source.Process = owned;
            // A second run with the same id replaces the first entry, whose further lines are then
            // dropped by the owner and entry checks in Read.
            sources[sourceId] = source;
        }
        try
        {
            session.ReportState("connecting");
            await Write(owned, new { type = "start", source = sourceId, owner = source.Owner, origin, connection }, cancellationToken);
            // Cancellation throws out of RunAsync after the finally block; a faulted Ended
            // (authorization or receiver exit) rethrows its exception to the caller.
            await source.Ended.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            // Removes the entry only while it is still this run's, so a newer run of the same id
            // stays registered.
            lock (gate) if (sources.TryGetValue(sourceId, out var current) && current == source) sources.Remove(sourceId);
            // A source ended by the app (cancellation) is stopped in the receiver too; the owner
            // keeps a stop from reaching a newer run of the same source.
            if (!source.Ended.Task.IsCompleted)
                try { await Write(owned, new { type = "stop", source = sourceId, owner = source.Owner }, CancellationToken.None); }
                catch (Exception exception) when (exception is IOException or InvalidOperationException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Reads the owned process's output line by line until end of stream, cancellation or an I/O
    /// error, then fails every source still tied to that process.
    /// </summary>
    private async Task Read(Process owned, CancellationToken token)
    {
        try
        {
            while (await owned.StandardOutput.ReadLineAsync(token) is { } line)
            {
                Message? message;
                // Malformed lines are skipped rather than ending the loop.
                try { message = JsonSerializer.Deserialize<Message>(line, Json); }
                catch (JsonException) { continue; }
                Source? source;
                lock (gate) sources.TryGetValue(message?.Source ?? Guid.Empty, out source);
                // Lines for unknown sources, another process or an older run are dropped.
                if (message is null || source is null || source.Process != owned || message.Owner is { } owner && owner != source.Owner) continue;
                switch (message.Type)
                {
                    case "state":
                        // A state line without a state is reported as connecting.
                        source.Session.ReportState(message.State ?? "connecting", message.CandidateType, message.Reason);
                        break;
                    // Frames with a missing or empty payload match no case and are ignored, as are
                    // unknown message types.
                    case "frame" when message.Payload is { Length: > 0 } payload:
                        // A StaleOwner push ends the run normally; with Ended already complete,
                        // RunAsync's finally sends no stop.
                        if (source.Session.PushFrame(new CameraEncodedFrame(CameraVideoCodec.Vp8, message.Epoch, message.KeyFrame,
                            message.Timestamp, payload)) == PlayercamPushResult.StaleOwner) source.Ended.TrySetResult();
                        break;
                    case "ended":
                        // These three reasons fault the run so RunAsync throws
                        // CameraSourceAuthorizationException; any other reason is reported as
                        // failed and ends the run without an error.
                        if (message.Reason is "revoked" or "expired" or "authorization-denied")
                            source.Ended.TrySetException(new CameraSourceAuthorizationException(message.Reason));
                        else
                        {
                            source.Session.ReportState("failed", null, message.Reason ?? "source-ended");
                            source.Ended.TrySetResult();
                        }
                        break;
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or InvalidOperationException)
        {
        }
        // Once the receiver's output ends, every source it carried has ended with it.
        Source[] orphaned;
        lock (gate) orphaned = sources.Values.Where(source => source.Process == owned).ToArray();
        // TrySetException leaves sources that already ended untouched.
        foreach (var source in orphaned) source.Ended.TrySetException(new IOException("The owned playercam receiver ended."));
    }

    public async ValueTask DisposeAsync()
    {
        Process? owned;
        Source[] open;
        // Held while reading and setting disposed, so disposal is serialized with other holders of
        // lifecycle.
        await lifecycle.WaitAsync();
        try
        {
            // A second call returns at once.
            if (disposed) return;
            disposed = true;
            owned = process;
            // Clearing the map means RunAsync's finally finds nothing to remove and Read's final
            // sweep finds no orphans.
            lock (gate) { open = [.. sources.Values]; sources.Clear(); }
        }
        finally { lifecycle.Release(); }
        await stopping.CancelAsync();
        // Waiting RunAsync calls throw TaskCanceledException; since Ended is complete, their
        // finally blocks send no stop.
        foreach (var source in open) source.Ended.TrySetCanceled();
        // Throws InvalidOperationException when there is no running process to kill, which is
        // ignored.
        try { if (owned is { HasExited: false }) owned.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        // Awaited after the kill so that Read sees its output end before the process object is
        // disposed.
        if (reading is not null) await reading;
        if (draining is not null) await draining;
        owned?.Dispose();
        stopping.Dispose();
    }
}
