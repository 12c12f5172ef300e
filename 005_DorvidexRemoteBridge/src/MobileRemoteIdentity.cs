using System.Security.Cryptography.X509Certificates;

namespace Dorvidex.RemoteBridge;

/// <summary>
/// The bridge's TLS certificate (with its private key) and the remote token that paired phones
/// send; both are kept together so a rotation replaces them at once.
/// </summary>
internal sealed record MobileRemoteIdentity(X509Certificate2 Certificate, string Token);
