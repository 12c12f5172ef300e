/*
 * Renders combat data for one selected round out of Rounds: per-player totals, pairwise duels and
 * a chronological event list. The field selected holds a round number; OnParametersSet resets it
 * to the last round when that number is no longer present, and the select's binder writes a new
 * number back on change. Player names are resolved by scanning the round's events for a
 * participant with a matching SteamId, falling back to the raw id. Rendering stops after a notice
 * when there are no rounds, after the selector when the chosen round has no Combat, or after a
 * notice when the round has no Source.
 */
using System.Collections.Immutable;
using System.Linq;
using Microsoft.AspNetCore.Components;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Darstellung der apparenten Kampfdaten. Alle Zahlen sind beobachtete
/// Ereignisse; Schussereignisse werden nicht als Kugelzählung oder Trefferzahl pro Schuss dargestellt.
/// </summary>
public class MatchCombatView : LocalizedComponent
{
    /// <summary>
    /// Defaults to empty so the IsEmpty branch renders correctly even before a value arrives.
    /// </summary>
    [Parameter, EditorRequired] public ImmutableArray<HudAnalyzedRound> Rounds { get; set; } = ImmutableArray<HudAnalyzedRound>.Empty;
    /// <summary>
    /// A round Number, not an index into Rounds; it is 0 when Rounds is empty.
    /// </summary>
    private int selected;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "h2");
        __builder.AddContent(1, UiText.T("Ereignisse und Duelle"));
        __builder.CloseElement();
        __builder.AddMarkupContent(2, "\r\n");
        __builder.OpenElement(3, "p");
        __builder.AddAttribute(4, "class", "support");
        __builder.AddContent(5, UiText.T("Diese Zahlen beschreiben empfangene Ereignisse. Schussereignisse sind keine Kugelzählung; Treffer pro Schuss werden daraus nicht berechnet."));
        __builder.CloseElement();

        // With no rounds, only the heading and notices render; no selector or tables.
        if (Rounds.IsEmpty)
        {
            __builder.OpenElement(6, "p");
            __builder.AddAttribute(7, "class", "support");
            __builder.AddContent(8, UiText.T("Noch keine abgeschlossenen Runden für diese Auswertung erfasst."));
            __builder.CloseElement();
            return;
        }

        __builder.OpenElement(9, "label");
        __builder.AddContent(10, UiText.T("Runde"));
        __builder.OpenElement(11, "select");
        // Two-way binding: the binder parses the chosen option as int and assigns selected, and
        // the re-render after the event shows that round.
        __builder.AddAttribute(12, "value", BindConverter.FormatValue(selected, culture: null));
        __builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => selected = value, selected, culture: null));
        __builder.SetUpdatesAttributeName("value");
        foreach (var round in Rounds)
        {
            __builder.OpenElement(14, "option");
            // The option value is the round Number, the same key selected and the lookup below
            // use.
            __builder.AddAttribute(15, "value", round.Number);
            __builder.AddContent(16, UiText.F("Runde {0}", round.Number));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        // Looks up by Number; if the round's Combat is null, nothing renders below the selector.
        var combat = Rounds.FirstOrDefault(r => r.Number == selected)?.Combat;
        if (combat is null) return;

        // A null Source means no combat events were recorded for this round, so only a notice
        // replaces the tables.
        if (combat.Source is null)
        {
            __builder.OpenElement(17, "p");
            __builder.AddAttribute(18, "class", "support");
            __builder.AddContent(19, UiText.T("Für diese Runde sind keine Kampfereignisse aufgezeichnet. Ältere Aufzeichnungen werden nicht rückwirkend ergänzt."));
            __builder.CloseElement();
            return;
        }

        __builder.OpenElement(20, "p");
        __builder.AddAttribute(21, "class", "support");
        __builder.AddContent(22, UiText.T("Vollständige Ereignisabdeckung ist unbekannt. Trades sind abgeleitet: Ein Mitspieler tötet den gegnerischen Killer innerhalb von fünf Sekunden derselben Runde. Bei Empfangslücken wird kein Trade zugeordnet."));
        __builder.CloseElement();
        // The gap warning is shown in addition to the general coverage note, not instead of it.
        if (combat.HasGap)
        {
            __builder.OpenElement(23, "p");
            __builder.AddAttribute(24, "class", "status-warning");
            __builder.AddContent(25, UiText.T("Der Ereignisverlauf dieser Runde enthält eine Empfangs- oder Speicherlücke."));
            __builder.CloseElement();
        }

        __builder.OpenElement(26, "div");
        __builder.AddAttribute(27, "class", "recording-table-scroll");
        __builder.AddAttribute(28, "tabindex", "0");
        __builder.OpenElement(29, "table");
        __builder.AddAttribute(30, "class", "recording-table");
        __builder.OpenElement(31, "thead");
        __builder.OpenElement(32, "tr");
        __builder.OpenElement(33, "th");
        __builder.AddContent(34, UiText.T("Spieler"));
        __builder.CloseElement();
        __builder.OpenElement(35, "th");
        __builder.AddContent(36, UiText.T("Schussereignisse"));
        __builder.CloseElement();
        __builder.OpenElement(37, "th");
        __builder.AddContent(38, UiText.T("Schadensereignisse"));
        __builder.CloseElement();
        __builder.OpenElement(39, "th");
        __builder.AddContent(40, UiText.T("Erfasste Kills"));
        __builder.CloseElement();
        __builder.OpenElement(41, "th");
        __builder.AddContent(42, UiText.T("Tode"));
        __builder.CloseElement();
        __builder.OpenElement(43, "th");
        __builder.AddContent(44, UiText.T("Assists"));
        __builder.CloseElement();
        __builder.OpenElement(45, "th");
        __builder.AddContent(46, UiText.T("Trade-Kills"));
        __builder.CloseElement();
        __builder.OpenElement(47, "th");
        __builder.AddContent(48, UiText.T("Getradete Tode"));
        __builder.CloseElement();
        __builder.OpenElement(49, "th");
        __builder.AddContent(50, UiText.T("Beobachteter Schaden"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(51, "tbody");
        // Rows follow the order of combat.Players and show each count exactly as supplied, without
        // further calculation.
        foreach (var player in combat.Players)
        {
            __builder.OpenElement(52, "tr");
            __builder.OpenElement(53, "th");
            __builder.AddAttribute(54, "scope", "row");
            // Each Name call scans all events of the round, so cost grows with rows times events.
            __builder.AddContent(55, Name(combat, player.SteamId));
            __builder.CloseElement();
            __builder.OpenElement(56, "td");
            __builder.AddContent(57, player.ObservedWeaponFires);
            __builder.CloseElement();
            __builder.OpenElement(58, "td");
            __builder.AddContent(59, player.ObservedHurts);
            __builder.CloseElement();
            __builder.OpenElement(60, "td");
            __builder.AddContent(61, player.ObservedKills);
            __builder.CloseElement();
            __builder.OpenElement(62, "td");
            __builder.AddContent(63, player.ObservedDeaths);
            __builder.CloseElement();
            __builder.OpenElement(64, "td");
            __builder.AddContent(65, player.ObservedAssists);
            __builder.CloseElement();
            __builder.OpenElement(66, "td");
            __builder.AddContent(67, player.ObservedTradeKills);
            __builder.CloseElement();
            __builder.OpenElement(68, "td");
            __builder.AddContent(69, player.ObservedTradedDeaths);
            __builder.CloseElement();
            __builder.OpenElement(70, "td");
            __builder.AddContent(71, player.ObservedHealthDamage);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(72, "\r\n        ");
        __builder.OpenElement(73, "h5");
        __builder.AddContent(74, UiText.T("Direkte Duelle"));
        __builder.CloseElement();
        __builder.AddMarkupContent(75, "\r\n        ");
        __builder.OpenElement(76, "div");
        __builder.AddAttribute(77, "class", "recording-table-scroll");
        __builder.AddAttribute(78, "tabindex", "0");
        __builder.OpenElement(79, "table");
        __builder.AddAttribute(80, "class", "recording-table");
        __builder.OpenElement(81, "thead");
        __builder.OpenElement(82, "tr");
        __builder.OpenElement(83, "th");
        __builder.AddContent(84, UiText.T("Angreifer"));
        __builder.CloseElement();
        __builder.OpenElement(85, "th");
        __builder.AddContent(86, UiText.T("Gegner"));
        __builder.CloseElement();
        __builder.OpenElement(87, "th");
        __builder.AddContent(88, UiText.T("Erfasste Kills"));
        __builder.CloseElement();
        __builder.OpenElement(89, "th");
        __builder.AddContent(90, UiText.T("Headshot-Kills"));
        __builder.CloseElement();
        __builder.OpenElement(91, "th");
        __builder.AddContent(92, UiText.T("Schadensereignisse"));
        __builder.CloseElement();
        __builder.OpenElement(93, "th");
        __builder.AddContent(94, UiText.T("Beobachteter Schaden"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(95, "tbody");
        // One row per attacker-victim pair, with both sides resolved through the same name lookup
        // as the player table.
        foreach (var duel in combat.Duels)
        {
            __builder.OpenElement(96, "tr");
            __builder.OpenElement(97, "th");
            __builder.AddAttribute(98, "scope", "row");
            __builder.AddContent(99, Name(combat, duel.AttackerSteamId));
            __builder.CloseElement();
            __builder.OpenElement(100, "td");
            __builder.AddContent(101, Name(combat, duel.VictimSteamId));
            __builder.CloseElement();
            __builder.OpenElement(102, "td");
            __builder.AddContent(103, duel.ObservedKills);
            __builder.CloseElement();
            __builder.OpenElement(104, "td");
            __builder.AddContent(105, duel.ObservedHeadshotKills);
            __builder.CloseElement();
            __builder.OpenElement(106, "td");
            __builder.AddContent(107, duel.ObservedHurts);
            __builder.CloseElement();
            __builder.OpenElement(108, "td");
            __builder.AddContent(109, duel.ObservedHealthDamage);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(110, "\r\n        ");
        __builder.OpenElement(111, "section");
        __builder.AddAttribute(112, "class", "form-section");
        __builder.OpenElement(113, "h3");
        __builder.AddContent(114, UiText.T("Ereignisverlauf"));
        __builder.CloseElement();
        __builder.AddMarkupContent(115, "\r\n            ");
        __builder.OpenElement(116, "div");
        __builder.AddAttribute(117, "class", "recording-table-scroll");
        __builder.AddAttribute(118, "tabindex", "0");
        __builder.OpenElement(119, "table");
        __builder.AddAttribute(120, "class", "recording-table");
        __builder.OpenElement(121, "thead");
        __builder.OpenElement(122, "tr");
        __builder.OpenElement(123, "th");
        __builder.AddContent(124, UiText.T("Spielzeit"));
        __builder.CloseElement();
        __builder.OpenElement(125, "th");
        __builder.AddContent(126, UiText.T("Ereignis"));
        __builder.CloseElement();
        __builder.OpenElement(127, "th");
        __builder.AddContent(128, UiText.T("Angreifer"));
        __builder.CloseElement();
        __builder.OpenElement(129, "th");
        __builder.AddContent(130, UiText.T("Betroffener Spieler"));
        __builder.CloseElement();
        __builder.OpenElement(131, "th");
        __builder.AddContent(132, UiText.T("Waffe"));
        __builder.CloseElement();
        __builder.OpenElement(133, "th");
        __builder.AddContent(134, UiText.T("Details"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(135, "tbody");
        foreach (var entry in combat.Events)
        {
            __builder.OpenElement(136, "tr");
            __builder.OpenElement(137, "td");
            // Three decimals in the UI culture, e.g. 12.5 shows as 12.500, or 12,500 in a culture
            // with a decimal comma.
            __builder.AddContent(138, entry.GameTimeSeconds.ToString("0.000", UiText.Culture));
            __builder.CloseElement();
            __builder.OpenElement(139, "td");
            __builder.AddContent(140, Event(entry.Kind));
            __builder.CloseElement();
            __builder.OpenElement(141, "td");
            // Falls back from name to SteamId to a dash when the actor is missing or unnamed.
            __builder.AddContent(142, entry.Actor?.Name ?? entry.Actor?.SteamId ?? "—");
            __builder.CloseElement();
            __builder.OpenElement(143, "td");
            __builder.AddContent(144, entry.Victim?.Name ?? entry.Victim?.SteamId ?? "—");
            __builder.CloseElement();
            __builder.OpenElement(145, "td");
            __builder.AddContent(146, entry.Weapon);
            __builder.CloseElement();
            __builder.OpenElement(147, "td");
            // Hit details, a separating space, then the trade label when one applies.
            __builder.AddContent(148, Hit(entry));
            __builder.AddContent(149, " ");
            // Marks the event as a trade when any entry in combat.Trades has a TradeKillId equal
            // to this event's Id; each event scans the full trade list.
            __builder.AddContent(150, combat.Trades.Any(t => t.TradeKillId == entry.Id) ? UiText.T("Trade · abgeleitet") : "");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Keeps the current choice while it is still present, otherwise jumps to the last round;
        // e.g. rounds 1, 2, 3 with selected 0 gives 3, and an empty Rounds gives 0.
        if (!Rounds.Any(r => r.Number == selected)) selected = Rounds.LastOrDefault()?.Number ?? 0;
    }

    /// <summary>
    /// Checks Actor, Victim and Assister of every event and takes the first with the same SteamId;
    /// a match with a null Name, or no match, returns the id itself. When steam is null, a null
    /// participant compares equal and the result is null, rendering as empty text.
    /// </summary>
    private static string Name(HudCombatRound round, string? steam) =>
        round.Events.SelectMany(e => new[] { e.Actor, e.Victim, e.Assister }).FirstOrDefault(p => p?.SteamId == steam)?.Name ?? steam;
    /// <summary>
    /// Maps each kind to a German text key before translation; kinds not listed fall to a generic
    /// key.
    /// </summary>
    private static string Event(HudCombatEventKind kind) => UiText.T(kind switch {
        HudCombatEventKind.WeaponFire => "Schussereignis",
        HudCombatEventKind.Hurt => "Schadensereignis",
        HudCombatEventKind.Death => "Tod",
        _ => "Unbekannt"
    });
    /// <summary>
    /// Collects hit, kill-flag and assist details and joins them with " · ", e.g. a hit of 27
    /// health and 5 armor in group 1 plus a headshot kill gives "27 HP / 5 · &lt;translated group
    /// label&gt; 1 · Headshot".
    /// </summary>
    private static string Hit(HudCombatEvent entry)
    {
        var parts = new List<string>();
        if (entry.Hit is { } hit) parts.Add($"{hit.HealthDamage} HP / {hit.ArmorDamage} · {UiText.T("Treffergruppe")} {hit.HitGroup}");
        if (entry.Kill is { } kill)
        {
            // The flags are compared with true, so both null and false leave the flag out.
            if (kill.Headshot == true) parts.Add(UiText.T("Headshot"));
            if (kill.FlashAssist == true) parts.Add(UiText.T("Flash-Assist"));
            if (kill.Wallbang == true) parts.Add(UiText.T("Wallbang"));
            if (kill.AttackerBlind == true) parts.Add(UiText.T("Angreifer geblendet"));
            if (kill.ThroughSmoke == true) parts.Add(UiText.T("Durch Rauch"));
            if (kill.NoScope == true) parts.Add(UiText.T("No-Scope"));
        }
        // Names the assister, falling back to the SteamId when no name is known.
        if (entry.Assister is { } assist) parts.Add(UiText.T("Assists") + ": " + (assist.Name ?? assist.SteamId));
        // An event without hit, kill or assist details shows a dash rather than an empty cell.
        return parts.Count == 0 ? "—" : string.Join(" · ", parts);
    }
}
