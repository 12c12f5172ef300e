using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

/// <summary>
/// A validated, side-effect-free CS2 roster or match snapshot, staged in memory before the
/// local UI lets the operator commit or cancel the import.
/// </summary>
public sealed class LiveRosterImportPlan
{
    /// <summary>The loaded workspace the preview was created for, or empty.</summary>
    internal string Directory { get; init; } = "";
    /// <summary>The semantic Cast/Live context proven by the same store snapshot as Before.</summary>
    internal string Context { get; init; } = "";
    /// <summary>The exact library protected by the Undo operation after a successful commit.</summary>
    internal CastLibrary? Before { get; init; }
    /// <summary>The exact imported match state after all source values are clamped and sanitized.</summary>
    public CastMatch? Match { get; init; }
    /// <summary>The detached imported roster state after all source values are clamped and sanitized.</summary>
    public required IReadOnlyList<CastTeam> Teams { get; init; }
    /// <summary>The detached imported player state after all source values are clamped and sanitized.</summary>
    public required IReadOnlyList<CastPlayer> Players { get; init; }
    /// <summary>Field examples actually present in the raw snapshot, ready for display only.</summary>
    public required IReadOnlyList<string> Notes { get; init; }
    /// <summary>Whether the imported match already exists.</summary>
    public bool ExistingMatch { get; init; }
}
