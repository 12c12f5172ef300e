/*
 * Carries one timed processing stage in milliseconds, with its session, round and phase context.
 */
namespace DORVIDEX.Hud.Sdk;

using DORVIDEX.Live.Contracts;

public readonly record struct HudProcessingMeasurement(
    HudProcessingStage Stage,
    double Milliseconds,
    HudSessionKindV3 Kind,
    Guid SessionId,
    int? RoundNumber,
    CountdownPhase? Phase);
