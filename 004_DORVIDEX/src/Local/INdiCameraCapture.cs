/*
 * Lists NdiCameraSource values and runs one of them into an ICameraSourceSession, with
 * asynchronous disposal.
 */
namespace DORVIDEX.Local;

public interface INdiCameraCapture : IAsyncDisposable
{
    Task<IReadOnlyList<NdiCameraSource>> EnumerateAsync(CancellationToken token);
    Task RunAsync(NdiCameraSource source, ICameraSourceSession session, CancellationToken token);
}
