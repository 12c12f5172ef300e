namespace Dorvidex.RemoteBridge;

/// <summary>One address a phone can reach this PC on, with its interface name.</summary>
public sealed record MobileRemoteNetwork(string Name, string Address);
