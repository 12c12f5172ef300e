namespace Ralrolia.Hud;

/// <summary>
/// Smoothed planar velocity, speed and facing yaw (degrees from +X toward +Y) of one player.
/// </summary>
public sealed record PlayerMotion(double Vx, double Vy, double Speed, double Yaw);
