/*
 * Lists UsbCameraDevice values, exposes a DevicesChanged event and runs one device into an
 * ICameraSourceSession, with asynchronous disposal.
 */
namespace DORVIDEX.Local;

public interface IUsbCameraCapture : IAsyncDisposable
{
    event Action? DevicesChanged;
    Task<IReadOnlyList<UsbCameraDevice>> EnumerateAsync(CancellationToken token);
    Task RunAsync(UsbCameraDevice device, ICameraSourceSession session, CancellationToken token);
}
