/*
 * Runs USB camera capture through a host type from the overlay assembly, which is loaded into a
 * private load context and called by reflection. EnsureLoaded creates one host under a lock and
 * forwards its DevicesChanged event. PrepareAsync serializes initialization, which receives the
 * profile path and the synthetic flag. EnumerateAsync and RunAsync both initialize first; one
 * checks the JSON device list and the other wires frame and state callbacks into the session.
 * Other failures become UsbCameraCaptureException with a normalized reason code.
 */
using DORVIDEX.Local;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;

namespace DORVIDEX.Maui;

/// <summary>Runs USB camera capture through the overlay host loaded in its own assembly load context.</summary>
public sealed class UsbCameraCapture(string profileDirectory, bool syntheticForTests = false) : IUsbCameraCapture
{
    private sealed class CameraLoadContext(string folder)
        : AssemblyLoadContext("DORVIDEX USB camera capture")
    {
        /// <summary>
        /// Only these three assemblies load from the overlay folder; every other name falls back to
        /// the default context, so Task and Action casts match across the boundary.
        /// </summary>
        protected override System.Reflection.Assembly? Load(System.Reflection.AssemblyName name)
            => name.Name is "DORVIDEX.Overlay.Windows" or "Microsoft.Web.WebView2.Core" or "Microsoft.Web.WebView2.Wpf"
            ? LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll"))
            : null;
    }
    /// <summary>
    /// Passed to the host's InitializeAsync on every prepare.
    /// </summary>
    private readonly bool synthetic = syntheticForTests;
    private readonly object loading = new();
    /// <summary>
    /// Serializes PrepareAsync with a count of one so that initialization calls never overlap.
    /// </summary>
    private readonly SemaphoreSlim initialization = new(1, 1);
    /// <summary>
    /// Resolved once at construction, so a relative path is fixed against the working directory at
    /// that moment.
    /// </summary>
    private readonly string profile = Path.GetFullPath(profileDirectory);
    private object? instance;
    private Type? implementation;
    private bool disposed;

    public event Action? DevicesChanged;

