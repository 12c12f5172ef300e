namespace DORVIDEX.Overlay.Windows;

/// <summary>
/// The USB camera capture that 004 loads by name: the NDI host in USB mode, whose hidden encode
/// page opens the chosen camera with getUserMedia in place of an NDI source and posts back the same
/// VP8 frames. Synthetic gives the browser's fake camera in place of real devices.
/// </summary>
public sealed class UsbCameraCaptureHost : IAsyncDisposable
{
    private readonly NdiCameraCaptureHost host = new(usb: true);

    public UsbCameraCaptureHost() => host.DevicesChanged += () => DevicesChanged?.Invoke();

    public event Action? DevicesChanged;

    public Task InitializeAsync(string profile, bool synthetic) => host.InitializeAsync(profile, synthetic);
    public Task<string> EnumerateAsync(CancellationToken token) => host.EnumerateDevicesAsync(token);
    public Task RunAsync(string sourceId, long owner, string deviceId, Action<byte[], bool, uint> push, Action<string, string?> report, CancellationToken token)
        => host.RunAsync(sourceId, owner, deviceId, push, report, token);
    public ValueTask DisposeAsync() => host.DisposeAsync();
}
