/*
 * Loads a Windows overlay assembly from the app's overlay folder into its own load context. It
 * creates the preview type there by reflection and forwards start, capture and stop calls to it by
 * method name. The constructor hands those three methods to LocalRuntime. The loading lock guards
 * the lazy creation, and a non-null instance marks the implementation as loaded, so capture throws
 * and stop does nothing until a start has loaded it.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace DORVIDEX.Maui;

public sealed class MobileHudPreview
{
    private readonly LocalRuntime runtime;
    private object? instance;
    private Type? implementation;
    private readonly object loading = new();

    public MobileHudPreview(LocalRuntime runtime)
    {
        this.runtime = runtime;
        runtime.BindMobileHudPreview(StartAsync, CaptureAsync, StopAsync);
    }

    private void EnsureLoaded()
    {
        lock (loading)
        {
            // Implementation is set before instance, so once instance is non-null both fields can
            // be used.
            if (instance is not null) return;
            var folder = Path.Combine(AppContext.BaseDirectory, "overlay");
            var context = new PreviewLoadContext(folder);
            var assembly = context.LoadFromAssemblyPath(Path.Combine(folder, "DORVIDEX.Overlay.Windows.dll"));
            // Passing true makes a missing type throw here instead of returning null.
            implementation = assembly.GetType("DORVIDEX.Overlay.Windows.MobileHudPreview", true);
            instance = Activator.CreateInstance(implementation!);
        }
    }

    public Task StartAsync(Uri address, CancellationToken token)
    {
        EnsureLoaded();
        // Arguments are matched by position, so their order must fit the target method's
        // parameters: address, overlay data directory, token.
        return Invoke<Task>("StartAsync", new object[] { address, runtime.OverlayDataDirectory, token });
    }

    public Task<byte[]> CaptureAsync(CancellationToken token)
    {
        lock (loading)
        {
            if (instance is null) throw new InvalidOperationException("Die mobile HUD-Darstellung wurde noch nicht geöffnet.");
        }
        return Invoke<Task<byte[]>>("CaptureAsync", new object[] { token });
    }

    public Task StopAsync()
    {
        lock (loading)
        {
            if (instance is null) return Task.CompletedTask;
        }
        return Invoke<Task>("StopAsync", Array.Empty<object>());
    }

    private T Invoke<T>(string method, object[] arguments)
    {
        try
        {
            // The method is looked up by name on every call, and its return value is cast to the
            // task type the caller expects.
            return (T)implementation!.GetMethod(method)!.Invoke(instance, arguments)!;
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            // Rethrows the target's own exception with its original stack trace instead of the
            // reflection wrapper. The throw after it never runs but closes the path.
            ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            throw;
        }
    }

    private sealed class PreviewLoadContext : AssemblyLoadContext
    {
        private readonly string folder;

        /// <summary>
        /// Passing false makes the context non-collectible, so its assemblies stay loaded for the
        /// life of the process.
        /// </summary>
        public PreviewLoadContext(string folder) : base("DORVIDEX mobile HUD preview", false)
        {
            this.folder = folder;
        }

        protected override Assembly? Load(AssemblyName name)
        {
            // Only these three assemblies come from the overlay folder. Returning null for any
            // other name lets the default context supply it, so types shared with the host are the
            // same on both sides.
            if (name.Name is not ("DORVIDEX.Overlay.Windows" or "Microsoft.Web.WebView2.Core" or "Microsoft.Web.WebView2.Wpf")) return null;
            return LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll"));
        }
    }
}
