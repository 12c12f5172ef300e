/*
 * Immutable records holding one combat round's summary: coverage and gap flags, the trade rule
 * settings, the event, trade and duel lists, and observed per-player counts.
 */
using System.Collections.Immutable;

namespace DORVIDEX.Live.Contracts;

public sealed record HudCombatRound(
	string? Source,
	HudEvidence EventCoverage,
	bool HasGap,
	bool StartObserved,
	string TradeRuleVersion,
	double TradeWindowSeconds,
	ImmutableArray<HudCombatEvent> Events,
	ImmutableArray<HudCombatTrade> Trades,
	ImmutableArray<HudCombatDuel> Duels,
	ImmutableArray<HudCombatPlayer> Players);

/// <summary>
/// Per-player tallies for the round; health damage is held as a long, while every other count is an
/// int.
/// </summary>
public sealed record HudCombatPlayer(string SteamId, int ObservedWeaponFires, int ObservedHurts, int ObservedKills,
	int ObservedDeaths, int ObservedAssists, int ObservedTradeKills, int ObservedTradedDeaths, long ObservedHealthDamage);
