namespace DORVIDEX.Contracts;

/// <summary>
/// One live-commentary camera in the portable API model.
/// </summary>
public sealed record CloudPlayercam(
  Guid Id,
  string SteamId,
  string Name,
  DateTimeOffset ExpiresAt,
  string ViewerUrl,
  bool IsPlayerPreset = false);