    private void EnsureLoaded()
    {
        lock (loading)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The host and its event subscription are created once; if the constructor throws, a
            // later call retries with a new load context.
            if (instance is not null) return;
            var folder = Path.Combine(AppContext.BaseDirectory, "overlay");
            var context = new CameraLoadContext(folder);
            var assembly = context.LoadFromAssemblyPath(Path.Combine(folder,
                "DORVIDEX.Overlay.Windows.dll"));
            implementation = assembly.GetType("DORVIDEX.Overlay.Windows.UsbCameraCaptureHost", true)!;
            instance = Activator.CreateInstance(implementation)!;
            // The host's event is relayed only while this object is not disposed. Each subscriber
            // runs separately and its exceptions are swallowed, so one failing handler neither
            // skips the others nor throws into the host.
            implementation.GetEvent("DevicesChanged")!.AddEventHandler(instance, (Action)(() =>
            {
                if (Volatile.Read(ref disposed)) return;
                foreach (var handler in DevicesChanged?.GetInvocationList() ?? [])
                    try { ((Action)handler).Invoke(); } catch { }
            }));
        }
    }

    private async Task PrepareAsync(CancellationToken token)
    {
        // The wait precedes the try block, so a cancelled wait releases nothing.
        await initialization.WaitAsync(token).ConfigureAwait(false);
        // WaitAsync stops waiting on cancellation without cancelling the host's initialization
        // task.
        try { EnsureLoaded(); await Invoke<Task>("InitializeAsync", profile, synthetic).WaitAsync(token).ConfigureAwait(false); }
        finally { initialization.Release(); }
    }

    public async Task<IReadOnlyList<UsbCameraDevice>> EnumerateAsync(CancellationToken token)
    {
        try
        {
            await PrepareAsync(token).ConfigureAwait(false);
            var json = await Invoke<Task<string>>("EnumerateAsync", token).ConfigureAwait(false);
            // The text is capped at 262,144 characters and the array at 64 entries.
            if (json.Length > 262_144) throw new InvalidDataException("usb-camera-invalid-devices");
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array ||
                document.RootElement.GetArrayLength() > 64)
                throw new InvalidDataException("usb-camera-invalid-devices");
            var values = new List<UsbCameraDevice>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in document.RootElement.EnumerateArray())
            {
                // A missing or non-string property throws, and that error surfaces as
                // capture-unavailable.
                var id = element.GetProperty("id").GetString();
                var label = element.GetProperty("name").GetString();
                // Ids must be 1 to 1024 characters and labels 1 to 256, with no control
                // characters. Ids may not be the names default or communications, and any
                // duplicate rejects the whole list.
                if (id is not { Length: > 0 and <= 1024 } || label is not { Length: > 0 and <= 256 } ||
                    id is "default" or "communications" || id.Any(char.IsControl) || label.Any(char.IsControl) ||
                    !ids.Add(id))
                    throw new InvalidDataException("usb-camera-invalid-devices");
                values.Add(new UsbCameraDevice(id, label));
            }
            return values;
        }
        catch (OperationCanceledException) { throw; }
        catch (UsbCameraCaptureException) { throw; }
        catch (Exception error) when (error is not OutOfMemoryException) { throw CaptureError(error); }
    }

    public async Task RunAsync(UsbCameraDevice device, ICameraSourceSession session, CancellationToken token)
    {
        try
        {
            await PrepareAsync(token).ConfigureAwait(false);
            // A new epoch per run tags every frame pushed during it.
            var epoch = Guid.NewGuid();
            // Frames are dropped after cancellation, and a StaleOwner result throws inside the
            // host's callback to stop the run.
            Action<byte[], bool, uint> push = (payload, keyFrame, timestamp) =>
            {
                if (token.IsCancellationRequested) return;
                if (session.PushFrame(new CameraEncodedFrame(CameraVideoCodec.Vp8, epoch, keyFrame, timestamp,
                    payload)) == PlayercamPushResult.StaleOwner) throw new OperationCanceledException();
            };
            // State values pass through unchanged; only the reason is normalized.
            Action<string, string?> report = (value, reason) =>
            { if (!token.IsCancellationRequested) session.ReportState(value, null, NormalizeReason(reason)); };
            // Arguments bind by position to the host's RunAsync parameters.
            await Invoke<Task>("RunAsync", session.SourceId.ToString("N"), session.Owner, device.Id,
                push, report, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (UsbCameraCaptureException) { throw; }
        catch (Exception error) when (error is not OutOfMemoryException) { throw CaptureError(error); }
    }

    /// <summary>
    /// Short and prefixed aliases merge into one code, for example busy becomes camera-busy.
    /// Anything unknown becomes capture-unavailable.
    /// </summary>
    private static string? NormalizeReason(string? reason) => reason switch
    {
        null => null,
        "camera-not-found" => "camera-not-found",
        "permission-denied" or "camera-permission-denied" => "camera-permission-denied",
        "busy" or "camera-busy" => "camera-busy",
        "ended" or "camera-ended" => "camera-ended",
        "encoder-unavailable" => "encoder-unavailable",
        _ => "capture-unavailable"
    };
    /// <summary>
    /// The message is treated as a reason code, so usb-camera-invalid-devices from EnumerateAsync
    /// surfaces as capture-unavailable.
    /// </summary>
    private static UsbCameraCaptureException CaptureError(Exception error)
        => new(NormalizeReason(error.Message) ?? "capture-unavailable");

    /// <summary>
    /// Lookup by name needs implementation already set by EnsureLoaded. The inner exception is
    /// rethrown with its original stack so catch filters match its real type.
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
            // Never reached, since Throw always throws.
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        object? owned;
        // Marking the object disposed under the loading lock blocks new hosts and silences the
        // event relay. The host is disposed outside the lock because it is awaited.
        lock (loading) { if (disposed) return; disposed = true; owned = instance; }
        if (owned is IAsyncDisposable value) await value.DisposeAsync().ConfigureAwait(false);
    }
}
