/*
 * Runs a hidden receiver executable, writes JSON control lines to its standard input and discards
 * its standard error. Starting is serialised by one semaphore and writing by another. A later call
 * restarts an exited process, waiting for the old process's background tasks first. The shared
 * stopping token ends the background read and drain loops, and sessions are tracked by Guid in the
 * sources map.
 */
using DORVIDEX.Contracts;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace DORVIDEX.Local;

public sealed partial class PlayercamReceiverProcess : IPlayercamBrowserTransport, IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for every control
    /// message.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string executable;
    private readonly string origin;
    private readonly bool loopbackFixture;
    private readonly bool relayFixture;
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly SemaphoreSlim writes = new(1, 1);
    private readonly object gate = new();
    private readonly Dictionary<Guid, Source> sources = new();
    private readonly CancellationTokenSource stopping = new();

    private Process? process;
    private Task? reading;
    private Task? draining;
    private bool disposed;

    public PlayercamReceiverProcess(Live.Client.LocalSettings settings, string? executable = null, bool allowLoopbackFixture = false, bool forceRelayFixture = false)
    {
        origin = settings.BaseUrl.TrimEnd('/');
        // The default is the receiver inside a "playercam" folder next to the application.
        this.executable = executable ?? Path.Combine(AppContext.BaseDirectory, "playercam", "dorvidex-playercam-receiver.exe");
        loopbackFixture = allowLoopbackFixture;
        relayFixture = forceRelayFixture;
    }

    private async Task<Process> EnsureStarted(CancellationToken token)
    {
        // One caller at a time can pass here, so concurrent callers cannot start two receivers,
        // and a later caller gets the process already running.
        await lifecycle.WaitAsync(token);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            Process? current = process;
            if (current is not null && !current.HasExited) return current;
            if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable))
                throw new InvalidOperationException("Der lokale Playercam-Empfänger fehlt im Desktop-Paket.");
            // The old reader and drainer finish before the old Process is disposed, so neither
            // touches a disposed object.
            if (reading is not null) await reading;
            if (draining is not null) await draining;
            process?.Dispose();
            // Standard input is UTF-8 without a byte-order mark, so the first JSON line starts
            // cleanly.
            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
            };
            // These flags exist for test fixtures only and are passed as separate arguments.
            if (loopbackFixture) start.ArgumentList.Add("--test-allow-loopback-ws");
            if (relayFixture) start.ArgumentList.Add("--test-force-relay");
            Process owned = Process.Start(start) ?? throw new InvalidOperationException("Der lokale Playercam-Empfänger konnte nicht gestartet werden.");
            process = owned;
            // Both loops use the shared stopping token rather than the caller's, so they outlive
            // the call that started the process.
            reading = Read(owned, stopping.Token);
            draining = Drain(owned, stopping.Token);
            return owned;
        }
        finally { lifecycle.Release(); }
    }

    private async Task Write(Process owned, object message, CancellationToken token)
    {
        string line = JsonSerializer.Serialize(message, Json);
        // The size is checked before the lock is taken, so an oversized message fails without
        // delaying other writers.
        if (line.Length > 131072) throw new InvalidDataException("Invalid playercam control size.");
        // The lock keeps each line whole, because two concurrent writes could otherwise interleave
        // on standard input.
        await writes.WaitAsync(token);
        try
        {
            if (owned.HasExited) throw new IOException("The owned playercam receiver ended.");
            await owned.StandardInput.WriteLineAsync(line.AsMemory(), token);
            await owned.StandardInput.FlushAsync(token);
        }
        finally { writes.Release(); }
    }

    private static async Task Drain(Process owned, CancellationToken token)
    {
        var buffer = new char[1024];
        try
        {
            // Error output is read and thrown away so the child never stalls on a full pipe. The
            // loop ends at end of stream, and cancellation or a closed stream ends it quietly.
            while (await owned.StandardError.ReadAsync(buffer, token) != 0) { }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Pairs a camera session with its completion signal. Process records which receiver instance
    /// serves it, and Owner is taken from the session.
    /// </summary>
    private sealed class Source(ICameraSourceSession session, TaskCompletionSource ended)
    {
        internal readonly ICameraSourceSession Session = session;
        internal readonly TaskCompletionSource Ended = ended;
        internal Process? Process;
        internal long Owner => Session.Owner;
    }
}
