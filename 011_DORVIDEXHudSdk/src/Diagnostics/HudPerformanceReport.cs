/*
 * Immutable records that carry millisecond timing statistics per stage, grouped by segment or by
 * second, plus a context snapshot; they only hold values.
 */
namespace DORVIDEX.Hud.Sdk.Diagnostics;

/// <summary>
/// Record equality compares Buckets by reference, so stages with equal bucket contents in different
/// arrays are unequal.
/// </summary>
public sealed record HudPerformanceStage(
    string Stage,
    long Count,
    double MeanMs,
    double P50Ms,
    double P95Ms,
    double P99Ms,
    double MaxMs,
    long Over33Ms,
    long Over50Ms,
    long Over100Ms,
    long[] Buckets);

public sealed record HudPerformanceSegment(
    long Segment,
    long SessionOrdinal,
    int? Round,
    string Phase,
    double StartMs,
    HudPerformanceStage[] Stages);

public sealed record HudPerformanceSecond(
    double StartMs,
    long SessionOrdinal,
    long Segment,
    int? Round,
    string Phase,
    HudPerformanceSecondStage[] Stages);

public sealed record HudPerformanceSecondStage(
    string Stage,
    long Count,
    double TotalMs,
    double MaxMs);

/// <summary>
/// Round is nullable, so readers must handle contexts without a round.
/// </summary>
public sealed record HudPerformanceContext(
    long ResetOrdinal,
    long SessionOrdinal,
    long Segment,
    int? Round,
    string Phase,
    bool Visible);
