using System;

namespace DORVIDEX.Live.Contracts;

/// <summary>Explicit discontinuity in persisted round evidence.</summary>
/// <param name="At">Instant after which normal evidence capture stopped.</param>
/// <param name="Reason">Serialized <see cref="HudRecordingGapReason" />.</param>
public sealed record HudRecordingGap(
    DateTimeOffset At,
    HudRecordingGapReason Reason);
