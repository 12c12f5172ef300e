using Microsoft.Extensions.Hosting;
using DORVIDEX.Local;

namespace DORVIDEX.Hud.Tool;

/// <summary>Runs <c>dev</c>: checks the HUD folder as <c>validate</c> does, then serves it until stopped.</summary>
public static class HudDevelopmentServer
{
    public static async Task RunAsync(HudDevelopmentSettings settings, Action<string> started, CancellationToken token)
    {
        InstalledHud package;
        // Only the manifest and panel are kept; the preview serves the folder itself.
        using (var temporary = new TemporaryDirectory())
        {
            package = HudToolApplication.Install(settings.Folder, temporary.Path);
        }
        await using var app = HudDevelopmentHost.Build(settings, package);
        await app.StartAsync(token);
        started(app.Urls.Single() + "/");
        await app.WaitForShutdownAsync(token);
    }
}
