namespace Dorvidex.RemoteBridge;

/// <summary>A start or rotation succeeded when the bridge runs (or will issue new secrets) afterwards.</summary>
public sealed record MobileRemoteStartResult(MobileRemoteStartStatus Status)
{
    public bool Success => Status is MobileRemoteStartStatus.Started or MobileRemoteStartStatus.AlreadyRunning or MobileRemoteStartStatus.PairingRotated;
}
