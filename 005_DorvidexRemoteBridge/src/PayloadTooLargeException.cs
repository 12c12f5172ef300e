namespace Dorvidex.RemoteBridge;

/// <summary>A request body passed the limit of its route.</summary>
internal sealed class PayloadTooLargeException() : Exception("Request exceeds the limit.");
