using System.Net;
using System.Net.Sockets;
using Bunit;
using DORVIDEX.Maui;
using Microsoft.Extensions.DependencyInjection;

namespace Dorvidex.Tests.Desktop;

/// <summary>
/// The desktop app as <see cref="MauiProgram"/> builds it, on a temporary home folder, with its
/// runtime started on a free loopback port. Screens render in bUnit with the app's services.
/// </summary>
public sealed class DesktopApp : IAsyncLifetime
{
    private readonly string? home = Environment.GetEnvironmentVariable("HOME");
    public string Home { get; } = Directory.CreateTempSubdirectory("dorvidex-desktop").FullName;
    public MauiApp App { get; private set; } = null!;
    public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        // The app keeps its data under the user's home folder; its server reads the port from the
        // environment, and the mobile remote offers only 127.0.0.1.
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("DorvidexLocal__Port", FreePort().ToString());
        Environment.SetEnvironmentVariable("DORVIDEX_REMOTE_LOOPBACK", "1");
        App = MauiProgram.CreateMauiApp();
        await Get<LocalRuntime>().StartAsync();
    }

    public BunitContext Screens()
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(App.Services);
        return context;
    }

    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public async Task DisposeAsync()
    {
        await Get<LocalRuntime>().DisposeAsync();
        Environment.SetEnvironmentVariable("DorvidexLocal__Port", null);
        Environment.SetEnvironmentVariable("DORVIDEX_REMOTE_LOOPBACK", null);
        Environment.SetEnvironmentVariable("HOME", home);
    }
}

[CollectionDefinition(nameof(DesktopApp), DisableParallelization = true)]
public sealed class DesktopCollection : ICollectionFixture<DesktopApp>;
