/*
 * Names the two HUD processing stages, each pinned to a fixed integer value.
 */
namespace DORVIDEX.Hud.Sdk;

public enum HudProcessingStage
{
    Deserialize = 0,
    Reducer = 1,
}
