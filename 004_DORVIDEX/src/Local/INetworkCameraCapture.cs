/*
 * Runs a NetworkCameraConnection into an ICameraSourceSession under a cancellation token.
 */
namespace DORVIDEX.Local;

public interface INetworkCameraCapture
{
    Task RunAsync(NetworkCameraConnection connection, ICameraSourceSession session, CancellationToken cancellationToken);
}
