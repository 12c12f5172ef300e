namespace DORVIDEX.Contracts;

/// <summary>
/// A freshly-created camera plus its owner invite URL.
/// </summary>
public sealed record CreatedPlayercam(CloudPlayercam Camera, string InviteUrl);
