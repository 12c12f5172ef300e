/*
 * Lists the states a HUD connection can report; explicit numbers keep casts stable if members are
 * reordered.
 */
namespace DORVIDEX.Hud.Sdk;

public enum HudConnectionStatus
{
    Connecting = 0,
    Connected = 1,
    Reconnecting = 2,
    Stopped = 3,
}
