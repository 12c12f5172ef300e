/*
 * Shares the current HUD outline colors across threads; invalid colors are stored as null.
 */
using System.Threading;

namespace DORVIDEX.Local;

public sealed class ActiveHudPresentation
{
	HudOutlineColors? colors;
	public HudOutlineColors? Colors => Volatile.Read(ref colors);
	public void Set(HudOutlineColors? value) => Volatile.Write(ref colors, value is { IsValid: true } ? value : null);
}
