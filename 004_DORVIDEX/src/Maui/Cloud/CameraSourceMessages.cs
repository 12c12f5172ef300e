/*
 * Turns a short reason code for a failed or rejected camera source into a user-facing message.
 * Each known code selects fixed German text, which is passed through Localization.UiText.T, and
 * that call's result is returned. The codes cover USB cameras, saved device entries, NDI sources,
 * RTSP/RTMP network cameras, match context, selection, stored settings and the encoder. The class
 * holds no state, so the method can be called in any order and from any caller.
 */
namespace DORVIDEX.Maui.Cloud;

/// <summary>
/// Static and stateless: every result depends only on the reason argument and on what UiText.T
/// returns.
/// </summary>
internal static class CameraSourceMessages
{
    /// <summary>
    /// Accepts a null reason and never returns a message chosen outside this table, so callers can
    /// pass whatever code they received without checking it first.
    /// </summary>
    internal static string CameraInputMessage(string? reason)
    {
        // Matching is exact and ordinal. For example, "network-auth-failed" maps to the
        // rejected-login text, but "Network-Auth-Failed", an empty string, null or any unlisted
        // code all fall through to the generic "local camera unavailable" message. Both
        // "settings-invalid" and "settings-unavailable" share one message. A new code needs its
        // own arm here, or users will only ever see the generic text for it.
        return reason switch
        {
            "camera-permission-denied" => Localization.UiText.T("Kamerazugriff in den Windows-Datenschutzeinstellungen erlauben."),
            "camera-busy" => Localization.UiText.T("Die USB-Kamera wird von einer anderen Anwendung verwendet."),
            "camera-not-found" => Localization.UiText.T("Die gewählte USB-Kamera ist nicht angeschlossen."),
            "device-assigned" => Localization.UiText.T("Diese Kameraquelle ist bereits einem anderen Spieler zugeordnet."),
            "device-invalid-name" => Localization.UiText.T("Gib einen Anzeigenamen mit bis zu 256 Zeichen ohne Steuerzeichen ein."),
            "device-already-saved" => Localization.UiText.T("Diese Quelle ist bereits gespeichert. Über „Umbenennen“ kannst du ihren Anzeigenamen ändern."),
            "device-not-saved" => Localization.UiText.T("Speichere die Quelle zuerst unter Verwaltung · Kameraquellen."),
            "ndi-runtime-missing" => Localization.UiText.T("Die NDI-Laufzeit fehlt. Installiere die passende NDI-Laufzeit und suche erneut."),
            "ndi-runtime-incompatible" => Localization.UiText.T("Die NDI-Laufzeit ist nicht kompatibel. Installiere eine passende Version und suche erneut."),
            "ndi-source-not-found" => Localization.UiText.T("Die gewählte NDI-Quelle ist nicht erreichbar."),
            "ndi-source-ambiguous" => Localization.UiText.T("Die NDI-Quelle ist nicht eindeutig. Prüfe die Quellennamen am Sender."),
            "ndi-receive-failed" => Localization.UiText.T("Die NDI-Quelle konnte nicht empfangen werden. Prüfe den Sender und das lokale Netzwerk."),
            "ndi-format-unsupported" => Localization.UiText.T("Das Videoformat dieser NDI-Quelle wird nicht unterstützt."),
            "network-invalid-name" => Localization.UiText.T("Gib einen Namen für die Netzwerkkamera ein."),
            "network-invalid-address" => Localization.UiText.T("Gib eine RTSP- oder RTMP-Adresse ein. Benutzername und Passwort gehören in die Anmeldefelder."),
            "network-invalid-credentials" => Localization.UiText.T("Prüfe Benutzername und Passwort für diese Kamera."),
            "network-duplicate" => Localization.UiText.T("Eine Netzwerkkamera mit diesem Namen oder dieser Adresse ist bereits angelegt."),
            "network-limit" => Localization.UiText.T("Die maximale Anzahl an Netzwerkkameras ist erreicht."),
            "network-source-not-found" => Localization.UiText.T("Netzwerkkamera nicht verfügbar."),
            "network-runtime-missing" => Localization.UiText.T("Die Videokomponenten für Netzwerkkameras fehlen in dieser dorviDex-Installation."),
            "network-connect-failed" => Localization.UiText.T("Netzwerkkamera nicht erreichbar. Prüfe die Stream-Adresse und die Netzwerkverbindung."),
            "network-format-unsupported" => Localization.UiText.T("Das Videoformat der Netzwerkkamera wird nicht unterstützt."),
            "network-auth-failed" => Localization.UiText.T("Die Kamera hat die Anmeldung abgelehnt. Prüfe Benutzername und Passwort."),
            "context-changed" => Localization.UiText.T("Das aktive Match hat sich geändert. Wähle die Kameraquelle erneut."),
            "invalid-selection" => Localization.UiText.T("Die Kameraauswahl ist ungültig. Bitte erneut auswählen."),
            "settings-invalid" or "settings-unavailable" => Localization.UiText.T("Die lokale Kameraauswahl konnte nicht gespeichert oder gelesen werden."),
            "encoder-unavailable" => Localization.UiText.T("Die lokale Kamera kann nicht für die Übertragung vorbereitet werden."),
            _ => Localization.UiText.T("Lokale Kamera nicht verfügbar.")
        };
    }
}
