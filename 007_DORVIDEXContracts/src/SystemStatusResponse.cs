namespace DORVIDEX.Contracts;

/// <summary>
/// Read-only hosted backend status response: service name, API version and
/// deployment stage.
/// </summary>
public sealed record SystemStatusResponse(
  string Service,
  string ApiVersion,
  string Stage);
