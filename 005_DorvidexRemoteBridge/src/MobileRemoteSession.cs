/*
 * Runs a mobile remote session through a lifecycle of start, stop, fallback export of pairing data
 * and dispose. One semaphore serializes these operations and guards the shared fields: app,
 * certificate, access, pairing and the paths it owns. StopAsync revokes access and invalidates the
 * pairing at once, outside the semaphore, then does the teardown while holding it. Status changes
 * go through SetStatus, which raises Changed only when the value really changes.
 * RemoteSessionAccess checks bearer tokens in request headers and signals revocation through a
 * cancellation token.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Net;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

namespace Dorvidex.RemoteBridge;

public sealed partial class MobileRemoteSession : IAsyncDisposable
{
    /// <summary>
    /// status stores the enum as an int so Interlocked and Volatile can act on it; stopVersion
    /// counts stop requests and disposeRequested is a 0/1 flag.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1); private IMobileRemoteIdentityStore? identityStore; private readonly Func<string>? identityDirectoryFactory; private int status, disposeRequested, stopVersion;
    WebApplication? app; X509Certificate2? certificate; RemoteSessionAccess? access; MobilePairingSecrets? pairing; Pairing? pairingData; Uri? baseUrl; string? connectionPath;
    MobileRemoteBindMode bindMode; IPAddress? identityAddress; bool rotationRequired;
    /// <summary>
    /// Paths are matched without regard to case on Windows, so two spellings of one file there
    /// count as one entry.
    /// </summary>
    readonly HashSet<string> ownedPairingPaths = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    CancellationTokenRegistration lifetimeRegistration; CancellationToken sessionLifetime;
    public MobileRemoteSession() { }
    public MobileRemoteSession(string identityDirectory) : this(new WindowsMobileRemoteIdentityStore(identityDirectory)) { }
    public MobileRemoteSession(Func<string> identityDirectory) { identityDirectoryFactory = identityDirectory ?? throw new ArgumentNullException(nameof(identityDirectory)); }
    internal MobileRemoteSession(IMobileRemoteIdentityStore identityStore) => this.identityStore = identityStore;
    /// <summary>
    /// The store is built from the factory on first access and cached after that.
    /// </summary>
    IMobileRemoteIdentityStore IdentityStore => identityStore ??= identityDirectoryFactory is null ? null! : new WindowsMobileRemoteIdentityStore(identityDirectoryFactory());
    public MobileRemoteSessionStatus Status => (MobileRemoteSessionStatus)Volatile.Read(ref status);
    public Uri? BaseUrl => Status == MobileRemoteSessionStatus.Running ? Volatile.Read(ref baseUrl) : null;
    [JsonIgnore] public MobilePairingSecrets? Pairing => Status == MobileRemoteSessionStatus.Running ? Volatile.Read(ref pairing) : null;
    public event EventHandler? Changed;
    public Task<MobileRemoteStartResult> StartAsync(string privateIpv4, string localConnectionPath, int port = 49495, CancellationToken cancellationToken = default) =>
        StartAsync(privateIpv4, localConnectionPath, port, MobileRemoteBindMode.SelectedInterface, cancellationToken);
    public async Task<MobileRemoteStartResult> StartAsync(string privateIpv4, string localConnectionPath, int port, MobileRemoteBindMode bindMode, CancellationToken cancellationToken = default)
    {
        // This is read before waiting on the lock, so a StopAsync that runs while this start waits
        // raises stopVersion above the captured value, and the start can detect the stop.
        var requestedStopVersion = Volatile.Read(ref stopVersion);
        try { await lifecycle.WaitAsync(cancellationToken); }
        catch (OperationCanceledException) { return new(MobileRemoteStartStatus.Cancelled); }
        try { return await StartCoreAsync(privateIpv4, localConnectionPath, port, bindMode, requestedStopVersion, cancellationToken); }
        finally { lifecycle.Release(); }
    }
    public Task StopAsync()
    {
        Interlocked.Increment(ref stopVersion);
        // Revoking before taking the lock cuts off access at once, even while another lifecycle
        // call holds the lock.
        Volatile.Read(ref access)?.Revoke();
        Volatile.Read(ref pairing)?.Invalidate();
        // Only Starting or Running move to Stopping; Stopped and Disposed stay as they are.
        if (Status is MobileRemoteSessionStatus.Starting or MobileRemoteSessionStatus.Running) SetStatus(MobileRemoteSessionStatus.Stopping);
        return StopSerializedAsync();
    }
    async Task StopSerializedAsync()
    {
        await lifecycle.WaitAsync();
        try { await StopCoreAsync(); }
        finally { lifecycle.Release(); }
    }
    async Task StopCoreAsync()
    {
        // Fields are copied out and then cleared before any await, so readers see the session as
        // gone while teardown is still running.
        var previousApp = app; var previousCertificate = certificate; var previousAccess = access; var previousToken = pairingData?.Token;
        previousAccess?.Revoke(); pairing?.Invalidate();
        app = null; certificate = null; access = null; pairing = null; pairingData = null; baseUrl = null; connectionPath = null;
        lifetimeRegistration.Dispose(); lifetimeRegistration = default; sessionLifetime = default;
        try
        {
            if (previousApp is not null)
            {
                // Stopping the app gets five seconds; a timeout is ignored and the app is disposed
                // either way.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try { await previousApp.StopAsync(timeout.Token); }
                catch (OperationCanceledException) { }
                finally { await previousApp.DisposeAsync(); }
            }
        }
        finally
        {
            previousAccess?.Dispose();
            previousCertificate?.Dispose();
            // Each exported file is removed only against the old token; the set is cleared even
            // when there was no token.
            if (previousToken is not null)
                foreach (var path in ownedPairingPaths) await PairingFile.RemoveIfOwnedAsync(path, previousToken);
            ownedPairingPaths.Clear();
            // When disposal was requested the final state is Disposed, for example after
            // DisposeAsync, and otherwise Stopped.
            SetStatus(Volatile.Read(ref disposeRequested) != 0 ? MobileRemoteSessionStatus.Disposed : MobileRemoteSessionStatus.Stopped);
        }
    }
    public Task<MobileRemoteExportStatus> ExportFallbackAsync(string path, CancellationToken cancellationToken = default) =>
        ExportFallbackCoreAsync(path, null, cancellationToken);
    /// <summary>
    /// A null expectedPairing gives NotRunning instead of falling back to the overload that takes
    /// no expected pairing.
    /// </summary>
    public Task<MobileRemoteExportStatus> ExportFallbackAsync(string path, MobilePairingSecrets expectedPairing, CancellationToken cancellationToken = default) =>
        expectedPairing is not null ? ExportFallbackCoreAsync(path, expectedPairing, cancellationToken) : Task.FromResult(MobileRemoteExportStatus.NotRunning);
    async Task<MobileRemoteExportStatus> ExportFallbackCoreAsync(string path, MobilePairingSecrets? expectedPairing, CancellationToken cancellationToken)
    {
        try { await lifecycle.WaitAsync(cancellationToken); }
        catch (OperationCanceledException) { return MobileRemoteExportStatus.Cancelled; }
        try
        {
            // The reference check makes sure the export writes the same pairing instance the
            // caller holds, not one created by a later restart.
            if (Status != MobileRemoteSessionStatus.Running || pairing?.IsValid != true || pairingData is null || (expectedPairing is not null && !ReferenceEquals(expectedPairing, pairing))) return MobileRemoteExportStatus.NotRunning;
            string target;
            try
            {
                target = Path.GetFullPath(path);
                // Writing over the live connection file is refused, with the same case rule as
                // ownedPairingPaths.
                if (string.Equals(target, connectionPath, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return MobileRemoteExportStatus.InvalidPath;
            }
            catch (Exception x) when (x is ArgumentException or NotSupportedException or PathTooLongException) { return MobileRemoteExportStatus.InvalidPath; }
            if (cancellationToken.IsCancellationRequested) return MobileRemoteExportStatus.Cancelled;
            // Cancellation is checked only before the write starts; once the write begins, it runs
            // to the end.
            try { await PairingFile.WriteAsync(target, pairingData, true); }
            catch (Exception x) when (x is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException) { return MobileRemoteExportStatus.WriteFailed; }
            // The path is recorded so StopCoreAsync can remove this file later.
            ownedPairingPaths.Add(target);
            return MobileRemoteExportStatus.Saved;
        }
        finally { lifecycle.Release(); }
    }
    public ValueTask DisposeAsync()
    {
        // The flag is set before StopAsync so that teardown ends in Disposed and not Stopped.
        Interlocked.Exchange(ref disposeRequested, 1);
        return new ValueTask(StopAsync());
    }
    void SetStatus(MobileRemoteSessionStatus value)
    {
        // Exchange returns the previous value, so setting the same status twice raises no event.
        if (Interlocked.Exchange(ref status, (int)value) == (int)value) return;
        var handlers = Changed;
        if (handlers is null) return;
        foreach (EventHandler handler in handlers.GetInvocationList())
        {
            // Each handler runs on its own and its exceptions are swallowed, so one failing
            // subscriber cannot stop the others or break teardown.
            try { handler(this, EventArgs.Empty); }
            catch { }
        }
    }
    public override string ToString() => $"dorviDex mobile session: {Status}";
    /// <summary>
    /// Returns true only if an interface that is up has exactly this unicast address; an
    /// enumeration failure gives false.
    /// </summary>
    static bool AssignedPrivateAddress(IPAddress address)
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(n => n.Address.Equals(address));
        }
        catch (NetworkInformationException) { return false; }
    }
}
sealed class RemoteSessionAccess : IDisposable
{
    /// <summary>
    /// expected holds the token's ASCII bytes; gate serializes checks against revocation and
    /// disposal.
    /// </summary>
    readonly object gate = new(); readonly byte[] expected; readonly CancellationTokenSource stopped = new(); bool revoked;
    public RemoteSessionAccess(string token) => expected = System.Text.Encoding.ASCII.GetBytes(token);
    public CancellationToken Revocation => stopped.Token;
    public bool Accepts(IHeaderDictionary headers)
    {
        lock (gate)
        {
            // Requests with no Authorization value or with several are rejected.
            if (revoked || headers.Authorization.Count != 1) return false;
            var value = headers.Authorization[0];
            return value is not null &&
                value.StartsWith("Bearer ", StringComparison.Ordinal) &&
                value.Length == expected.Length + 7 &&
                System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(value.Substring(7)), expected);
        }
    }
    /// <summary>
    /// Revocation happens only once and cancels the Revocation token.
    /// </summary>
    public void Revoke() { lock (gate) { if (revoked) return; revoked = true; stopped.Cancel(); } }
    public void Dispose()
    {
        lock (gate)
        {
            if (!revoked) { revoked = true; stopped.Cancel(); }
            // The token bytes are wiped; since revoked is already true, Accepts never reads them
            // afterwards.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(expected);
            stopped.Dispose();
        }
    }
}
