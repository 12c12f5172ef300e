namespace DORVIDEX.Contracts;

/// <summary>
/// How a relay session identifies itself to a camera. A session is either a
/// publisher (<see cref="Publish"/> = true) or a viewer
/// (<see cref="Publish"/> = false). <see cref="MatchId"/> and <see cref="CasterId"/>
/// are optional metadata attached to the session.
/// </summary>
public sealed record PlayercamJoin(
  string Key,
  bool Publish,
  string? MatchId = null,
  string? CasterId = null);
