namespace DORVIDEX.Contracts;

/// <summary>
/// One WebRTC ICE server — a STUN or TURN endpoint. Mirrors the browser
/// <c>RTCIceServer</c> shape.
/// <para/>
/// <see cref="Username"/> and <see cref="Credential"/> may be <c>null</c>.
/// </summary>
public sealed record PlayercamIceServer(
  string[] Urls,
  string? Username,
  string? Credential);
