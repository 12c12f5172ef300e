/*
 * Sorts HUD session faults into four kinds, each with an explicit integer value.
 */
namespace DORVIDEX.Hud.Sdk;

public enum HudSessionFaultKind
{
    Transport = 0,
    Protocol = 1,
    Options = 2,
    Compatibility = 3,
}
