/*
 * Feeds each live snapshot to the camera service: a nonzero media boundary sequence goes to
 * SetMapContext as an invariant decimal string, and zero goes as null. Cancellation at shutdown
 * ends the loop silently.
 */
using Microsoft.Extensions.Hosting;
using DORVIDEX.Live;
namespace DORVIDEX.Local;
public sealed class PlayercamContextWorker(LiveStateStore live, PlayercamLocalService cameras) : BackgroundService
{
    private long appliedGsiSequence;
    internal long AppliedGsiSequence => Interlocked.Read(ref appliedGsiSequence);
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var snapshot in live.Watch(stoppingToken))
            {
                cameras.SetMapContext(snapshot.GsiMediaBoundarySequence == 0 ? null : snapshot.GsiMediaBoundarySequence.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Written only after SetMapContext has returned for that snapshot; Interlocked
                // pairs with the atomic read in AppliedGsiSequence.
                Interlocked.Exchange(ref appliedGsiSequence, snapshot.GsiSequence);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
