/*
 * Runs NDI capture through a host type from the overlay assembly, which is loaded into a private
 * load context and called by reflection using method names. EnsureLoaded creates one host instance
 * under a lock. PrepareAsync also runs the host's InitializeAsync with the profile path, one
 * caller at a time. EnumerateAsync loads the host without initializing it and checks the JSON
 * source list it returns. RunAsync initializes the host and then hands it callbacks that push
 * frames into the session and report state to it. Failures other than cancellation, capture
 * exceptions and out-of-memory become NdiCameraCaptureException with a normalized reason code.
 */
using DORVIDEX.Local;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;

namespace DORVIDEX.Maui;

/// <summary>Runs NDI camera capture through the overlay host loaded in its own assembly load context.</summary>
public sealed class NdiCameraCapture(string profileDirectory, Func<string, nint>? nativeExportsForTests = null) : INdiCameraCapture
{
    /// <summary>
    /// Only the overlay and WebView2 assemblies come from the overlay folder; returning null for
    /// other names defers them to the default context, so runtime types such as Task and Action
    /// stay identical across the boundary and the casts in Invoke succeed.
    /// </summary>
    private sealed class CaptureLoadContext(string folder)
        : AssemblyLoadContext("DORVIDEX NDI camera capture")
    {
        protected override System.Reflection.Assembly? Load(System.Reflection.AssemblyName name)
            => name.Name is "DORVIDEX.Overlay.Windows" or "Microsoft.Web.WebView2.Core" or "Microsoft.Web.WebView2.Wpf"
                ? LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll"))
                : null;
    }
    /// <summary>
    /// Guards instance, implementation and disposed together, so disposal and loading cannot
    /// interleave.
    /// </summary>
    private readonly object loading = new();
    /// <summary>
    /// An async gate with a count of one, because PrepareAsync awaits host work, which a lock
    /// statement cannot do.
    /// </summary>
    private readonly SemaphoreSlim initialization = new(1, 1);
    private readonly string profile = Path.GetFullPath(profileDirectory);
    private object? instance;
    private Type? implementation;
    private bool disposed;

