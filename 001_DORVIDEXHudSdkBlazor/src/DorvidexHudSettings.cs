/*
 * Holds the optional Diagnostics setting, which may be left unset.
 */
namespace DORVIDEX.Hud.Sdk.Blazor;
public sealed class DorvidexHudSettings { public bool? Diagnostics { get; set; } }
