namespace DORVIDEX.Hud.Sdk;

/// <summary>
/// The host refuses this HUD or lacks HUD compatibility checking; the stream ends instead of retrying.
/// </summary>
public sealed class HudCompatibilityException(string message) : Exception(message);
