using System.Net;

namespace Ralrolia.Hud;

/// <summary>An API answer outside 200-299, with the server's error code when it sent one.</summary>
public sealed class RalroliaApiException(HttpStatusCode status, string? error)
    : Exception($"Ralrolia API request failed ({(int)status}{(error is null ? "" : ": " + error)}).")
{
    public HttpStatusCode Status { get; } = status;
    public string? Error { get; } = error;
}
