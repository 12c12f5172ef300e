using System.Net;

namespace Dorvidex.RemoteBridge;

/// <summary>
/// Where the bridge listens (one address, or every interface when AllInterfaces is set) and the
/// local service's connection file that it forwards to.
/// </summary>
internal sealed record BridgeSettings(IPAddress ListenAddress, int Port, bool AllInterfaces, string ConnectionPath);
