/*
 * Names the four states a connection can be in, from connecting through stopped.
 */
namespace DORVIDEX.Hud.Sdk;

public enum HudConnectionStatus
{
    Connecting,
    Connected,
    Reconnecting,
    Stopped
}
