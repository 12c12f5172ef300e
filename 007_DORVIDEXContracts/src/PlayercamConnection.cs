namespace DORVIDEX.Contracts;

/// <summary>
/// What the desktop needs to run one playercam WebRTC session: the transport,
/// the signaling URL and ticket, the ICE servers both sides hand their
/// <c>RTCPeerConnection</c>, and when the connection expires.
/// </summary>
public sealed record PlayercamConnection(
  string Transport,
  string SignalingUrl,
  string Ticket,
  PlayercamIceServer[] IceServers,
  DateTimeOffset ExpiresAt);
