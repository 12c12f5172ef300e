/*
 * Requests to create a playercam, or a preset with a day count.
 */
namespace DORVIDEX.Contracts;

public sealed record CreatePlayercam(string SteamId, string Name);
public sealed record CreatePlayercamPreset(string SteamId, int Days);
