/*
 * Connects to an RTSP/RTMP camera through two child processes and pushes the resulting VP8 frames
 * into a camera session. RunAsync checks that both executables exist, starts the receiver helper
 * and writes the address and credentials to it as one JSON line. It then reads a one-byte format
 * tag from the helper, starts ffmpeg for that format and pipes the helper's stdout into ffmpeg's
 * stdin. ReceiveVideoAsync parses ffmpeg's IVF output until the session reports a stale owner. One
 * linked cancellation source is shared by all of these steps: it gives a 25-second setup deadline,
 * then a 20-second watchdog per frame, and it stops everything during teardown.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace DORVIDEX.Local;

// Producer for RTSP/RTMP cameras: a receiver helper demuxes the stream, ffmpeg transcodes it to VP8,
// and the resulting frames are paced into the camera session.
public sealed class NetworkCameraCapture : INetworkCameraCapture
{
    private readonly string receiver;
    private readonly string encoder;
    public NetworkCameraCapture(string? helperPath = null, string? ffmpegPath = null)
    {
        // The defaults are the helper and ffmpeg in the playercam folder under the application's
        // base directory.
        receiver = helperPath ?? Path.Combine(AppContext.BaseDirectory, "playercam", "dorvidex-network-camera-receiver.exe");
        encoder = ffmpegPath ?? Path.Combine(AppContext.BaseDirectory, "playercam", "ffmpeg.exe");
    }
    public async Task RunAsync(NetworkCameraConnection connection, ICameraSourceSession session, CancellationToken cancellationToken)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = lifetime.Token;
        Process? network = null, codec = null;
        Task? forwarding = null, networkErrors = null, codecErrors = null;
        try
        {
            token.ThrowIfCancellationRequested();
            // Relative paths are rejected as well as missing files, so the executables cannot be
            // resolved against the current directory.
            if (!Path.IsPathFullyQualified(receiver) || !Path.IsPathFullyQualified(encoder)
                || !File.Exists(receiver) || !File.Exists(encoder))
                throw new NetworkCameraCaptureException("network-runtime-missing");
            session.ReportState("connecting");
            network = Start(receiver, Array.Empty<string>());
            // The helper's stderr is read and discarded so it cannot stall on a full pipe; this
            // task is awaited and its expected errors are swallowed in the finally block.
            networkErrors = network.StandardError.BaseStream.CopyToAsync(Stream.Null, token);
            var settings = JsonSerializer.SerializeToUtf8Bytes(new
            {
                address = connection.Endpoint.OriginalString,
                username = connection.Username,
                password = connection.Password
            });
            // This deadline covers the settings write, the format tag and the IVF header read. If
            // it fires while the caller's token is still live, the OperationCanceledException
            // filter reports network-connect-failed. ReceiveVideoAsync replaces it with a
            // 20-second timer at each frame.
            lifetime.CancelAfter(TimeSpan.FromSeconds(25));
            // The settings bytes hold the plaintext password, so they are zeroed even when the
            // write fails.
            try
            {
                await network.StandardInput.BaseStream.WriteAsync(settings, token).ConfigureAwait(false);
                // The newline ends the single JSON line that the helper receives.
                await network.StandardInput.BaseStream.WriteAsync("\n"u8.ToArray(), token).ConfigureAwait(false);
                await network.StandardInput.BaseStream.FlushAsync(token).ConfigureAwait(false);
            }
            finally { CryptographicOperations.ZeroMemory(settings); }
            var input = network.StandardOutput.BaseStream;
            var tag = new byte[1];
            // A zero-byte read means the helper closed stdout before sending a format, so its exit
            // code gives the reason.
            if (await input.ReadAsync(tag, token).ConfigureAwait(false) == 0)
                throw await ReceiverErrorAsync(network, token).ConfigureAwait(false);
            var format = tag[0] switch { 1 => "h264", 2 => "hevc", 3 => "mjpeg", _ => throw new NetworkCameraCaptureException("network-format-unsupported") };
            token.ThrowIfCancellationRequested();
            codec = Start(encoder, EncoderArguments(format));
            codecErrors = codec.StandardError.BaseStream.CopyToAsync(Stream.Null, token);
            // ForwardAsync closes ffmpeg's stdin when the helper's output ends, so ffmpeg reaches
            // end of input and exits.
            forwarding = ForwardAsync(input, codec.StandardInput.BaseStream, token);
            try { await ReceiveVideoAsync(codec.StandardOutput.BaseStream, session, lifetime).ConfigureAwait(false); }
            catch (EndOfStreamException)
            {
                // ffmpeg output ended early. If the helper has exited, its exit code is the better
                // reason; otherwise the encoder is blamed.
                if (network.HasExited) throw await ReceiverErrorAsync(network, token).ConfigureAwait(false);
                throw new NetworkCameraCaptureException("encoder-unavailable");
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        { throw new NetworkCameraCaptureException("network-connect-failed"); }
        catch (Exception e) when (e is IOException or System.ComponentModel.Win32Exception or InvalidOperationException or UnauthorizedAccessException)
        { cancellationToken.ThrowIfCancellationRequested(); throw new NetworkCameraCaptureException("network-connect-failed"); }
        finally
        {
            // Cancelling first stops the copy tasks before both processes are killed; the loop
            // then awaits each task that was started and ignores the IO, cancellation and disposal
            // errors that teardown causes.
            await lifetime.CancelAsync().ConfigureAwait(false);
            await StopAsync(network).ConfigureAwait(false);
            await StopAsync(codec).ConfigureAwait(false);
            foreach (var task in new[] { forwarding, networkErrors, codecErrors })
            {
                if (task is null) continue;
                try { await task.ConfigureAwait(false); }
                catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
            }
        }
    }
    private static Process Start(string executable, string[] args)
    {
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        // Removing FFREPORT from the inherited environment keeps ffmpeg from writing a report
        // file.
        start.Environment.Remove("FFREPORT");
        foreach (var a in args) start.ArgumentList.Add(a);
        return Process.Start(start) ?? throw new NetworkCameraCaptureException("network-runtime-missing");
    }
    // Pipe-only input with bounded allocation, probing and frame size; realtime VP8 in IVF on stdout.
    private static string[] EncoderArguments(string format) =>
    [
        "-nostdin", "-hide_banner", "-loglevel", "error", "-max_alloc", "67108864",
        "-protocol_whitelist", "pipe", "-f", format,
        "-probesize", "262144", "-analyzeduration", "300000", "-max_pixels", "8847360",
        "-threads", "2", "-i", "pipe:0", "-map", "0:v:0", "-an", "-sn", "-dn", "-filter_threads", "1",
        "-vf", "scale=w='min(iw,1280)':h='min(ih,720)':force_original_aspect_ratio=decrease:force_divisible_by=2,setsar=1",
        "-fpsmax", "30", "-pix_fmt", "yuv420p", "-c:v", "libvpx", "-threads", "2", "-deadline", "realtime",
        "-cpu-used", "8", "-b:v", "1500k", "-lag-in-frames", "0", "-g", "30", "-flush_packets", "1",
        "-f", "ivf", "pipe:1"
    ];
    private static async Task ForwardAsync(Stream input, Stream destination, CancellationToken token)
    {
        try { await input.CopyToAsync(destination, token).ConfigureAwait(false); }
        finally { destination.Close(); }
    }
    private static async Task<NetworkCameraCaptureException> ReceiverErrorAsync(Process process, CancellationToken token)
    {
        await process.WaitForExitAsync(token).ConfigureAwait(false);
        // Exit code 2 maps to an unsupported format, 3 to an authentication failure, and any other
        // code to a connection failure.
        return new NetworkCameraCaptureException(process.ExitCode switch
        {
            2 => "network-format-unsupported", 3 => "network-auth-failed", _ => "network-connect-failed"
        });
    }
    // Strict bounded IVF reader for VP8.
    internal static async Task ReceiveVideoAsync(Stream input, ICameraSourceSession session, CancellationTokenSource lifetime)
    {
        var token = lifetime.Token;
        var header = new byte[32];
        await input.ReadExactlyAsync(header, token).ConfigureAwait(false);
        // The 32-byte IVF header must have the DKIF signature, version 0, header length 32 and the
        // VP80 codec. Width must be 1–1280 and height 1–720, which matches the ffmpeg scale
        // limits.
        if (!header.AsSpan(0, 4).SequenceEqual("DKIF"u8) || BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4)) != 0
            || BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6)) != 32 || !header.AsSpan(8, 4).SequenceEqual("VP80"u8)
            || BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(12)) is > 1280 or 0
            || BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(14)) is > 720 or 0)
            throw new NetworkCameraCaptureException("encoder-unavailable");
        // Each call gets a fresh epoch, which is stamped on every frame it pushes.
        var epoch = Guid.NewGuid();
        var start = Stopwatch.GetTimestamp();
        var frame = new byte[12];
        while (true)
        {
            // CancelAfter replaces the earlier timer, so every frame must arrive within 20 seconds
            // of the previous loop iteration.
            lifetime.CancelAfter(TimeSpan.FromSeconds(20));
            // Each 12-byte IVF frame header starts with a little-endian payload length; the
            // remaining 8 bytes are not used.
            await input.ReadExactlyAsync(frame, token).ConfigureAwait(false);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(frame);
            // The length is bounded to 3 bytes–2 MiB before allocating, so a corrupt header cannot
            // request a huge buffer.
            if (length is < 3 or > 2097152) throw new NetworkCameraCaptureException("encoder-unavailable");
            var payload = new byte[length];
            await input.ReadExactlyAsync(payload, token).ConfigureAwait(false);
            // A clear bit 0 in the VP8 frame tag marks a key frame. A key frame must be at least
            // 10 bytes long and carry the 9d 01 2a start code at bytes 3–5.
            var independent = (payload[0] & 1) == 0;
            if (independent && (length < 10 || payload[3] != 0x9d || payload[4] != 0x01 || payload[5] != 0x2a))
                throw new NetworkCameraCaptureException("encoder-unavailable");
            token.ThrowIfCancellationRequested();
            // Elapsed ticks of 100 ns are scaled to a 90 kHz clock: 1 s = 10,000,000 ticks × 9 /
            // 1000 = 90,000.
            var timestamp = (uint)(Stopwatch.GetElapsedTime(start).Ticks * 9 / 1000);
            var result = session.PushFrame(new CameraEncodedFrame(CameraVideoCodec.Vp8, epoch, independent, timestamp, payload));
            // A stale owner ends the loop normally, and RunAsync's finally block then stops both
            // processes.
            if (result == PlayercamPushResult.StaleOwner) break;
        }
    }
    private static async Task StopAsync(Process? process)
    {
        if (process is null) return;
        using (process)
        {
            // The whole process tree is killed. InvalidOperationException from a process that has
            // already gone is ignored, and the wait is not cancellable, so teardown always waits
            // for the exit.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            await process.WaitForExitAsync().ConfigureAwait(false);
        }
    }
}
