using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Cloud;

/// <summary>German source texts of the caster bridge; Resource gives each in the interface language.</summary>
internal sealed record Strings(string Source)
{
    public static readonly Strings MatchUnavailable = new("Für das aktive Match sind keine Playercams verfügbar.");
    public static readonly Strings RemoteUnavailable = new("Der Kameradienst hat keine gültige Verbindung geliefert.");

    public string Resource => UiText.T(Source);
}
