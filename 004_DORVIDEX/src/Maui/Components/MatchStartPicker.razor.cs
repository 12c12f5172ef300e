/*
 * Edits either the scheduled or the delayed start of a match through a local-time text input. The
 * result is stored in UTC, and Changed is raised after each accepted edit.
 */
using Microsoft.AspNetCore.Components;
using DORVIDEX.Local;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

public partial class MatchStartPicker : LocalizedComponent
{
    [Parameter, EditorRequired] public CastMatch Match { get; set; } = default!;
    [Parameter] public bool Delayed { get; set; }
    [Parameter] public EventCallback Changed { get; set; }
    private string Hint => UiText.T(Delayed ? "Optional. Ersetzt den geplanten Start für Anzeige und Countdown. Leer verwendet den geplanten Termin." : "Optional. Ohne Termin wird kein Startcountdown angezeigt.");
    /// <summary>
    /// Delayed selects which match property is read and written.
    /// </summary>
    private DateTimeOffset? Value { get => Delayed ? Match.DelayedStartsAt : Match.StartsAt; set { if (Delayed) Match.DelayedStartsAt = value; else Match.StartsAt = value; } }
    /// <summary>
    /// The value is shown in local time in datetime-local format, or as an empty string when unset.
    /// </summary>
    private string LocalValue => Value?.ToLocalTime().ToString("yyyy-MM-ddTHH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";
    private string? error;

    /// <summary>
    /// Text is read as local wall time. At an offset of +02:00, 20:00 is stored as 18:00 UTC.
    /// </summary>
    private async Task Change(ChangeEventArgs args)
    {
        error = null;
        var text = args.Value?.ToString();
        // Blank input clears the start. Unparsable text, or a time in a clock-change gap or
        // overlap, sets error and returns without changing the value or raising Changed.
        if (string.IsNullOrWhiteSpace(text)) Value = null;
        else if (!DateTime.TryParseExact(text, ["yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)) { error = UiText.T("Bitte ein gültiges Datum mit Uhrzeit eingeben."); return; }
        else if (TimeZoneInfo.Local.IsInvalidTime(parsed) || TimeZoneInfo.Local.IsAmbiguousTime(parsed)) { error = UiText.T("Diese Uhrzeit ist durch die Zeitumstellung ungültig oder doppeldeutig. Bitte eine eindeutige Uhrzeit wählen."); return; }
        else Value = new DateTimeOffset(parsed, TimeZoneInfo.Local.GetUtcOffset(parsed)).ToUniversalTime();
        await Changed.InvokeAsync();
    }
}
