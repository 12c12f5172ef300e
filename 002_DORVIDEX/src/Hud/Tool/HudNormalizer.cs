using System.IO.Compression;
using DORVIDEX.Local;

namespace DORVIDEX.Hud.Tool;

/// <summary>The normalized archive, left in the caller's temporary folder for it to copy.</summary>
public sealed record HudNormalizedArchive(string Path);

/// <summary>
/// Turns an LHM/JT HUD zip into a native package: the host's own import (signature check, LHM
/// manifest, panel labels) runs in a throwaway store, and the installed folder, hud.json beside
/// wwwroot, is zipped again.
/// </summary>
public sealed class HudNormalizer
{
    public HudNormalizedArchive Normalize(string source, string temporaryFolder, CancellationToken cancellationToken)
    {
        var output = Path.Combine(temporaryFolder, "normalized.souhud");
        using var temporary = new TemporaryDirectory();
        var package = new HudPackageStore(temporary.Path, new HudCompatibility(null, null))
            .Install(Path.GetFullPath(source), cancellationToken: cancellationToken);
        ZipFile.CreateFromDirectory(package.Directory, output);
        return new HudNormalizedArchive(output);
    }
}
