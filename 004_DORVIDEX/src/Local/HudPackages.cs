/*
 * Defines the records that describe HUD packages: a manifest holding required identity fields plus
 * optional metadata and validation helpers, and an installed-package record that pairs a manifest
 * with its directory and derives its versioned and latest URL paths.
 */
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Json;
using System.Buffers;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using DORVIDEX.ApiClient;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

public sealed record HudPackageManifest(string Id, string Version, string Name, int ApiVersion, string Runtime, string EntryPoint)
{
    public int FormatVersion { get; init; } = 1;
    public string? SdkVersion { get; init; }
    public HudRequirements? Requirements { get; init; }
    public string? Logo { get; init; }
    public string? InfoUrl { get; init; }
    public string? ReleaseNotes { get; init; }
    /// <summary>
    /// Passes only absolute http or https URLs of at most 2048 characters that have a host, no user
    /// info, and no whitespace or control characters; null fails the first test.
    /// </summary>
    public static bool ValidInfoUrl(string? value) =>
        value is { Length: <= 2048 } && !value.Any(char.IsWhiteSpace) && !value.Any(char.IsControl)
        && Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme is "https" or "http" && uri.Host.Length > 0 && uri.UserInfo.Length == 0;
    public HudOutlineColors? OutlineColors { get; init; }
    public HudSubview[] Subviews { get; init; } = [];
}

public sealed record HudSubview(string Name, string Route);

public sealed record HudPackageInstallProgress(string Phase, long BytesWritten = 0, long? TotalBytes = null);

public sealed record HudOutlineColors(string Ct, string T)
{
    public bool IsValid => Valid(Ct) && Valid(T);
    /// <summary>
    /// \A and \z anchor the whole string, so "#1a2B3c" passes while "#abc" or a trailing newline
    /// fails.
    /// </summary>
    private static bool Valid(string? value) => value is not null && Regex.IsMatch(value, @"\A#[0-9a-fA-F]{6}\z");
}

public sealed record InstalledHud(HudPackageManifest Manifest, string Directory)
{
    public HudPanelSection[] Panel { get; init; } = [];
    /// <summary>
    /// Id "x" and Version "2" give "hud-packages/x/2/"; LatestUrlPath leaves out the version.
    /// </summary>
    public string UrlPath => $"hud-packages/{Manifest.Id}/{Manifest.Version}/";
    public string LatestUrlPath => "huds/" + Manifest.Id + "/";
}

public sealed record HudPackageDocumentState(InstalledHud? Current, bool UseKnown);
