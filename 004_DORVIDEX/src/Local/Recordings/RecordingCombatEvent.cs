namespace DORVIDEX.Local.Recordings;

/// <summary>One combat event within a round.</summary>
public sealed record RecordingCombatEvent(
    string Source,
    long Timeline,
    long Id,
    double GameTimeSeconds,
    DateTimeOffset ReceivedAt,
    string Phase,
    string Kind,
    string Weapon,
    CombatEventInput Data);
