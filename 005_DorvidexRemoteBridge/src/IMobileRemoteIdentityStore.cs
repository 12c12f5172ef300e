/*
 * Declares how a session gets, or replaces, its remote identity for a given IP address.
 */
namespace Dorvidex.RemoteBridge;

internal interface IMobileRemoteIdentityStore
{
    Task<MobileRemoteIdentity> GetOrCreateAsync(System.Net.IPAddress? address, CancellationToken cancellationToken);
    Task<MobileRemoteIdentity> RotateAsync(System.Net.IPAddress? address, CancellationToken cancellationToken);
}
