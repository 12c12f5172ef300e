/*
 * Plain records pair camera sources with player SteamIds and group sources with their bindings
 * into a snapshot. An exception signals that authorization ended, carrying a caller reason or a
 * default message.
 */
using DORVIDEX.Contracts;

namespace DORVIDEX.Local;

public sealed record CameraPlayerBinding(
    Guid SourceId,
    string SteamId);

public sealed record CameraPlayerSelection(
    string SteamId,
    Guid? SourceId);

public sealed record CameraSourceSnapshot(
    IReadOnlyList<CameraSourceDescriptor> Sources,
    IReadOnlyList<CameraPlayerBinding> Bindings);

public sealed class CameraSourceAuthorizationException : Exception
{
    public CameraSourceAuthorizationException(string? reason = null)
        : base(reason ?? "Camera source authorization ended.")
    {
    }
}
