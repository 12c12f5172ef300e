using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace DORVIDEX.Live.Contracts;

/// <summary>
/// Client side: applies batches to a pending state and exposes only the committed result.
/// </summary>
public sealed class HudRecordingReducer
{
    private string match;
    private string map;
    private HudRecordingSelection selection;
    private Guid stream;
    private long sequence;
    private HudRecordingState? committed;
    private HudRecordingState? pending;
    private string? batchBase;
    private bool baseline;
    private int total;
    private readonly HashSet<int> batchRounds;

    public HudRecordingReducer(string match, string map, HudRecordingSelection selection)
    {
        this.match = match;
        this.map = map;
        this.selection = selection;
        batchRounds = [];
    }

    public HudRecordingState? Current => committed;

    /// <summary>
    /// The attribute lets the compiler treat the condition as true after the call, since false
    /// always throws.
    /// </summary>
    internal static void Check([DoesNotReturnIf(false)] bool valid)
    {
        if (!valid) throw new HudV3SyncException("Invalid, incomplete or mismatched recording push; reconnect for a fresh baseline.");
    }
}
