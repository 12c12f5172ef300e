namespace DORVIDEX.Local;

// One economy event row; Combat optionally carries the combat details.
public sealed record EconomyItemInput(long Id, long RoundToken, double GameTimeSeconds, string Phase, string Kind, string SteamId, string Item)
{
	/// <summary>
	/// Null when the row has no combat details.
	/// </summary>
	public CombatEventInput? Combat { get; init; }
}

/// <summary>
/// Handle is kept unsigned as received.
/// </summary>
public sealed record EconomyWeaponInput(string SteamId, uint Handle, string Item);
