/*
 * Holds a relayed kill, checks its fields against fixed limits, and turns it into a KillFeedEntry
 * stamped with a connection and epoch. ToEntry should follow a passing IsValid, because it
 * dereferences Weapon.
 */
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

/// <summary>A relayed CS2 kill before it is bound to a connection and epoch.</summary>
public sealed record KillInput(long Id, double GameTimeSeconds, KillParticipant? Killer, KillParticipant? Victim, KillParticipant? Assister,
    string? Weapon, bool FlashAssist, bool Headshot, bool Wallbang, bool AttackerBlind,
    bool ThroughSmoke, bool NoScope)
{
    /// <summary>
    /// The victim is required; the killer and the assister may be null. The weapon must be 1 to 80
    /// characters.
    /// </summary>
    public bool IsValid() => Id >= 0 && double.IsFinite(GameTimeSeconds) && Victim is not null && Valid(Victim) && Valid(Killer) && Valid(Assister)
        && Weapon is { Length: > 0 and <= 80 };
    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, a null participant passes. Otherwise the entity
    /// index must be 1 to 64, the name at most 128 characters, and the SteamId at most 20
    /// characters and parse as a ulong.
    /// </summary>
    private static bool Valid(KillParticipant? p) => p is null || p.EntityIndex is >= 1 and <= 64
        && (p.Name is null || p.Name.Length <= 128)
        && (p.SteamId is null || p.SteamId.Length <= 20 && ulong.TryParse(p.SteamId, out _));
    /// <summary>
    /// The weapon name is normalised first: "planted_c4" becomes "weapon_c4", "ak47" becomes
    /// "weapon_ak47", and "weapon_awp" stays unchanged. A lookup with no result gives the type's
    /// default.
    /// </summary>
    public KillFeedEntry ToEntry(Guid connection, long epoch) => new(
        Id, connection, epoch, GameTimeSeconds, Killer, Victim, Assister, Weapon,
        GsiContent.Weapon(Weapon == "planted_c4" ? "weapon_c4" : Weapon!.StartsWith("weapon_") ? Weapon : "weapon_" + Weapon).GetValueOrDefault(),
        FlashAssist, Headshot, Wallbang, AttackerBlind, ThroughSmoke, NoScope);
}
