/*
 * Holds the enums for session state, start and export results, and bind mode. Some members are
 * aliases that hold the same underlying value as another member.
 */
namespace Dorvidex.RemoteBridge;

public enum MobileRemoteSessionStatus { Stopped, Starting, Running, Stopping, Disposed }
public enum MobileRemoteStartStatus { Started, AlreadyRunning, PairingRotated, InvalidAddress, InvalidPort, LocalConnectionUnavailable, IdentityUnavailable, ListenUnavailable, Cancelled, Disposed, PersistedSecretUnreadable, SecretCommitUncertain }
/// <summary>
/// Success is the same value as Saved.
/// </summary>
public enum MobileRemoteExportStatus { Saved, NotRunning, InvalidPath, WriteFailed, Cancelled, Success = Saved }
/// <summary>
/// SelectedAddress and PrivateNetwork equal SelectedInterface, so they compare equal to it.
/// </summary>
public enum MobileRemoteBindMode { SelectedInterface, AllInterfaces, SelectedAddress = SelectedInterface, PrivateNetwork = SelectedInterface }
