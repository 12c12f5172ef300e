/*
 * Pairs a manifest with its install directory; UrlPath includes the version, while LatestUrlPath
 * uses only the id.
 */
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

public sealed record InstalledHud(HudPackageManifest Manifest, string Directory)
{
    public HudPanelSection[] Panel { get; init; } = [];
    public string UrlPath => $"hud-packages/{Manifest.Id}/{Manifest.Version}/";
    public string LatestUrlPath => $"huds/{Manifest.Id}/";
}
