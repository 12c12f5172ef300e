/*
 * Collects wall-clock timings of named HUD pipeline stages into bucketed histograms, and records
 * them only while the HUD is visible. Each accepted sample goes to three places under one lock:
 * the running totals, the current segment and a per-second entry. A segment covers one session,
 * round and phase context, and the last 32 are kept; the last 120 per-second entries are kept.
 * Callers either pair Start with Record or pass a duration to RecordElapsed. SetVisibility,
 * SetContext and Reset move the bookkeeping boundaries, and Snapshot copies everything into
 * immutable records.
 */
using System.Diagnostics;

namespace DORVIDEX.Hud.Sdk.Diagnostics;

public sealed class HudPerformanceMetrics(bool enabled, Func<double>? elapsedMilliseconds = null)
{
    public const int MaxSegments = 32, MaxSeconds = 120;
    /// <summary>
    /// Stage names accepted by RecordElapsed; their order fixes each stage's histogram index in
    /// every Histogram[] here, and unknown names are dropped.
    /// </summary>
    private static readonly string[] Stages =
        ["deserialize", "reducer", "presentation", "app-render-queue", "boundary-render-queue", "clock-render-queue"];
    /// <summary>
    /// Ascending bucket upper bounds in milliseconds; a sample goes to the first bucket whose bound
    /// is at least its value, with one extra overflow bucket past the last bound.
    /// </summary>
    private static readonly double[] Bounds = [0.01, 0.025, 0.05, 0.1, 0.25, 0.5, 1, 2, 4, 8, 12, 16, 24, 33.333, 50, 100, 250, 500, 1000, 2000, 5000];
    private sealed class Histogram
    {
        private readonly long[] buckets = new long[Bounds.Length + 1];
        private long over33, over50, over100;
        public long Count { get; private set; }
        public double Sum { get; private set; }
        public double Maximum { get; private set; }
        public void Add(double value)
        {
            // Linear scan for the bucket: 3 ms passes 0.01 through 2 and stops at index 8, bound
            // 4; anything above 5000 ends at the overflow index.
            var index = 0;
            while (index < Bounds.Length && value > Bounds[index]) index++;
            buckets[index]++;
            Count++;
            Sum += value;
            Maximum = Math.Max(Maximum, value);
            if (value > 33) over33++;
            if (value > 50) over50++;
            if (value > 100) over100++;
        }
        private double Quantile(double fraction)
        {
            if (Count == 0) return 0;
            // Nearest-rank target: with Count 10, the 0.95 quantile needs all 10 samples seen, so
            // it returns the bound of the slowest sample's bucket; the overflow bucket reports
            // Maximum because it has no bound.
            var target = (long)Math.Ceiling(Count * fraction);
            long seen = 0;
            for (var i = 0; i < buckets.Length; i++)
            {
                seen += buckets[i];
                if (seen >= target) return i >= Bounds.Length ? Maximum : Bounds[i];
            }
            return Maximum;
        }
        public HudPerformanceStage Snapshot(string stage) => new(stage, Count,
            Count == 0 ? 0 : Sum / Count, Quantile(.5), Quantile(.95), Quantile(.99), Maximum, over33, over50, over100, buckets.ToArray());
        public void Clear()
        {
            Array.Clear(buckets);
            Count = 0; Sum = 0; Maximum = 0;
            over33 = over50 = over100 = 0;
        }
    }
    /// <summary>
    /// Histograms for one context period, started on a context change, on Reset, or before the
    /// first sample.
    /// </summary>
    private sealed class Segment(long ordinal, long sessionOrdinal, int? round, string phase, double startMs)
    {
        public long Ordinal { get; } = ordinal;
        public long SessionOrdinal { get; } = sessionOrdinal;
        public int? Round { get; } = round;
        public string Phase { get; } = phase;
        public double StartMs { get; } = startMs;
        public Histogram[] Values { get; } = NewHistograms();
    }
    /// <summary>
    /// Histograms for one second of elapsed time within one segment; a context change inside a
    /// second starts another entry with the same Index.
    /// </summary>
    private sealed class Second(long index, long sessionOrdinal, long segment, int? round, string phase)
    {
        public long Index { get; } = index;
        public long SessionOrdinal { get; } = sessionOrdinal;
        public long Segment { get; } = segment;
        public int? Round { get; } = round;
        public string Phase { get; } = phase;
        public Histogram[] Values { get; } = NewHistograms();
    }
    private readonly object gate = new();
    private readonly long origin = enabled ? Stopwatch.GetTimestamp() : 0;
    private readonly Histogram[] totals = enabled ? NewHistograms() : [];
    private readonly List<Segment> segments = [];
    private readonly Queue<Second> seconds = new();
    private Second? lastSecond;
    private Guid session;
    private long sessionOrdinal, segmentOrdinal;
    private long resetOrdinal, resumedAtTimestamp;
    private double resumedAtElapsed = double.NegativeInfinity;
    private double visibleStartedAt, visibleMilliseconds;
    private bool visible;
    private int? round;
    private string phase = "Unknown";
    private Segment? current;
    public bool Enabled { get; } = enabled;
    public event Action? ContextChanged;
    /// <summary>
    /// Uses the injected clock when given, else time since construction, clamped so a negative
    /// reading counts as zero.
    /// </summary>
    private double Elapsed => Math.Max(0, elapsedMilliseconds?.Invoke() ?? Stopwatch.GetElapsedTime(origin).TotalMilliseconds);
    /// <summary>
    /// Returns 0 when disabled or hidden, which Record treats as nothing to record; visible is read
    /// outside the lock, hence the volatile read.
    /// </summary>
    public long Start() => Enabled && Volatile.Read(ref visible) ? Stopwatch.GetTimestamp() : 0;
    public void Record(string stage, long started)
    {
        // A start timestamp older than the last resume means the measurement spanned a hidden
        // period or a Reset, so it is discarded.
        if (Enabled && started != 0 && started >= Volatile.Read(ref resumedAtTimestamp))
            RecordElapsed(stage, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }
    public void RecordElapsed(string stage, double milliseconds)
    {
        if (!Enabled || !double.IsFinite(milliseconds) || milliseconds < 0) return;
        var stageIndex = Array.IndexOf(Stages, stage);
        if (stageIndex < 0) return;
        lock (gate)
        {
            if (!visible) return;
            var elapsed = Elapsed;
            // Rejects a duration longer than the time since the last resume, matching the
            // timestamp check in Record.
            if (milliseconds > elapsed - resumedAtElapsed) return;
            EnsureContext(elapsed);
            totals[stageIndex].Add(milliseconds);
            current!.Values[stageIndex].Add(milliseconds);
            // Whole seconds of elapsed time; 2500 ms falls in second 2.
            var index = (long)(elapsed / 1000);
            // Seconds with no samples get no entry, so the 120 kept entries can cover more than
            // 120 seconds.
            if (lastSecond is null || lastSecond.Index != index || lastSecond.Segment != segmentOrdinal)
            {
                lastSecond = new(index, sessionOrdinal, segmentOrdinal, round, phase);
                seconds.Enqueue(lastSecond);
                while (seconds.Count > MaxSeconds) seconds.Dequeue();
            }
            lastSecond.Values[stageIndex].Add(milliseconds);
        }
    }
    public void SetVisibility(bool isVisible)
    {
        if (!Enabled) return;
        lock (gate)
        {
            if (visible == isVisible) return;
            var elapsed = Elapsed;
            // Closing a visible span adds it to the visible total; opening one sets the resume
            // point that Record and RecordElapsed compare against.
            if (visible) visibleMilliseconds += Math.Max(0, elapsed - visibleStartedAt);
            visible = isVisible;
            if (visible) { visibleStartedAt = elapsed; resumedAtElapsed = elapsed; resumedAtTimestamp = Stopwatch.GetTimestamp(); }
        }
    }
    public HudPerformanceContext ContextSnapshot()
    {
        lock (gate) return new(resetOrdinal, sessionOrdinal, segmentOrdinal, round, phase, Enabled && visible);
    }
    public void SetContext(Guid sessionId, int? roundNumber, string countdownPhase)
    {
        if (!Enabled) return;
        // Accepts a phase name case-insensitively only if it parses to a defined CountdownPhase
        // value; anything else, including numeric strings for undefined values, becomes Unknown.
        var normalized = Enum.TryParse(countdownPhase, true, out DORVIDEX.Live.Contracts.CountdownPhase parsed) &&
            Enum.IsDefined(parsed) ? parsed.ToString() : "Unknown";
        lock (gate)
        {
            // An unchanged context keeps the current segment, but when no segment exists yet one
            // is created.
            if (current is not null && session == sessionId && round == roundNumber && phase == normalized) return;
            if (session != sessionId) { session = sessionId; sessionOrdinal++; }
            round = roundNumber;
            phase = normalized;
            AddSegment(Elapsed);
        }
        // Raised after the lock is released, so handlers do not run while other threads wait on
        // it.
        ContextChanged?.Invoke();
    }
    public void Reset()
    {
        if (!Enabled) return;
        lock (gate)
        {
            foreach (var histogram in totals) histogram.Clear();
            // Clears history but keeps session, round, phase and visibility; the incremented
            // resetOrdinal lets readers tell snapshots before and after apart.
            segments.Clear(); seconds.Clear(); lastSecond = null; resetOrdinal++;
            var elapsed = Elapsed;
            visibleMilliseconds = 0;
            visibleStartedAt = elapsed;
            resumedAtElapsed = elapsed;
            // Moving the resume point drops any measurement already in flight when Reset ran.
            resumedAtTimestamp = Stopwatch.GetTimestamp();
            AddSegment(elapsed);
        }
        ContextChanged?.Invoke();
    }
    public HudPerformanceSnapshot Snapshot()
    {
        lock (gate)
        {
            var elapsed = Enabled ? Elapsed : 0;
            // Visible time includes the span still open when the snapshot is taken.
            var displayedVisibleMs = visibleMilliseconds + (Enabled && visible
                ? Math.Max(0, elapsed - visibleStartedAt) : 0);
            return new(1, Enabled, Enabled && visible, displayedVisibleMs, resetOrdinal, elapsed,
                sessionOrdinal, segmentOrdinal, round, phase,
                "Stopwatch elapsed time; render queue measures enqueue to DOM completion, not CPU time or paint",
                "Histogram quantiles are bucket upper bounds; values above the last bucket use the exact maximum",
                Bounds.ToArray(), Values(totals),
                segments.Select(s => new HudPerformanceSegment(s.Ordinal, s.SessionOrdinal, s.Round, s.Phase, s.StartMs, Values(s.Values))).ToArray(),
                seconds.Select(s => new HudPerformanceSecond(s.Index * 1000, s.SessionOrdinal, s.Segment, s.Round, s.Phase,
                    Stages.Select((stage, i) => new HudPerformanceSecondStage(stage, s.Values[i].Count, s.Values[i].Sum, s.Values[i].Maximum)).Where(e => e.Count > 0).ToArray())).ToArray());
        }
    }
    private void EnsureContext(double elapsed) { current ??= AddSegment(elapsed); }
    private Segment AddSegment(double elapsed)
    {
        current = new(++segmentOrdinal, sessionOrdinal, round, phase, elapsed);
        segments.Add(current);
        // Only the newest 32 segments are kept, while segmentOrdinal keeps counting so ordinals
        // stay unique.
        if (segments.Count > MaxSegments) segments.RemoveAt(0);
        return current;
    }
    private static Histogram[] NewHistograms() => Stages.Select(_ => new Histogram()).ToArray();
    private static HudPerformanceStage[] Values(Histogram[] histograms)
    {
        // Totals is empty when disabled, giving no stages; otherwise stages without samples are
        // left out.
        return histograms.Length == 0 ? [] : Stages.Select((stage, i) => histograms[i].Snapshot(stage)).Where(s => s.Count > 0).ToArray();
    }
}
public sealed record HudPerformanceSnapshot(int Schema, bool Enabled, bool Visible, double VisibleMs, long ResetOrdinal,
    double ElapsedMs, long SessionOrdinal, long Segment, int? Round, string Phase, string TimingSemantics,
    string QuantileSemantics, double[] HistogramBoundsMs, HudPerformanceStage[] Stages,
    HudPerformanceSegment[] Segments, HudPerformanceSecond[] Seconds);
