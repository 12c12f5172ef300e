using System.Linq;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

// One combat event's participants, then the optional fields for hits and kills. The event kind
// is passed in to IsValid, not inferred from which fields are present.
public sealed record CombatEventInput(KillParticipant Actor, KillParticipant Victim, KillParticipant Assister, int? DamageHealth, int? DamageArmor, int? HitGroup, bool? Headshot, bool? FlashAssist, bool? Wallbang, bool? AttackerBlind, bool? ThroughSmoke, bool? NoScope)
{
	/// <summary>
	/// For "fire" the actor must be the reporting account and there is no victim; other kinds
	/// require the victim to be that account. Damage and hit group are required only for "hurt",
	/// and the assister and kill flags are allowed only for "death".
	/// </summary>
	public bool IsValid ( string kind, string steam ) => Valid ( Actor ) && Valid ( Victim ) && Valid ( Assister ) && ( kind == "fire" ? Actor?.SteamId == steam && Victim is null : Victim?.SteamId == steam ) && ( kind == "hurt" ? DamageHealth is >= 0 and <= 32767 && DamageArmor is >= 0 and <= 32767 && HitGroup is >= 0 and <= 255 : DamageHealth is null && DamageArmor is null && HitGroup is null ) && ( kind == "death" || ( Assister is null && Headshot is not true && FlashAssist is not true && Wallbang is not true && AttackerBlind is not true && ThroughSmoke is not true && NoScope is not true ) );

	/// <summary>
	/// A null participant passes; otherwise the slot must be 1 to 64, the id numeric, and the name
	/// at most 128 characters.
	/// </summary>
	private static bool Valid ( KillParticipant? p ) => p is null || ( p.EntityIndex is >= 1 and <= 64 && EconomyInput.Steam ( p.SteamId ) && p.SteamId.All ( char.IsAsciiDigit ) && ( p.Name is null || p.Name.Length <= 128 ) && p.Side is null or TeamSide.Terrorists or TeamSide.CounterTerrorists );
}
