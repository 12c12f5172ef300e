/*
 * Declares init-only HUD director settings with timing defaults and nested policy and cinematic
 * options, plus a record pairing state and reason with optional owner and prediction.
 */
namespace Ralrolia.Hud;

public sealed record HudDirectorOptions
{
    public TimeSpan DecisionInterval { get; init; } = TimeSpan.FromMilliseconds(60);
    public TimeSpan CommandCooldown { get; init; } = TimeSpan.FromMilliseconds(100);
    public TimeSpan MaximumSnapshotAge { get; init; } = TimeSpan.FromSeconds(2);
    public CameraPolicyOptions Policy { get; init; } = new();
    public CinematicOptions Cinematics { get; init; } = new();
}

public sealed record DirectorUpdate(
    string State,
    string? Owner,
    string Reason,
    DirectorPrediction? Prediction = null);
