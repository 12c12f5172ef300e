namespace DORVIDEX.Live.Contracts;

/// <summary>
/// CS2-only mechanics attached only to a player_death payload.  Keeping
/// these off HudPlayerCompact leaves utility, flash, bullet and healing
/// events untouched; only an actual kill can imply noscope/smoke/wallbang.
/// </summary>
public sealed record HudCombatKill(
    bool? Headshot,
    bool? FlashAssist,
    bool? Wallbang,
    bool? AttackerBlind,
    bool? ThroughSmoke,
    bool? NoScope);

/// <summary>
/// One combat event. Which of Actor, Victim, Assister, Hit and Kill are set depends on Kind, so
/// each is nullable.
/// </summary>
public sealed record HudCombatEvent(
    string Id,
    string SourceSegment,
    long Sequence,
    DateTimeOffset ReceivedAt,
    double GameTimeSeconds,
    RoundPhase? Phase,
    HudCombatEventKind Kind,
    string? Weapon,
    KillParticipant? Actor,
    KillParticipant? Victim,
    KillParticipant? Assister,
    HudCombatHit? Hit,
    HudCombatKill? Kill);

/// <summary>
/// Links a death to the kill that traded it back, by event Id, with the delay between them.
/// </summary>
public sealed record HudCombatTrade(
    string DeathId,
    string TradeKillId,
    double DelaySeconds,
    HudEvidence Evidence);

/// <summary>
/// Running tally for one ordered attacker-victim pair; the reverse direction is a separate record.
/// </summary>
public sealed record HudCombatDuel(
    string AttackerSteamId,
    string VictimSteamId,
    int ObservedKills,
    int ObservedHeadshotKills,
    int ObservedHurts,
    long ObservedHealthDamage,
    long ObservedArmorDamage);
