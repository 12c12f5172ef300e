using System;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

/// <summary>
/// Runtime connection lifecycle observed by the SDK.
/// </summary>
public enum HudConnectionState
{
    /// <summary>
    /// No connection attempt is in progress.
    /// </summary>
    Disconnected,

    /// <summary>
    /// Initial subscription has started.
    /// </summary>
    Connecting,

    /// <summary>
    /// Hub connection is active and matching the configured server.
    /// </summary>
    Connected,

    /// <summary>
    /// Connection or reconnection failed.
    /// </summary>
    Failed,

    /// <summary>
    /// A lost connection is being re-established, as distinct from a first attempt.
    /// </summary>
    Reconnecting,
}

/// <summary>
/// SignalR hub method names and timeout controls used by the HUD SDK.
/// </summary>
public sealed record HubContractOptions
{
    /// <summary>
    /// Hub route path on the selected runtime service.
    /// </summary>
    public string HubPath { get; init; } = "/live/hub/message";

    /// <summary>
    /// Client method invoked for an initial snapshot.
    /// Clients can rename this to match an alternate API, but the default stays compatible.
    /// </summary>
    public string InitialMessageMethod { get; init; } = HudContract.Methods.ReceiveInitialMessage;

    /// <summary>
    /// Client method invoked for an incremental frame.
    /// Clients can rename this to match an alternate API, but the default stays compatible.
    /// </summary>
    public string MessageMethod { get; init; } = HudContract.Methods.ReceiveMessage;

    /// <summary>
    /// Server method called immediately after binding handlers.
    /// Returned initial snapshot, when present, is emitted before awaiting live messages.
    /// </summary>
    public string SubscribeMethod { get; init; } = HudContract.Methods.Subscribe;

    /// <summary>
    /// Client method invoked when the hub emits a close reason.
    /// Set to null if your service does not emit close metadata.
    /// </summary>
    public string? CloseMethod { get; init; } = HudContract.Methods.Close;

    /// <summary>
    /// SignalR keepalive interval.
    /// </summary>
    public TimeSpan KeepAliveInterval { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// SignalR server timeout.
    /// </summary>
    public TimeSpan ServerTimeout { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// One connection target supplied to the HUD SDK.
/// </summary>
public sealed record HudConnectionProfile
{
    /// <summary>
    /// Base runtime URL ending with /live by convention.
    /// Custom routes may use a path-prefixed server root.
    /// </summary>
    public required Uri BaseUri { get; init; }

    /// <summary>
    /// HUD target identifier to subscribe to.
    /// </summary>
    public required string TargetId { get; init; }

    /// <summary>
    /// Optional GSI handshake info to enroll this HUD target before subscribing.
    /// </summary>
    public HudIdentity? HudInfo { get; init; }

    /// <summary>
    /// Optional SignalR method name contract.
    /// </summary>
    public HubContractOptions Contract { get; init; } = new();

    /// <summary>
    /// Optional bearer credential attached through SignalR's TokenProvider callback.
    /// Do not put this value in logs or exception messages.
    /// </summary>
    public string? BearerToken { get; init; }
}

/// <summary>
/// Event payload containing the latest accepted live snapshot.
/// </summary>
public sealed class HudSnapshotChangedEventArgs : EventArgs
{
    /// <summary>
    /// Both values are stored as given with no null checks. Snapshot and Message are expected to
    /// come from the same accepted frame.
    /// </summary>
    public HudSnapshotChangedEventArgs(
        LiveSnapshot snapshot,
        HudMessageV3 message)
    {
        Snapshot = snapshot;
        Message = message;
    }

    public LiveSnapshot Snapshot { get; }

    public HudMessageV3 Message { get; }
}

/// <summary>
/// Event payload containing structured ended-match history.
/// </summary>
public sealed class HudHistoryChangedEventArgs : EventArgs
{
    /// <summary>
    /// A live snapshot carries no history, so the history message is passed in beside it; both
    /// are stored as given.
    /// </summary>
    public HudHistoryChangedEventArgs(LiveSnapshot snapshot, HudSessionMessageV3 history)
    {
        Snapshot = snapshot;
        History = history;
    }

    public LiveSnapshot Snapshot { get; }

    public HudSessionMessageV3 History { get; }
}

/// <summary>
/// Event payload for a lifecycle transition.
/// </summary>
public sealed class HudConnectionStateChangedEventArgs(
    HudConnectionState State) : EventArgs
{
    /// <summary>
    /// The primary-constructor parameter is copied once into a get-only property, so the reported
    /// state cannot change after the event is raised.
    /// </summary>
    public HudConnectionState State { get; } = State;
}

/// <summary>
/// Event payload describing a connection or protocol error.
/// </summary>
public sealed class HudConnectionErrorEventArgs : EventArgs
{
    /// <summary>
    /// The exception is stored unchecked. Handlers get the original instance, so its message must
    /// not carry the bearer token.
    /// </summary>
    public HudConnectionErrorEventArgs(Exception exception)
    {
        Exception = exception;
    }

    public Exception Exception { get; }
}
