namespace Ralrolia.Hud;

/// <summary>The camera package response was refused as not matching the expected contract.</summary>
public sealed class AcquisitionRejectedException(string message, Exception inner) : Exception(message, inner);
