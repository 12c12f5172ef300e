/*
 * Rotates the mobile remote's pairing and starts a session. RotatePairingAsync takes the lifecycle
 * lock and sets rotationRequired. If a session is running, it stops it and restarts it through
 * StartCoreAsync on the same address, port, bind mode and connection path. StartCoreAsync first
 * checks, in order, for disposal, an existing run, a stop request or cancellation, the address,
 * the port and the connection file. It then loads or rotates the identity, starts the bridge
 * server and publishes the pairing. A start that fails before Running releases what it created in
 * finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;

namespace Dorvidex.RemoteBridge;

public sealed partial class MobileRemoteSession
{
    /// <summary>
    /// Issues new pairing secrets, which revokes every phone paired before. A running session
    /// restarts at once on its address and port with the new identity; a stopped one issues them at
    /// its next start.
    /// </summary>
    public async Task<MobileRemoteStartResult> RotatePairingAsync(CancellationToken cancellationToken = default)
    {
        // Read before waiting for the lock, so any change of stopVersion after this point makes
        // StartCoreAsync return Cancelled instead of restarting.
        var requestedStopVersion = Volatile.Read(ref stopVersion);
        try { await lifecycle.WaitAsync(cancellationToken); }
        catch (OperationCanceledException) { return new(MobileRemoteStartStatus.Cancelled); }
        try
        {
            if (Volatile.Read(ref disposeRequested) != 0) return new(MobileRemoteStartStatus.Disposed);
            // Set even when nothing is running, so the next start calls RotateAsync instead of
            // GetOrCreateAsync and the old pairing is not reused.
            rotationRequired = true;
            if (Status != MobileRemoteSessionStatus.Running || identityAddress is null || connectionPath is null || baseUrl is null)
                return new(MobileRemoteStartStatus.PairingRotated);
            // Captured before StopCoreAsync, so the restart reuses the running session's address,
            // connection path, port and bind mode.
            var (address, path, port, mode) = (identityAddress.ToString(), connectionPath, baseUrl.Port, bindMode);
            await StopCoreAsync();
            return await StartCoreAsync(address, path, port, mode, requestedStopVersion, cancellationToken);
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// Caller holds the lifecycle lock. The address must be a private IPv4 address assigned to an
    /// interface that is up, or loopback for runs on one machine. The cancellation token also
    /// bounds the session's life: once it fires, the session stops.
    /// </summary>
    async Task<MobileRemoteStartResult> StartCoreAsync(string privateIpv4, string localConnectionPath, int port, MobileRemoteBindMode mode, int requestedStopVersion, CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref disposeRequested) != 0) return new(MobileRemoteStartStatus.Disposed);
        if (Status == MobileRemoteSessionStatus.Running) return new(MobileRemoteStartStatus.AlreadyRunning);
        if (requestedStopVersion != Volatile.Read(ref stopVersion) || cancellationToken.IsCancellationRequested) return new(MobileRemoteStartStatus.Cancelled);
        if (!IPAddress.TryParse(privateIpv4, out var address) || address.AddressFamily != AddressFamily.InterNetwork || !Enum.IsDefined(mode) ||
            !IPAddress.IsLoopback(address) && !(MobileRemoteNetworks.IsPrivate(address) && AssignedPrivateAddress(address)))
            return new(MobileRemoteStartStatus.InvalidAddress);
        if (port is < 1 or > 65535) return new(MobileRemoteStartStatus.InvalidPort);
        string path;
        // The connection file is read once here only to prove it is usable now; its content is
        // discarded, since the bridge reads it again for each request.
        try { path = Path.GetFullPath(localConnectionPath); await LocalConnection.ReadAsync(path, cancellationToken); }
        catch (OperationCanceledException) { return new(MobileRemoteStartStatus.Cancelled); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return new(MobileRemoteStartStatus.LocalConnectionUnavailable); }
        SetStatus(MobileRemoteSessionStatus.Starting);
        // rotate holds a snapshot of the flag, so the identity call and the reported
        // PairingRotated or Started status agree.
        var rotate = rotationRequired; var running = false;
        MobileRemoteIdentity? identity = null; RemoteSessionAccess? startedAccess = null; WebApplication? started = null;
        try
        {
            if (IdentityStore is not { } store) return new(MobileRemoteStartStatus.IdentityUnavailable);
            try { identity = rotate ? await store.RotateAsync(address, cancellationToken) : await store.GetOrCreateAsync(address, cancellationToken); }
            catch (OperationCanceledException) { return new(MobileRemoteStartStatus.Cancelled); }
            catch (InvalidDataException) { return new(MobileRemoteStartStatus.PersistedSecretUnreadable); }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // After a failed rotation it is unknown which secret is on disk, so the next start
                // takes whatever is there.
                if (!rotate) return new(MobileRemoteStartStatus.IdentityUnavailable);
                // The flag is cleared even on failure, so the next start uses GetOrCreateAsync on
                // whatever secret ended up on disk.
                rotationRequired = false;
                return new(MobileRemoteStartStatus.SecretCommitUncertain);
            }
            rotationRequired = false;
            startedAccess = new RemoteSessionAccess(identity.Token);
            started = BridgeServer.Create(new BridgeSettings(address, port, mode == MobileRemoteBindMode.AllInterfaces, path), identity.Certificate, startedAccess);
            try { await started.StartAsync(cancellationToken); }
            catch (OperationCanceledException) { return new(MobileRemoteStartStatus.Cancelled); }
            catch (Exception x) when (x is IOException or SocketException or InvalidOperationException)
            { return new(MobileRemoteStartStatus.ListenUnavailable); }
            // A stop requested while the server was starting wins: the call returns Cancelled, and
            // finally disposes the started server, access and certificate.
            if (requestedStopVersion != Volatile.Read(ref stopVersion)) return new(MobileRemoteStartStatus.Cancelled);
            // The pairing carries version 1, host, port, token and the SHA-256 certificate hash in
            // hex, so the certificate the bridge presents can be matched against the pairing.
            var data = new Pairing(1, address.ToString(), port, identity.Token,
                Convert.ToHexString(identity.Certificate.GetCertHash(HashAlgorithmName.SHA256)));
            (app, certificate, access, pairingData, pairing) = (started, identity.Certificate, startedAccess, data, new MobilePairingSecrets(data));
            (baseUrl, connectionPath, bindMode, identityAddress) = (new UriBuilder(Uri.UriSchemeHttps, data.Host, port).Uri, path, mode, address);
            sessionLifetime = cancellationToken;
            // Cancelling the start token later stops the running session; the registration is kept
            // in lifetimeRegistration.
            lifetimeRegistration = cancellationToken.Register(() => _ = StopAsync());
            running = true;
            SetStatus(MobileRemoteSessionStatus.Running);
            return new(rotate ? MobileRemoteStartStatus.PairingRotated : MobileRemoteStartStatus.Started);
        }
        finally
        {
            // A start that did not reach Running releases what it made and settles as stopped.
            if (!running)
            {
                if (started is not null) await started.DisposeAsync();
                startedAccess?.Dispose();
                identity?.Certificate.Dispose();
                // Settles as Disposed when disposal was requested meanwhile and as Stopped
                // otherwise, so a failed start never stays in Starting.
                SetStatus(Volatile.Read(ref disposeRequested) != 0 ? MobileRemoteSessionStatus.Disposed : MobileRemoteSessionStatus.Stopped);
            }
        }
    }
}
