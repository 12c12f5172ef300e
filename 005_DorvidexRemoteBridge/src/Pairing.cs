namespace Dorvidex.RemoteBridge;

/// <summary>
/// What a phone needs to pair: the bridge's address and port, the remote token, and the SHA-256
/// fingerprint of the bridge certificate that it pins instead of trusting a CA.
/// </summary>
internal sealed record Pairing(int Version, string Host, int Port, string Token, string CertificateSha256);
