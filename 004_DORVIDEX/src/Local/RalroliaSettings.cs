using Ralrolia.Hud;

namespace DORVIDEX.Local;

/// <summary>
/// Stored as settings.json in the observer profile. Live cinematics are chosen by the cloud
/// director, so only warmup and freeze time map onto the client-side cinematic options.
/// </summary>
public sealed class RalroliaSettings
{
    public bool Warmup { get; set; }
    public bool Freezetime { get; set; }
    public bool LiveCinematics { get; set; } = true;
    public CinematicOptions Cinematics() => new(Warmup, Freezetime);
}
