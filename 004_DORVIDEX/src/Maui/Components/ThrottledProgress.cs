using System.Diagnostics;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Forwards at most one report per tenth of a second; reports that <c>always</c> accepts (such as
/// the first and the final one) pass at once, so a bar starts empty and ends full.
/// </summary>
public sealed class ThrottledProgress<T>(Action<T> report, Func<T, bool> always) : IProgress<T>
{
    private static readonly long Interval = Stopwatch.Frequency / 10;
    private long last;

    public void Report(T value)
    {
        long now = Stopwatch.GetTimestamp(), previous = Interlocked.Read(ref last);
        if (always(value)) Interlocked.Exchange(ref last, now);
        // Of concurrent reports within the same interval only the one that claims it passes.
        else if (now - previous < Interval || Interlocked.CompareExchange(ref last, now, previous) != previous) return;
        report(value);
    }
}
