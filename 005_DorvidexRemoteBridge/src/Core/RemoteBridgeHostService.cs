using Microsoft.Extensions.Hosting;

namespace Dorvidex.RemoteBridge.Core;

/// <summary>Stops the mobile remote session when the host that carries it shuts down.</summary>
public sealed class RemoteBridgeHostService(MobileRemoteSession session) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => session.StopAsync();
}
