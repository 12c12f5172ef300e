using DORVIDEX.Local;

namespace DORVIDEX.Maui.Cloud;

public sealed partial class PlayercamRosterSession
{
    /// <summary>
    /// Stores the camera delay of the active match in the local service; the playback status
    /// follows through the service's Changed event.
    /// </summary>
    public Task SetDelayAsync(int seconds) =>
        runtime.Playercams is PlayercamLocalService service ? Task.Run(() => service.SetDelay(seconds)) : Task.CompletedTask;
}
