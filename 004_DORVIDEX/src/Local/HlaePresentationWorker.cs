using Microsoft.Extensions.Hosting;

namespace DORVIDEX.Local;

/// <summary>
/// Keeps the game's player outlines in the colours of the HUD on air: whenever the active HUD's
/// colours change or a new HLAE script connects, they are sent once over the control channel.
/// </summary>
public sealed class HlaePresentationWorker(HlaeCameraControl camera, ActiveHudPresentation presentation) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        (long Connection, HudOutlineColors? Colors)? sent = null;
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            var wanted = (camera.Connection, presentation.Colors);
            if (wanted.Connection == 0 || sent == wanted) continue;
            // A refusal counts as delivered; only a failed or unanswered send is tried again.
            try { await camera.SetOutlineAsync(wanted.Colors, stoppingToken); sent = wanted; }
            catch (IOException) when (!stoppingToken.IsCancellationRequested) { }
        }
    }
}
