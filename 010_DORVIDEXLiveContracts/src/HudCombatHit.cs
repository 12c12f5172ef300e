/*
 * Carries health and armor damage amounts and a hit group number.
 */
namespace DORVIDEX.Live.Contracts;

public sealed record HudCombatHit(
    int HealthDamage,
    int ArmorDamage,
    int HitGroup);
