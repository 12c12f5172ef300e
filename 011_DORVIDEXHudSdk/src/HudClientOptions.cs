/*
 * Defines two init-only settings types: a stream identity whose two strings must both be given at
 * creation, and connection options that fall back to defaults when left unset.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR.Client;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

/// <summary>
/// Because both properties are required, any object initializer that omits either one fails to
/// compile.
/// </summary>
public sealed class HudCredentials {
    public required string StreamId { get; init; }
    public required string StreamKey { get; init; }
}

public sealed class HudClientOptions {
    public Uri? BaseUri { get; init; }
    public bool AllowInsecureHttpForLocalhostOnly { get; init; } = false;
    /// <summary>
    /// Ten seconds unless the initializer sets another value.
    /// </summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);
}
