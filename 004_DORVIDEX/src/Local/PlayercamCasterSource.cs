/*
 * An immutable record identifies a caster source by id, Steam id and display name, and records the
 * moment it expires.
 */
namespace DORVIDEX.Local;
using System.Text.Json;
using System.Net.WebSockets;
using System;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

public sealed record PlayercamCasterSource(Guid Id, string SteamId, string Name, DateTimeOffset ExpiresAt);
