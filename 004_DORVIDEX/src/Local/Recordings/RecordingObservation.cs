/*
 * One observed game state, with its sequence number, times and ordering value.
 */
using DORVIDEX.Live;
namespace DORVIDEX.Local.Recordings;
internal sealed record RecordingObservation(long Sequence, DateTimeOffset At,
    double? SourceTimestamp, RecordingGame Game)
{
    public long Order { get; init; }
}
