/*
 * Records describing a HUD package: its manifest, named subview routes, install progress in bytes,
 * and outline colors, which are valid only when both are six-digit hex values such as #1A2B3C.
 */
using System.Text.RegularExpressions;

namespace DORVIDEX.Local;

public sealed record HudPackageManifest(string Id, string Version, string Name, int ApiVersion, string Runtime, string EntryPoint)
{
    public string? Logo { get; init; }
    public HudOutlineColors? OutlineColors { get; init; }
    public HudSubview[] Subviews { get; init; } = [];
}

public sealed record HudSubview(string Name, string Route);

public sealed record HudPackageInstallProgress(string Phase, long BytesWritten = 0, long? TotalBytes = null);

public sealed record HudOutlineColors(string Primary, string Secondary)
{
    public bool IsValid => Valid(Primary) && Valid(Secondary);
    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline fails; a null value also fails.
    /// </summary>
    static bool Valid(string value) => value is not null && Regex.IsMatch(value, @"\A#[0-9a-fA-F]{6}\z");
}
