namespace Ralrolia.Hud;

/// <summary>The camera package could not be fetched or read; an older install may still serve.</summary>
public sealed class AcquisitionFailedException(string message, Exception inner) : Exception(message, inner);
