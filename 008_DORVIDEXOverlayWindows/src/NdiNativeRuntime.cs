/*
 * Loads the native NDI library on demand, lists the video sources it finds on the network, and
 * receives video from one named source, passing downscaled BGRA frames and connection state to
 * callbacks. Each public call goes through RunOperation, which runs the work on the thread pool
 * with a token linked to both the caller and the shared shutdown source, and records the task so
 * that DisposeAsync can cancel it and wait for it. GetApi resolves and initializes the native
 * exports once under apiGate and caches them. Both enumeration and receiving use Discover.
 * DisposeAsync cancels all work, waits for outstanding operations, then destroys the runtime and
 * frees the library.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DORVIDEX.Overlay.Windows;

public sealed partial class NdiNativeRuntime : IAsyncDisposable
{
    /// <summary>
    /// File name that LocateRuntime looks for inside each candidate directory.
    /// </summary>
    private const string LibraryName = "Processing.NDI.Lib.x64.dll";
    private const int MaximumSources = 128, MaximumNameBytes = 1024, MaximumUrlBytes = 4096;
    /// <summary>
    /// MaximumFrameBytes limits Stride times Height of an incoming frame, not the size of the
    /// scaled output.
    /// </summary>
    private const int MaximumWidth = 4096, MaximumHeight = 2160, MaximumFrameBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Bounding box for delivered frames: larger frames are shrunk to fit inside it, and smaller
    /// frames keep their size.
    /// </summary>
    private const int OutputWidth = 1280, OutputHeight = 720;
    /// <summary>
    /// The only two FourCC values that TryCopyFrame accepts.
    /// </summary>
    private const uint Bgrx = 0x58524742, Bgra = 0x41524742;
    /// <summary>
    /// throwOnInvalidBytes is true, so malformed UTF-8 or lone surrogates throw instead of being
    /// replaced; ReadUtf8 and IsName catch those exceptions and treat the name as invalid.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Name and Url are copied out of native memory during Discover, so they stay valid after
    /// FindDestroy frees the finder's source array.
    /// </summary>
    private sealed record DiscoveredSource(string Name, string Url);

    private sealed partial class NativeString : IDisposable
    {
        /// <summary>NUL-terminated UTF-8 copy; null gives a null pointer.</summary>
        public NativeString(string? value) => Pointer = Marshal.StringToCoTaskMemUTF8(value);
        /// <summary>
        /// Owned by this instance and freed in Dispose, so the native call that reads it must
        /// finish before disposal.
        /// </summary>
        public nint Pointer { get; }
        public void Dispose() { if (Pointer != 0) Marshal.FreeCoTaskMem(Pointer); }
    }

    /// <summary>
    /// When set, export names are resolved through this function instead of loading a library, and
    /// Api.Library stays 0.
    /// </summary>
    private readonly Func<string, nint>? testExports;
    /// <summary>
    /// Guards disposed, nextOperation, operations and disposal.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Serializes first-time loading of api and its teardown in DisposeAsync.
    /// </summary>
    private readonly object apiGate = new();
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Keyed by a unique id so each task can remove exactly its own entry when it finishes.
    /// </summary>
    private readonly Dictionary<long, Task> operations = new();
    private long nextOperation;
    private bool disposed;
    private Api? api;
    private Task? disposal;

    public NdiNativeRuntime() { }
    public NdiNativeRuntime(Func<string, nint> exportsForTests) => testExports = exportsForTests ?? throw new ArgumentNullException(nameof(exportsForTests));

    /// <summary>
    /// Produces a JSON array of objects whose id is the full source name and whose name is the
    /// display name from DisplayName.
    /// </summary>
    public Task<string> EnumerateAsync(CancellationToken cancellationToken) => RunOperation(token =>
    {
        var sources = Discover(GetApi(token), token)
            .Select(source => new { id = source.Name, name = DisplayName(source.Name) });
        return JsonSerializer.Serialize(sources);
    }, cancellationToken);

    public Task ReceiveAsync(string sourceName, Action<byte[], int, int, long> rawBgra, Action<string, string?> state, CancellationToken cancellationToken)
    {
        // Validation runs before anything is scheduled, so a bad name throws synchronously as
        // "ndi-source-not-found" instead of failing the task.
        ValidateName(sourceName);
        ArgumentNullException.ThrowIfNull(rawBgra); ArgumentNullException.ThrowIfNull(state);
        return RunOperation<object?>(token => { Receive(GetApi(token), sourceName, rawBgra, state, token); return null; }, cancellationToken);
    }

    /// <summary>
    /// Refuses new work after disposal or when the caller's token is already cancelled.
    /// </summary>
    private Task<T> RunOperation<T>(Func<CancellationToken, T> action, CancellationToken caller)
    {
        CancellationTokenSource linked;
        long operation;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            caller.ThrowIfCancellationRequested();
            // Either the caller's cancellation or shutdown stops the operation; the linked source
            // is disposed in the task's own finally.
            linked = CancellationTokenSource.CreateLinkedTokenSource(caller, shutdown.Token);
            operation = ++nextOperation;
            // Passing CancellationToken.None guarantees the delegate starts and its finally runs.
            // The removal in that finally waits on gate, which this thread holds until Add below
            // has run, so the entry always exists when it is removed.
            var task = Task.Run(() =>
            {
                try { linked.Token.ThrowIfCancellationRequested(); return action(linked.Token); }
                finally { linked.Dispose(); lock (gate) operations.Remove(operation); }
            }, CancellationToken.None);
            operations.Add(operation, task);
            return task;
        }
    }

    /// <summary>
    /// Later calls return the cached Api; a failed load leaves api null so the next call tries
    /// again.
    /// </summary>
    private Api GetApi(CancellationToken token)
    {
        lock (apiGate)
        {
            token.ThrowIfCancellationRequested();
            if (api != null) return api;
            nint library = 0;
            // On failure any loaded library is freed. Cancellation and the
            // InvalidOperationException reasons are rethrown unchanged, and any other exception
            // becomes "ndi-runtime-incompatible".
            try
            {
                Func<string, nint> resolve;
                if (testExports != null) resolve = testExports;
                else
                {
                    // The library file is the x64 Windows build, so any other platform or
                    // architecture is rejected before trying to load it.
                    if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64)
                        throw Failure("ndi-runtime-incompatible");
                    var path = LocateRuntime();
                    token.ThrowIfCancellationRequested();
                    // Dependencies of the loaded DLL are searched for in its own directory and in
                    // System32.
                    library = NativeLibrary.Load(path, typeof(NdiNativeRuntime).Assembly, DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32);
                    // A missing export maps to 0, which the Api constructor turns into
                    // "ndi-runtime-incompatible".
                    resolve = name => NativeLibrary.TryGetExport(library, name, out var pointer) ? pointer : 0;
                }
                var loaded = new Api(resolve, library);
                token.ThrowIfCancellationRequested();
                // Initialized is set only after success, so DisposeAsync calls Destroy only on a
                // runtime that started.
                if (!loaded.Initialize()) throw Failure("ndi-runtime-incompatible");
                loaded.Initialized = true;
                api = loaded;
                return loaded;
            }
            catch (OperationCanceledException) { if (library != 0) NativeLibrary.Free(library); throw; }
            catch (InvalidOperationException) { if (library != 0) NativeLibrary.Free(library); throw; }
            catch { if (library != 0) NativeLibrary.Free(library); throw Failure("ndi-runtime-incompatible"); }
        }
    }

    /// <summary>
    /// Candidates are tried in order: the V6 and then V5 environment variables, then the default
    /// NDI 6 and NDI 5 folders under Program Files. The first directory that contains the library
    /// wins, and duplicates are compared without regard to case.
    /// </summary>
    public static string LocateRuntime()
    {
        var candidates = new List<string>();
        foreach (var name in new[] { "NDI_RUNTIME_DIR_V6", "NDI_RUNTIME_DIR_V5" })
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(value)) candidates.Add(value);
        }
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrWhiteSpace(programFiles))
        {
            candidates.Add(Path.Combine(programFiles, "NDI", "NDI 6 Runtime", "v6"));
            candidates.Add(Path.Combine(programFiles, "NDI", "NDI 6 Runtime"));
            candidates.Add(Path.Combine(programFiles, "NDI", "NDI 5 Runtime", "v5"));
            candidates.Add(Path.Combine(programFiles, "NDI", "NDI 5 Runtime"));
        }
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A malformed path or an access error skips this candidate instead of aborting the
            // search.
            try
            {
                // Accepts only drive-rooted paths such as "C:\NDI". Relative paths, UNC paths,
                // "C:foo" and any path with another colon after the drive are skipped.
                if (candidate.Length < 3 || !char.IsAsciiLetter(candidate[0]) || candidate[1] != ':' ||
                    candidate[2] != '\\' || candidate.AsSpan(2).Contains(':')) continue;
                var directory = Path.GetFullPath(candidate);
                if (!Path.IsPathFullyQualified(directory)) continue;
                var library = Path.Combine(directory, LibraryName);
                if (File.Exists(library)) return library;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException) { }
        }
        // Reached only when no candidate directory contains the library.
        throw Failure("ndi-runtime-missing");
    }

    /// <summary>
    /// Creates a finder that includes local sources, waits a fixed two seconds in 100 ms slices so
    /// cancellation is checked between slices, then takes one snapshot of the current sources.
    /// </summary>
    private static IReadOnlyList<DiscoveredSource> Discover(Api runtime, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var settings = new FindCreateSettings { ShowLocalSources = 1 };
        var finder = runtime.FindCreate(ref settings);
        if (finder == 0) throw Failure("ndi-receive-failed");
        try
        {
            var timer = Stopwatch.StartNew();
            while (timer.Elapsed < TimeSpan.FromSeconds(2)) { token.ThrowIfCancellationRequested(); runtime.FindWait(finder, 100); }
            token.ThrowIfCancellationRequested();
            var first = runtime.FindGetSources(finder, out var count);
            // A count above 128, or a nonzero count with a null array, is treated as a failed
            // discovery.
            if (count > MaximumSources || (count != 0 && first == 0)) throw Failure("ndi-receive-failed");
            var size = Marshal.SizeOf<Source>();
            var sources = new List<DiscoveredSource>((int)count);
            // The native result is a contiguous array of Source structs, read at offset i times
            // the struct size.
            for (var i = 0; i < checked((int)count); i++)
            {
                token.ThrowIfCancellationRequested();
                var source = Marshal.PtrToStructure<Source>(first + checked(i * size));
                var name = ReadUtf8(source.Name, MaximumNameBytes); var url = ReadUtf8(source.Url, MaximumUrlBytes);
                // Entries with an unreadable or invalid name are dropped silently. The URL may be
                // null, which NativeString passes on as a null pointer.
                if (name != null && IsName(name)) sources.Add(new DiscoveredSource(name, url!));
            }
            // Receive matches sources by exact name, so duplicate names make the choice ambiguous
            // and fail the whole discovery.
            if (sources.Select(source => source.Name).Distinct(StringComparer.Ordinal).Count() != sources.Count)
                throw Failure("ndi-source-ambiguous");
            return sources;
        }
        finally { runtime.FindDestroy(finder); }
    }

    /// <summary>
    /// Loops until cancelled: discover, connect, capture frames until the native call reports an
    /// error or 10 s pass without frames, destroy the receiver, back off, and repeat. The backoff
    /// doubles up to a cap, 250, 500, 1000, 2000, 4000, 5000 ms, and resets to 250 when a frame is
    /// delivered.
    /// </summary>
    private static void Receive(Api runtime, string sourceName, Action<byte[], int, int, long> rawBgra, Action<string, string?> state, CancellationToken token)
    {
        var sourceClock = Stopwatch.StartNew();
        long lastTimestamp = -1;
        var backoffMilliseconds = 250;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            state("connecting", null);
            // Discover has already rejected duplicate names, so SingleOrDefault cannot throw here.
            var source = Discover(runtime, token).SingleOrDefault(candidate => candidate.Name == sourceName);
            if (source == null) { state("disconnected", "ndi-source-not-found"); Pause(backoffMilliseconds, token); backoffMilliseconds = Math.Min(backoffMilliseconds * 2, 5000); continue; }
            // These using declarations last until the end of the loop iteration, so the strings
            // are freed only after ReceiveDestroy in the inner finally.
            using var name = new NativeString(source.Name);
            using var url = new NativeString(source.Url);
            using var receiverName = new NativeString("dorviDex Camera Input");
            var settings = new ReceiverCreateSettings
            {
                Source = new Source { Name = name.Pointer, Url = url.Pointer },
                ColorFormat = 0, Bandwidth = 100, AllowVideoFields = 0, ReceiverName = receiverName.Pointer
            };
            token.ThrowIfCancellationRequested();
            var receiver = runtime.ReceiveCreate(ref settings);
            if (receiver == 0) { state("disconnected", "ndi-receive-failed"); Pause(backoffMilliseconds, token); backoffMilliseconds = Math.Min(backoffMilliseconds * 2, 5000); continue; }
            try
            {
                // Per-connection state; lastFrame starts at connect time, so the silence timeouts
                // below also cover a source that never sends a frame.
                var lastFrame = sourceClock.Elapsed; double? nextDue = null; var connected = false; var disconnectedReported = false;
                while (!token.IsCancellationRequested)
                {
                    VideoFrame frame = default;
                    // Waits up to 100 ms for a frame. Only return value 1 delivers video, and 4
                    // ends this connection.
                    var captured = runtime.ReceiveCapture(receiver, ref frame, 0, 0, 100);
                    byte[]? pixels = null; int width = 0, height = 0;
                    if (captured == 1)
                    {
                        try
                        {
                            token.ThrowIfCancellationRequested(); lastFrame = sourceClock.Elapsed;
                            var due = NextFrameDeadline(lastFrame.Ticks, nextDue);
                            // A frame that arrives too early is dropped. The continue still runs
                            // the finally, so the native frame is always freed, and lastFrame has
                            // already advanced.
                            if (!due.HasValue) continue;
                            // Each unsupported frame reports "disconnected" again; this report is
                            // not throttled.
                            if (!TryCopyFrame(frame, out pixels, out width, out height)) { if (connected) connected = false; state("disconnected", "ndi-format-unsupported"); continue; }
                            // The pacing deadline advances only for frames that were actually
                            // copied.
                            nextDue = due;
                        }
                        finally { runtime.FreeVideo(receiver, ref frame); }
                        token.ThrowIfCancellationRequested();
                        // Microseconds on sourceClock (100 ns ticks divided by 10), forced to
                        // increase strictly across reconnects; if the last value was 5000 and the
                        // clock also gives 5000, 5001 is used.
                        var timestamp = Math.Max(lastTimestamp + 1, lastFrame.Ticks / 10);
                        lastTimestamp = timestamp; rawBgra(pixels!, width, height, timestamp); token.ThrowIfCancellationRequested();
                        // Runs on the first delivered frame of each connection and resets the
                        // reconnect backoff.
                        if (!connected) { state("connected", null); connected = true; disconnectedReported = false; backoffMilliseconds = 250; }
                    }
                    else if (captured == 4) { state("disconnected", "ndi-receive-failed"); break; }
                    else if (sourceClock.Elapsed - lastFrame >= TimeSpan.FromSeconds(1) && !disconnectedReported) { connected = false; disconnectedReported = true; state("disconnected", "ndi-source-not-found"); }
                    // After 1 s without frames the source is reported lost once; after 10 s the
                    // receiver is dropped and discovery starts again.
                    if (sourceClock.Elapsed - lastFrame >= TimeSpan.FromSeconds(10)) break;
                }
                // After cancellation this throws, so the task ends cancelled rather than looping
                // again.
                token.ThrowIfCancellationRequested();
            }
            finally { runtime.ReceiveDestroy(receiver); }
            Pause(backoffMilliseconds, token); backoffMilliseconds = Math.Min(backoffMilliseconds * 2, 5000);
        }
    }

    /// <summary>
    /// Paces delivery to about 30 fps, with frameTicks = 333,333.33. With no earlier deadline,
    /// arrival 1,000,000 gives due = max(1,333,333.33, 1,166,666.67). Arrival 1,100,000 is more
    /// than a quarter frame before 1,333,333.33 and returns null. Arrival 1,260,000 returns
    /// 1,666,666.67. An arrival a whole frame late restarts the schedule from that arrival.
    /// </summary>
    internal static double? NextFrameDeadline(long arrivalTicks, double? nextDue)
    {
        const double frameTicks = TimeSpan.TicksPerSecond / 30d;
        var due = nextDue ?? arrivalTicks;
        if (arrivalTicks < due - frameTicks / 4) return null;
        if (arrivalTicks >= due + frameTicks) return arrivalTicks + frameTicks;
        return Math.Max(due + frameTicks, arrivalTicks + frameTicks / 2);
    }

    /// <summary>
    /// Validates the frame, shrinks it to fit the output box with nearest-neighbour sampling, and
    /// forces every alpha byte to 255. On any rejection or overflow, pixels is null and the sizes
    /// are 0.
    /// </summary>
    public static bool TryCopyFrame(VideoFrame frame, out byte[]? pixels, out int width, out int height)
    {
        pixels = null; width = height = 0;
        if (frame.Width < 2 || frame.Height < 2 || frame.Width > MaximumWidth || frame.Height > MaximumHeight ||
            frame.Data == 0 || (frame.FourCC != Bgra && frame.FourCC != Bgrx) || frame.Format != 1) return false;
        try
        {
            var rowBytes = checked(frame.Width * 4);
            // The stride may include padding but must cover a full row, and the total buffer is
            // capped at 64 MiB.
            if (frame.Stride < rowBytes || checked((long)frame.Stride * frame.Height) > MaximumFrameBytes) return false;
            // Bounded "contain" scaling, never upscaling or cropping.
            var nativeScale = Math.Min(1d, Math.Min((double)OutputWidth / frame.Width, (double)OutputHeight / frame.Height));
            // 1920x1080 gives scale 0.6667 and 1280x720; 4096x2160 gives min(0.3125, 0.3333) =
            // 0.3125 and 1280x675.
            width = Math.Max(2, (int)Math.Floor(frame.Width * nativeScale));
            height = Math.Max(2, (int)Math.Floor(frame.Height * nativeScale));
            var outputRowBytes = checked(width * 4);
            var output = new byte[checked(outputRowBytes * height)];
            // Width is unchanged only when the scale is 1, so the height is unchanged too and
            // whole rows can be copied directly.
            byte[]? nativeRow = width == frame.Width ? null : new byte[rowBytes];
            for (var y = 0; y < height; y++)
            {
                // Nearest source row: y times sourceHeight divided by outputHeight, so row 1 of
                // 720 output rows maps to row 1 of 1080.
                var sourceY = checked((int)((long)y * frame.Height / height));
                var sourceRow = frame.Data + checked(sourceY * frame.Stride);
                var outputOffset = y * outputRowBytes;
                if (nativeRow == null) Marshal.Copy(sourceRow, output, outputOffset, outputRowBytes);
                else
                {
                    Marshal.Copy(sourceRow, nativeRow, 0, rowBytes);
                    for (var x = 0; x < width; x++)
                    {
                        // Nearest source column, turned into a byte offset of 4 bytes per pixel.
                        var sourceX = checked((int)((long)x * frame.Width / width)) * 4;
                        var offset = outputOffset + x * 4;
                        output[offset] = nativeRow[sourceX]; output[offset + 1] = nativeRow[sourceX + 1]; output[offset + 2] = nativeRow[sourceX + 2];
                    }
                }
                // Every pixel in both paths becomes opaque, including the undefined fourth byte of
                // BGRX frames.
                for (var alpha = outputOffset + 3; alpha < outputOffset + outputRowBytes; alpha += 4) output[alpha] = 255;
            }
            pixels = output; return true;
        }
        catch (OverflowException) { width = height = 0; return false; }
    }

    /// <summary>
    /// WaitOne returns true only when the token is signalled, and then this throws; otherwise the
    /// full pause has elapsed.
    /// </summary>
    private static void Pause(int milliseconds, CancellationToken token) { if (token.WaitHandle.WaitOne(milliseconds)) token.ThrowIfCancellationRequested(); }

    /// <summary>
    /// Reads one byte at a time so it never reads past the terminator. It returns null for a null
    /// pointer, for more than maximum bytes before the terminator, or for invalid UTF-8.
    /// </summary>
    private static string? ReadUtf8(nint pointer, int maximum)
    {
        if (pointer == 0) return null;
        var bytes = new List<byte>();
        for (var i = 0; i <= maximum; i++)
        {
            var value = Marshal.ReadByte(pointer, i);
            if (value == 0) { try { return Utf8.GetString(bytes.ToArray()); } catch (DecoderFallbackException) { return null; } }
            // A terminator at index maximum was already accepted above, so exactly maximum content
            // bytes are allowed.
            if (i == maximum) return null;
            bytes.Add(value);
        }
        return null;
    }

    /// <summary>
    /// Cuts to 256 UTF-16 chars, or to 255 when the cut would split a surrogate pair.
    /// </summary>
    private static string DisplayName(string value) => value.Length > 256 ? value[..(char.IsHighSurrogate(value[255]) ? 255 : 256)] : value;
    private static bool IsName(string value)
    {
        // The length check is a cheap early filter, since the UTF-8 byte count is never lower than
        // the UTF-16 length.
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumNameBytes || value.Any(char.IsControl)) return false;
        try { return Utf8.GetByteCount(value) <= MaximumNameBytes; }
        catch (EncoderFallbackException) { return false; }
    }
    /// <summary>
    /// The reason codes are passed as exception messages.
    /// </summary>
    private static void ValidateName(string? value) { if (value == null || !IsName(value)) throw Failure("ndi-source-not-found"); }
    private static InvalidOperationException Failure(string reason) => new(reason);

    /// <summary>
    /// Idempotent: repeated calls return the same task. Native teardown waits until every recorded
    /// operation has finished, so no operation is still using the delegates when Destroy and Free
    /// run.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            if (disposal != null) return new ValueTask(disposal);
            disposed = true;
            disposal = Task.Run(async () =>
            {
                Task[] pending;
                await shutdown.CancelAsync().ConfigureAwait(false);
                // Copied under gate; disposed is already set, so RunOperation cannot add entries
                // after this snapshot.
                lock (gate) pending = operations.Values.ToArray();
                try { await Task.WhenAll(pending).ConfigureAwait(false); }
                catch (Exception ex) when (!(ex is OutOfMemoryException)) { }
                lock (apiGate)
                {
                    if (api != null)
                    {
                        try { if (api.Initialized) api.Destroy(); }
                        finally { if (api.Library != 0) NativeLibrary.Free(api.Library); api = null; }
                    }
                }
                shutdown.Dispose();
            });
            return new ValueTask(disposal);
        }
    }

    /// <summary>
    /// Cdecl delegates matching the native exports; the bool results are marshalled as one byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] public delegate bool InitializeDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void DestroyDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate nint FindCreateDelegate(ref FindCreateSettings settings);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate nint FindGetSourcesDelegate(nint finder, out uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] public delegate bool FindWaitDelegate(nint finder, uint milliseconds);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ObjectDestroyDelegate(nint instance);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate nint ReceiveCreateDelegate(ref ReceiverCreateSettings settings);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int ReceiveCaptureDelegate(nint receiver, ref VideoFrame video, nint audio, nint metadata, uint milliseconds);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void FreeVideoDelegate(nint receiver, ref VideoFrame frame);

    /// <summary>
    /// Default sequential layout; the field order and types must match the native structs exactly.
    /// </summary>
    public struct FindCreateSettings { public byte ShowLocalSources; public nint Groups; public nint ExtraIps; }
    public struct Source { public nint Name; public nint Url; }
    public struct ReceiverCreateSettings { public Source Source; public int ColorFormat, Bandwidth; public byte AllowVideoFields; public nint ReceiverName; }
    public struct VideoFrame
    {
        public int Width, Height; public uint FourCC; public int FrameRateN, FrameRateD; public float AspectRatio;
        public int Format; public long Timecode; public nint Data; public int Stride; public nint Metadata; public long Timestamp;
    }

    /// <summary>
    /// All ten exports are resolved eagerly in the constructor, so a missing one fails before
    /// Initialize is ever called.
    /// </summary>
    private sealed class Api
    {
        /// <summary>
        /// Library is 0 when exports come from the test function, so DisposeAsync skips
        /// NativeLibrary.Free.
        /// </summary>
        public readonly nint Library; public bool Initialized;
        public readonly InitializeDelegate Initialize; public readonly DestroyDelegate Destroy;
        public readonly FindCreateDelegate FindCreate; public readonly FindGetSourcesDelegate FindGetSources;
        public readonly FindWaitDelegate FindWait; public readonly ObjectDestroyDelegate FindDestroy;
        public readonly ObjectDestroyDelegate ReceiveDestroy; public readonly ReceiveCreateDelegate ReceiveCreate;
        public readonly ReceiveCaptureDelegate ReceiveCapture; public readonly FreeVideoDelegate FreeVideo;
        public Api(Func<string, nint> resolve, nint library)
        {
            Library = library;
            T Function<T>(string name) where T : Delegate { var p = resolve(name); if (p == 0) throw Failure("ndi-runtime-incompatible"); return Marshal.GetDelegateForFunctionPointer<T>(p); }
            Initialize = Function<InitializeDelegate>("NDIlib_initialize"); Destroy = Function<DestroyDelegate>("NDIlib_destroy");
            FindCreate = Function<FindCreateDelegate>("NDIlib_find_create_v2"); FindGetSources = Function<FindGetSourcesDelegate>("NDIlib_find_get_current_sources");
            FindWait = Function<FindWaitDelegate>("NDIlib_find_wait_for_sources"); FindDestroy = Function<ObjectDestroyDelegate>("NDIlib_find_destroy");
            ReceiveCreate = Function<ReceiveCreateDelegate>("NDIlib_recv_create_v3"); ReceiveCapture = Function<ReceiveCaptureDelegate>("NDIlib_recv_capture_v3");
            ReceiveDestroy = Function<ObjectDestroyDelegate>("NDIlib_recv_destroy"); FreeVideo = Function<FreeVideoDelegate>("NDIlib_recv_free_video_v2");
        }
    }
}
