namespace DORVIDEX.Contracts;

/// <summary>
/// One live-commentary camera in the portable API model. JoinUrl is where a caster's desktop
/// joins the camera's stream.
/// </summary>
public sealed record CloudPlayercam(
  Guid Id,
  string SteamId,
  string Name,
  DateTimeOffset ExpiresAt,
  string ViewerUrl,
  bool IsPlayerPreset = false,
  string? JoinUrl = null);
