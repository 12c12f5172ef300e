using System.Reflection;
using System.Runtime.Loader;
using DORVIDEX.Local;

namespace DORVIDEX.Maui;

/// <summary>
/// The desktop HUD overlay. Its Windows host (part 008) is loaded at its first start from the
/// overlay folder in its own load context, as the camera captures are; until then nothing runs.
/// The local server's HUD output opens through it, and it reports itself unavailable where that
/// host is missing or cannot load.
/// </summary>
public sealed class DesktopOverlay
{
    private sealed class OverlayLoadContext(string folder) : AssemblyLoadContext("DORVIDEX desktop overlay")
    {
        protected override Assembly? Load(AssemblyName name)
            => name.Name is "DORVIDEX.Overlay.Windows" or "Microsoft.Web.WebView2.Core" or "Microsoft.Web.WebView2.Wpf"
            ? LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll"))
            : null;
    }

    private readonly LocalRuntime runtime;
    private object? host;
    private bool unavailable;

    public DesktopOverlay(LocalRuntime runtime)
    {
        this.runtime = runtime;
        runtime.BindHudOverlay(async (resolve, token) =>
        {
            var target = resolve()!;
            await StartAsync(target.Address, runtime.OverlayDataDirectory, token);
            return target;
        }, () => new HudOverlayStatus(Available, Running, Running ? Address : null));
    }

    public bool Available => host is not null || !unavailable && File.Exists(Path.Combine(AppContext.BaseDirectory, "overlay", "DORVIDEX.Overlay.Windows.dll"));

    public event Action<string>? StatusChanged;
    public bool Running => host is not null && (bool)host.GetType().GetProperty("Running")!.GetValue(host)!;
    /// <summary>The address the overlay shows, while it runs.</summary>
    public Uri? Address { get; private set; }

    public async Task StartAsync(Uri address, string dataDirectory, CancellationToken cancellationToken = default)
    {
        if (host is null)
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "overlay");
            Type type;
            try
            {
                type = new OverlayLoadContext(folder).LoadFromAssemblyPath(Path.Combine(folder, "DORVIDEX.Overlay.Windows.dll"))
                    .GetType("DORVIDEX.Overlay.Windows.DesktopOverlay", true)!;
            }
            catch (Exception) { unavailable = true; throw; }
            var created = Activator.CreateInstance(type)!;
            type.GetEvent("StatusChanged")!.AddEventHandler(created, (Action<string>)(text => StatusChanged?.Invoke(text)));
            type.GetEvent("Closed")!.AddEventHandler(created, (Action)(() => { Address = null; runtime.SetOverlayPresentation(null); }));
            type.GetEvent("NavigationCommitted")!.AddEventHandler(created, (Action<Uri, string, string, string>)((committed, id, version, route) =>
            {
                Address = committed;
                runtime.TryCommitOverlayNavigation(committed, id, version, route);
            }));
            host = created;
        }
        await (Task)host.GetType().GetMethod("StartAsync")!.Invoke(host, [address, dataDirectory, null, cancellationToken])!;
        Address = address;
        runtime.SetOverlayPresentation(address);
    }

    public Task StopAsync() => host is null ? Task.CompletedTask : (Task)host.GetType().GetMethod("StopAsync")!.Invoke(host, null)!;
}
