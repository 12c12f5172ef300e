/*
 * Builds an identity of package id and version from the path segments of an installed package
 * address.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

/// <summary>
/// Empty segments are dropped, so "/hud-packages/abc/1.0/x" gives Id "abc" and Version "1.0",
/// ignoring later segments; fewer than three segments or another first segment throws
/// ArgumentException.
/// </summary>
public sealed record HudIdentity(string Id, string Version)
{ public static HudIdentity FromUri(Uri address) { var s = address.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries); if (s.Length < 3 || s[0] != "hud-packages") throw new ArgumentException("Open the installed dorviDex package URL.", nameof(address)); return new(s[1], s[2]); } }
