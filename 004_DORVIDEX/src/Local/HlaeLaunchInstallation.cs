namespace DORVIDEX.Local;

/// <summary>
/// The HLAE folder a launch uses; UsedFallback marks a launch that goes on with the existing
/// installation instead of the one just prepared.
/// </summary>
public sealed record HlaeLaunchInstallation(string Directory, bool UsedFallback);
