/*
 * Immutable identity and display name of a camera source, optionally expiring.
 */
namespace DORVIDEX.Local;

public sealed record CameraSourceDescriptor(
    Guid Id,
    string Name,
    DateTimeOffset? ExpiresAt = null);
