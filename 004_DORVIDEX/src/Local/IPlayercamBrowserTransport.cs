using DORVIDEX.Contracts;

namespace DORVIDEX.Local;

/// <summary>
/// Receives one browser player camera over its joined connection and pushes the frames into the
/// session until cancelled or the camera ends.
/// </summary>
public interface IPlayercamBrowserTransport
{
    Task RunAsync(Guid sourceId, PlayercamConnection connection, ICameraSourceSession session, CancellationToken cancellationToken);
}
