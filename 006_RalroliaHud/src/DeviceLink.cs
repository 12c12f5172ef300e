namespace Ralrolia.Hud;

/// <summary>
/// State of a device link: linked, or waiting for the user to confirm the code at the
/// verification URL before it expires.
/// </summary>
public sealed record DeviceLink(bool Linked, string? UserCode, Uri? VerificationUrl, DateTimeOffset? ExpiresAt);