    /// <summary>
    /// If the host constructor throws, instance stays null and the next call builds a fresh load
    /// context and tries again.
    /// </summary>
    private void EnsureLoaded()
    {
        lock (loading)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (instance is not null) return;
            var folder = Path.Combine(AppContext.BaseDirectory, "overlay");
            var context = new CaptureLoadContext(folder);
            var assembly = context.LoadFromAssemblyPath(Path.Combine(folder,
                "DORVIDEX.Overlay.Windows.dll"));
            implementation = assembly.GetType("DORVIDEX.Overlay.Windows.NdiCameraCaptureHost", true)!;
            instance = nativeExportsForTests is null
                ? Activator.CreateInstance(implementation)!
                : Activator.CreateInstance(implementation, nativeExportsForTests)!; // test seam only
        }
    }

    private async Task PrepareAsync(CancellationToken token)
    {
        // The wait sits before the try block, so a cancelled wait never releases a slot it did not
        // take.
        await initialization.WaitAsync(token).ConfigureAwait(false);
        try { EnsureLoaded();
            // InitializeAsync runs on every call; WaitAsync stops waiting when the token is
            // cancelled but does not cancel the host's task.
            await Invoke<Task>("InitializeAsync", profile).WaitAsync(token).ConfigureAwait(false); }
        finally { initialization.Release(); }
    }

    public async Task<IReadOnlyList<NdiCameraSource>> EnumerateAsync(CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            EnsureLoaded();
            var json = await Invoke<Task<string>>("EnumerateAsync", token).ConfigureAwait(false);
            // The raw text is capped at 262,144 characters before parsing, and the array at 128
            // entries.
            if (json.Length > 262_144) throw new InvalidDataException("ndi-invalid-sources");
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array ||
                document.RootElement.GetArrayLength() > 128) throw new InvalidDataException("ndi-invalid-sources");
            var values = new List<NdiCameraSource>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in document.RootElement.EnumerateArray())
            {
                // A missing property or a non-string value throws here; CaptureError then reports
                // ndi-receive-failed.
                var id = element.GetProperty("id").GetString();
                var label = element.GetProperty("name").GetString();
                // Ids must be 1 to 1024 characters and labels 1 to 256, with no control
                // characters. A repeated id rejects the whole list instead of being skipped.
                if (id is not { Length: > 0 and <= 1024 } || label is not { Length: > 0 and <= 256 } ||
                    id.Any(char.IsControl) || label.Any(char.IsControl) || !ids.Add(id))
                    throw new InvalidDataException("ndi-invalid-sources");
                values.Add(new NdiCameraSource(id, label));
            }
            return values;
        }
        catch (OperationCanceledException) { throw; }
        catch (NdiCameraCaptureException) { throw; }
        catch (Exception error) when (error is not OutOfMemoryException) { throw CaptureError(error); }
    }

    public async Task RunAsync(NdiCameraSource source, ICameraSourceSession session, CancellationToken token)
    {
        try
        {
            await PrepareAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // A new epoch per run tags every frame from this run.
            var epoch = Guid.NewGuid();
            // Frames arriving after cancellation are dropped. A StaleOwner result throws inside
            // the host's callback to end the run.
            Action<byte[], bool, uint> push = (payload, keyFrame, timestamp) =>
            {
                if (token.IsCancellationRequested) return;
                if (session.PushFrame(new CameraEncodedFrame(CameraVideoCodec.Vp8, epoch, keyFrame, timestamp,
                    payload)) == PlayercamPushResult.StaleOwner) throw new OperationCanceledException();
            };
            // The host's disconnected state is reported to the session as failed.
            Action<string, string?> report = (value, reason) =>
            {
                if (!token.IsCancellationRequested)
                    session.ReportState(value == "disconnected" ? "failed" : value, null, NormalizeReason(reason));
            };
            // The host method is bound by position, so the argument order must match its parameter
            // list.
            await Invoke<Task>("RunAsync", session.SourceId.ToString("N"), session.Owner, source.Id,
                push, report, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (NdiCameraCaptureException) { throw; }
        catch (Exception error) when (error is not OutOfMemoryException) { throw CaptureError(error); }
    }

    /// <summary>
    /// Known codes pass through, four aliases are renamed, and anything else becomes
    /// ndi-receive-failed, so ndi-frame-invalid becomes ndi-format-unsupported.
    /// </summary>
    private static string? NormalizeReason(string? reason) => reason switch
    {
        null => null,
        "ndi-runtime-missing" or "encoder-unavailable" or "ndi-runtime-incompatible" or
        "ndi-source-not-found" or "ndi-source-ambiguous" or "ndi-receive-failed" or
        "ndi-format-unsupported" => reason,
        "ndi-source-unavailable" => "ndi-source-not-found",
        "ndi-runtime-unavailable" => "ndi-runtime-missing",
        "ndi-encoder-unavailable" => "encoder-unavailable",
        "ndi-frame-invalid" => "ndi-format-unsupported",
        _ => "ndi-receive-failed"
    };
    /// <summary>
    /// The exception message is used as a reason code, so the ndi-invalid-sources error thrown
    /// above ends up as ndi-receive-failed.
    /// </summary>
    private static NdiCameraCaptureException CaptureError(Exception error)
        => new(NormalizeReason(error.Message) ?? "ndi-receive-failed");

    /// <summary>
    /// Methods are looked up by name only, and this is valid only after EnsureLoaded has set
    /// implementation. Reflection wraps host exceptions in TargetInvocationException; rethrowing
    /// the inner exception keeps its stack so callers' catch filters see the real type.
    /// </summary>
    private T Invoke<T>(string method, params object[] arguments)
    {
        try
        {
            return (T)implementation!.GetMethod(method)!.Invoke(instance, arguments)!;
        }
        catch (TargetInvocationException error) when (error.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            // Never reached, because Throw always throws; it lets the block end without returning
            // a value.
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        object? owned;
        // Setting disposed under the loading lock stops EnsureLoaded from creating a host
        // afterwards, and a second call returns early. The host is disposed outside the lock
        // because it is awaited.
        lock (loading) { if (disposed) return; disposed = true; owned = instance; }
        if (owned is IAsyncDisposable value) await value.DisposeAsync().ConfigureAwait(false);
    }
}
