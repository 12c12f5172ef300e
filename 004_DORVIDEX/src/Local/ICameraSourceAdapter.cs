namespace DORVIDEX.Local;

/// <summary>
/// A provider of camera sources. A null or empty AccessScope keeps its sources unadmitted; a new
/// scope invalidates everything admitted under the old one.
/// </summary>
public interface ICameraSourceAdapter
{
    string Id { get; }
    string? AccessScope { get; }
    Task<CameraSourceSnapshot> GetSourcesAsync(CancellationToken cancellationToken);
    Task RunAsync(CameraSourceDescriptor source, ICameraSourceSession session, CancellationToken cancellationToken);
}
