/*
 * Describes one stream's batch of economy events and tracked weapons, and checks it against strict
 * shape rules before use. IsValid combines the Steam and Item character checks with range,
 * ordering and uniqueness rules over both lists.
 */
using System.Collections.Immutable;
using System.Linq;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

public sealed record EconomyInput(
	int Version,
	string StreamId,
	long Timeline,
	long RoundToken,
	string Phase,
	bool Started,
	long FirstEventId,
	long NextEventId,
	long DroppedEvents,
	ImmutableArray<EconomyItemInput> Events,
	ImmutableArray<EconomyWeaponInput> Weapons)
{
	public int? CombatVersion { get; init; }

	/// <summary>
	/// Accepts 1 to 20 characters that parse as a nonzero unsigned 64-bit number, so "0" and "-5"
	/// fail.
	/// </summary>
	static internal bool Steam(string? id)
		=> id is { Length: > 0 and <= 20 }
		&& ulong.TryParse(id, out ulong n)
		&& n != 0;

	/// <summary>
	/// Letters, digits and underscore only, 1 to 80 characters.
	/// </summary>
	static internal bool Item(string? item)
		=> item is { Length: > 0 and <= 80 }
		&& item.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
	/// <summary>
	/// Event ids must run without gaps: with FirstEventId 10 and three events, NextEventId must be
	/// 13 and the ids 10, 11, 12. Combat data is required only for death, hurt or fire events when
	/// CombatVersion is 1.
	/// </summary>
	public bool IsValid()
		=> Version == 1
		&& Item(StreamId)
		&& StreamId.Length <= 64
		&& Timeline >= 0
		&& RoundToken >= 0
		&& Phase is "unknown" or "freeze" or "live" or "over"
		&& CombatVersion is null or 1
		&& FirstEventId >= 0
		&& NextEventId >= FirstEventId
		&& DroppedEvents >= 0
		&& (CombatVersion is null || NextEventId <= HudV3Protocol.MaximumSafeInteger)
		&& !Events.IsDefault
		&& Events.Length <= 64
		&& NextEventId - FirstEventId == Events.Length
		&& Events.Select((e, i) => e is not null
			&& e.Id == FirstEventId + i
			&& e.RoundToken >= 0
			&& e.RoundToken <= RoundToken
			&& double.IsFinite(e.GameTimeSeconds)
			&& e.Phase is "unknown" or "freeze" or "live" or "over"
			&& Steam(e.SteamId)
			&& Item(e.Item)
			&& (e.Kind is "purchase" or "pickup" or "remove" ? e.Combat is null : CombatVersion == 1 && e.Kind is "death" or "hurt" or "fire" && e.Combat is not null && e.Combat.IsValid(e.Kind, e.SteamId))).All(v => v)
		&& !Weapons.IsDefault
		&& Weapons.Length <= 64
		&& Weapons.All(w => w is not null && Steam(w.SteamId) && w.Handle is not (0 or uint.MaxValue) && Item(w.Item))
		&& Weapons.Select(w => w.SteamId).Distinct(System.StringComparer.Ordinal).Count() == Weapons.Length
		&& Weapons.Select(w => w.Handle).Distinct().Count() == Weapons.Length;
}
