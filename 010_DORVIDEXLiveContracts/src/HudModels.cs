using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

/// <summary>Per-player evidence shown in the pre-round HUD (v3 §HUD).</summary>
public sealed record HudEconomyPlayer(
    string SteamId,
    string Name,
    TeamSide? Side,
    int? ObservedPurchases,
    int? ObservedPickups,
    int? ObservedRemovals,
    HudEvidence PurchaseEvidence,
    HudEvidence RefundEvidence,
    long? ObservedCashDecrease,
    long? ObservedCashIncrease,
    ImmutableArray<HudCarriedWeapon> CarriedWeapons)
{
    /// <summary>
    /// Serialized only when set: a null CashFlow is left out of the JSON entirely rather than
    /// written as null, so readers must treat a missing field as "no observed cash flow". It sits
    /// outside the positional parameters, so it is assigned through an object initializer or a
    /// with-expression and never through the constructor.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HudObservedCashFlow? CashFlow { get; init; }
}

/// <summary>Observational player cash flow, deliberately not named "spent" or "cost".</summary>
public sealed record HudObservedCashFlow(
    long Decrease,
    long Increase,
    int Changes,
    bool HasGap);

/// <summary>One weapon a player is holding (v3).</summary>
public sealed record HudCarriedWeapon(
    string Item,
    string? WeaponIdentity,
    int FromRound,
    HudEvidence Evidence);

/// <summary>Force-buy classification of one side at a round start (v3).</summary>
public sealed record HudForceBuyAssessment(
    TeamSide Side,
    string RuleVersion,
    HudForceBuyKind Classification,
    HudEvidence Evidence,
    int Players,
    long? FirstObservedMoney,
    long? LastObservedMoney,
    long? ObservedCashDecrease,
    long? EquipmentValue,
    int? ObservedBuyers);
