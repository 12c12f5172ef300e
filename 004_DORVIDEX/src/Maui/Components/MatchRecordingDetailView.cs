/*
 * Renders the detail page for one stored match recording as four tabbed panels: player statistics,
 * a round and economy inspector, combat events, and capture coverage. OnParametersSet runs first
 * and builds two derived views from the Detail parameter: a map analysis and an economy history.
 * BuildRenderTree then reads those views together with the raw checkpoints, rounds and gaps. The
 * fields area and checkpointKey hold the only interactive state, meaning the selected tab and the
 * selected checkpoint, and the click and change handlers write them directly. The static helpers
 * at the end turn nullable numbers, flags and enum values into display text, and each of them
 * shows "—" for a missing value instead of showing zero.
 */
using System;
using Microsoft.AspNetCore.Components;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local.Recordings;
using System.Collections.Immutable;
using System.Linq;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Blazor component built by hand through a RenderTreeBuilder and deriving from LocalizedComponent;
/// it takes its data from the single required Detail parameter and does not load anything itself.
/// </summary>
public class MatchRecordingDetailView : LocalizedComponent
    {
        /// <summary>
        /// The recording being shown; the component reads it and does not change it. Because of
        /// EditorRequired and the null! initializer, every member that dereferences it assumes the
        /// parent has set it before the first render.
        /// </summary>
        [Parameter, EditorRequired] public MatchRecordingDetail Detail { get; set; } = null!;
        /// <summary>
        /// Identifies the selected checkpoint in the Round/Attempt/Kind form that Key produces, for
        /// example "7/1/freeze-last". An empty string matches the placeholder option, and because
        /// no real checkpoint key is empty, no checkpoint is selected in that case.
        /// </summary>
        string checkpointKey = "";
        /// <summary>
        /// The Detail.Info.Id last seen by OnParametersSet; comparing against it lets a refresh of
        /// the same recording keep the user's checkpoint choice.
        /// </summary>
        string recordingId = "";
        /// <summary>
        /// Selected tab. Only the four values "stats", "rounds", "events" and "coverage" are
        /// compared against it, and any other value would hide every panel and leave no tab
        /// selected.
        /// </summary>
        string area = "stats";
        /// <summary>
        /// Map analysis rebuilt from Detail in OnParametersSet; it supplies the per-side player
        /// rows, the per-round evaluation and the rounds passed to MatchCombatView. It is null
        /// until that method runs, which Blazor does before the first render.
        /// </summary>
        HudMapAnalysis analysis = null!;
        /// <summary>
        /// Economy history rebuilt together with analysis in OnParametersSet; the rounds panel uses
        /// it only to look up the round of the selected checkpoint.
        /// </summary>
        HudEconomyHistory economy = null!;
/// <summary>
/// Builds the whole view on every render. The integer passed first to each builder call is the
/// sequence number that Blazor's diff uses to match frames between renders, so these numbers must
/// stay fixed and unique when markup is added or moved.
/// </summary>
protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
{
        // Root container; the tab strip and all four panels below are its children.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "recording-detail");
        // Tab strip marked with the ARIA tablist role. Each button points at its panel through
        // aria-controls, and each panel points back through aria-labelledby, so ids on both sides
        // must be changed together.
        __builder.OpenElement(2, "nav");
        __builder.AddAttribute(3, "class", "view-tabs");
        __builder.AddAttribute(4, "role", "tablist");
        // The accessible name of the tab strip is passed through UiText.T like the visible labels.
        __builder.AddAttribute(5, "aria-label", DORVIDEX.Localization.UiText.T("Aufzeichnungsbereiche"));
        __builder.OpenElement(6, "button");
        __builder.AddAttribute(7, "id", "recording-stats-tab");
        __builder.AddAttribute(8, "role", "tab");
        __builder.AddAttribute(9, "aria-controls", "recording-stats-panel");
        // Roving tabindex: only the selected tab is in the keyboard tab order (0), and the other
        // three use -1. The class and aria-selected attributes on the next lines follow the same
        // comparison, so all three stay consistent.
        __builder.AddAttribute(10, "tabindex", (object)(area == "stats"? 0 : -1));
        __builder.AddAttribute(11, "class", area == "stats"? "selected" : "");
        __builder.AddAttribute(12, "aria-selected", area == "stats"? "true" : "false");
        // Clicking only assigns area. Blazor re-renders the component after an EventCallback runs,
        // and that re-render moves the hidden attribute to another panel.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(13, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 8 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                              () => area = "stats"

#line default
#line hidden
#nullable disable
        ));
        __builder.AddContent(14, DORVIDEX.Localization.UiText.T("Statistik"));
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n");
        // Second tab; it follows the same pattern as the first and differs only in the "rounds"
        // key and ids.
        __builder.OpenElement(16, "button");
        __builder.AddAttribute(17, "id", "recording-rounds-tab");
        __builder.AddAttribute(18, "role", "tab");
        __builder.AddAttribute(19, "aria-controls", "recording-rounds-panel");
        __builder.AddAttribute(20, "tabindex", (object)(area == "rounds"? 0 : -1));
        __builder.AddAttribute(21, "class", area == "rounds"? "selected" : "");
        __builder.AddAttribute(22, "aria-selected", area == "rounds"? "true" : "false");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(23, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 9 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                             () => area = "rounds"

#line default
#line hidden
#nullable disable
        ));
        __builder.AddContent(24, DORVIDEX.Localization.UiText.T("Runden & Economy"));
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\r\n");
        // Third tab, keyed "events"; its panel only hosts MatchCombatView.
        __builder.OpenElement(26, "button");
        __builder.AddAttribute(27, "id", "recording-events-tab");
        __builder.AddAttribute(28, "role", "tab");
        __builder.AddAttribute(29, "aria-controls", "recording-events-panel");
        __builder.AddAttribute(30, "tabindex", (object)(area == "events"? 0 : -1));
        __builder.AddAttribute(31, "class", area == "events"? "selected" : "");
        __builder.AddAttribute(32, "aria-selected", area == "events"? "true" : "false");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 10 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                              () => area = "events"

#line default
#line hidden
#nullable disable
        ));
        __builder.AddContent(34, DORVIDEX.Localization.UiText.T("Ereignisse"));
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\r\n");
        // Fourth tab, keyed "coverage", for the capture status of rounds and gaps.
        __builder.OpenElement(36, "button");
        __builder.AddAttribute(37, "id", "recording-coverage-tab");
        __builder.AddAttribute(38, "role", "tab");
        __builder.AddAttribute(39, "aria-controls", "recording-coverage-panel");
        __builder.AddAttribute(40, "tabindex", (object)(area == "coverage"? 0 : -1));
        __builder.AddAttribute(41, "class", area == "coverage"? "selected" : "");
        __builder.AddAttribute(42, "aria-selected", area == "coverage"? "true" : "false");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(43, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 11 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                () => area = "coverage"

#line default
#line hidden
#nullable disable
        ));
        __builder.AddContent(44, DORVIDEX.Localization.UiText.T("Erfassung"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(45, "\r\n");
        // Statistics panel. All four panels are emitted on every render and the inactive ones only
        // carry the hidden attribute, so switching tabs changes attributes instead of tearing down
        // and rebuilding panel content.
        __builder.OpenElement(46, "section");
        __builder.AddAttribute(47, "id", "recording-stats-panel");
        __builder.AddAttribute(48, "class", "recording-area");
        __builder.AddAttribute(49, "role", "tabpanel");
        __builder.AddAttribute(50, "tabindex", "0");
        __builder.AddAttribute(51, "aria-labelledby", "recording-stats-tab");
        // A boolean attribute value: Blazor omits the attribute when the value is false and
        // renders it when true, which is what shows or hides the panel.
        __builder.AddAttribute(52, "hidden", area != "stats");
        __builder.OpenElement(53, "section");
        __builder.AddAttribute(54, "class", "editor-group");
        __builder.OpenElement(55, "h2");
        __builder.AddContent(56, DORVIDEX.Localization.UiText.T("Spielerstatistik"));
        __builder.CloseElement();
#nullable restore
#line 18 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
         // Shows an extra note only when the recording reports that its round assignment was
         // re-evaluated; the two general notes that follow are rendered unconditionally.
         if (Detail.RoundAssignmentRepaired)
        {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(57, "p");
        __builder.AddAttribute(58, "class", "support");
        __builder.AddContent(59, DORVIDEX.Localization.UiText.T("Rundenzuordnung neu ausgewertet. Die ursprünglichen Aufzeichnungsdaten bleiben erhalten."));
        __builder.CloseElement();
#nullable restore
#line 21 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
        }

#line default
#line hidden
#nullable disable
        __builder.OpenElement(60, "p");
        __builder.AddAttribute(61, "class", "support");
        __builder.AddContent(62, DORVIDEX.Localization.UiText.T("HS% und ADR gelten jeweils für die angegebenen erfassten Runden. Fehlende Werte sind unbekannt, keine Null."));
        __builder.CloseElement();
        __builder.AddMarkupContent(63, "\r\n    ");
        __builder.OpenElement(64, "div");
        __builder.AddAttribute(65, "class", "recording-table-scroll");
        __builder.AddAttribute(66, "tabindex", "0");
        // Per-player statistics table. The wrapping div has tabindex 0 so keyboard users can focus
        // and scroll a table that is wider than the panel.
        __builder.OpenElement(67, "table");
        __builder.AddAttribute(68, "class", "recording-table");
        __builder.OpenElement(69, "thead");
        __builder.OpenElement(70, "tr");
        __builder.OpenElement(71, "th");
        __builder.AddContent(72, DORVIDEX.Localization.UiText.T("Spieler"));
        __builder.CloseElement();
        __builder.AddMarkupContent(73, "<th>HS%</th>");
        __builder.AddMarkupContent(74, "<th>ADR</th>");
        __builder.OpenElement(75, "th");
        __builder.AddContent(76, DORVIDEX.Localization.UiText.T("HS-Runden"));
        __builder.CloseElement();
        __builder.OpenElement(77, "th");
        __builder.AddContent(78, DORVIDEX.Localization.UiText.T("Schadensrunden"));
        __builder.CloseElement();
        __builder.OpenElement(79, "th");
        __builder.AddContent(80, DORVIDEX.Localization.UiText.T("Abdeckung"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(81, "tbody");
#nullable restore
#line 39 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
             // Rows come from the latest snapshot in Detail.Info.Latest, not from the map
             // analysis, so this table and the side table below can list different players.
             foreach (var player in Detail.Info.Latest.Players)
            {
                // Statistics may be absent for a player; every use below goes through ?., so an
                // absent block shows "—" cells and "Teilstatistik" instead of throwing.
                var s = player.Statistics;

#line default
#line hidden
#nullable disable
        __builder.OpenElement(82, "tr");
        __builder.OpenElement(83, "th");
        __builder.AddAttribute(84, "scope", "row");
        // Falls back to the SteamId when the name is missing; the same fallback is repeated in
        // every table on this page.
        __builder.AddContent(85, 
#nullable restore
#line 44 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                 player.Name ?? player.SteamId

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(86, "td");
        // Number formats with one decimal, so a headshot percentage of 52.68 appears as 52.7 (the
        // decimal separator depends on UiText.Culture), and null appears as "—".
        __builder.AddContent(87, 
#nullable restore
#line 45 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   Number(s?.HeadshotPercentage)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(88, "td");
        __builder.AddContent(89, 
#nullable restore
#line 46 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   Number(s?.AverageDamagePerRound)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(90, "td");
        // If no round count specific to headshots is given, the general Rounds value is shown
        // instead; if both are null the cell stays empty, because AddContent receives null.
        __builder.AddContent(91, 
#nullable restore
#line 47 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   s?.HeadshotRounds ?? s?.Rounds

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(92, "td");
        // The damage round count uses the same fallback to Rounds as the headshot column.
        __builder.AddContent(93, 
#nullable restore
#line 48 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   s?.DamageRounds ?? s?.Rounds

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(94, "td");
        // Only an explicit true counts as complete coverage; both false and a missing statistics
        // block show the partial label.
        __builder.AddContent(95, 
#nullable restore
#line 49 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   s?.CoversWholeMatch == true ? DORVIDEX.Localization.UiText.T("Bisherige Runden vollständig") : DORVIDEX.Localization.UiText.T("Teilstatistik")

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 52 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
            }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(96, "section");
        __builder.AddAttribute(97, "class", "editor-group");
        __builder.OpenElement(98, "h2");
        __builder.AddContent(99, DORVIDEX.Localization.UiText.T("Seitenstatistik"));
        __builder.CloseElement();
#nullable restore
#line 58 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
         // When the analysis has no players, a hint is shown above the table, and the table itself
         // is still rendered with an empty body.
         if (analysis.Players.IsEmpty)
        {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(100, "p");
        __builder.AddAttribute(101, "class", "support");
        __builder.AddContent(102, DORVIDEX.Localization.UiText.T("Noch keine abgeschlossenen Runden für diese Auswertung erfasst."));
        __builder.CloseElement();
#nullable restore
#line 61 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
        }

#line default
#line hidden
#nullable disable
        __builder.OpenElement(103, "p");
        __builder.AddAttribute(104, "class", "support");
        __builder.AddContent(105, DORVIDEX.Localization.UiText.T("CT und T beziehen sich auf die jeweilige aufgezeichnete Runde. Kennzahlen gelten nur für ihre angegebenen erfassten Runden."));
        __builder.CloseElement();
        __builder.AddMarkupContent(106, "\r\n    ");
        __builder.OpenElement(107, "div");
        __builder.AddAttribute(108, "class", "recording-table-scroll");
        __builder.AddAttribute(109, "tabindex", "0");
        __builder.OpenElement(110, "table");
        __builder.AddAttribute(111, "class", "recording-table");
        __builder.OpenElement(112, "thead");
        __builder.OpenElement(113, "tr");
        __builder.OpenElement(114, "th");
        __builder.AddContent(115, DORVIDEX.Localization.UiText.T("Spieler"));
        __builder.CloseElement();
        __builder.OpenElement(116, "th");
        __builder.AddContent(117, DORVIDEX.Localization.UiText.T("Teamseite"));
        __builder.CloseElement();
        __builder.OpenElement(118, "th");
        __builder.AddContent(119, DORVIDEX.Localization.UiText.T("Runden"));
        __builder.CloseElement();
        __builder.OpenElement(120, "th");
        __builder.AddContent(121, DORVIDEX.Localization.UiText.T("Erfasste Kills"));
        __builder.CloseElement();
        __builder.AddMarkupContent(122, "<th>HS%</th>");
        __builder.AddMarkupContent(123, "<th>ADR</th>");
        __builder.OpenElement(124, "th");
        __builder.AddContent(125, DORVIDEX.Localization.UiText.T("HS-Runden"));
        __builder.CloseElement();
        __builder.OpenElement(126, "th");
        __builder.AddContent(127, DORVIDEX.Localization.UiText.T("Schadensrunden"));
        __builder.CloseElement();
        __builder.OpenElement(128, "th");
        __builder.AddContent(129, DORVIDEX.Localization.UiText.T("Kill-Runden"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(130, "tbody");
#nullable restore
#line 82 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
             // One row per entry in analysis.Players; a player can presumably appear more than
             // once here, since each row carries its own Side value shown by Side().
             foreach (var player in analysis.Players)
            {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(131, "tr");
        __builder.OpenElement(132, "th");
        __builder.AddAttribute(133, "scope", "row");
        __builder.AddContent(134, 
#nullable restore
#line 86 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                 player.Name ?? player.SteamId

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(135, "td");
        __builder.AddContent(136, 
#nullable restore
#line 87 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   Side(player.Side)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(137, "td");
        __builder.AddContent(138, 
#nullable restore
#line 88 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   player.Rounds

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(139, "td");
        // Total takes a long?, so the kill count is formatted with group separators, and an
        // unknown value shows "—" rather than 0.
        __builder.AddContent(140, 
#nullable restore
#line 89 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   Total(player.Kills)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(141, "td");
        __builder.AddContent(142, 
#nullable restore
#line 90 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   Number(player.HeadshotPercentage)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(143, "td");
        __builder.AddContent(144, 
#nullable restore
#line 91 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   Number(player.AverageDamagePerRound)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(145, "td");
        __builder.AddContent(146, 
#nullable restore
#line 92 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   player.HeadshotRounds

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(147, "td");
        __builder.AddContent(148, 
#nullable restore
#line 93 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   player.DamageRounds

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(149, "td");
        __builder.AddContent(150, 
#nullable restore
#line 94 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   player.KillRounds

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 96 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
            }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(151, "section");
        __builder.AddAttribute(152, "class", "editor-group");
        __builder.OpenElement(153, "h2");
        __builder.AddContent(154, DORVIDEX.Localization.UiText.T("Multikills"));
        __builder.CloseElement();
        __builder.AddMarkupContent(155, "\r\n    ");
        __builder.OpenElement(156, "p");
        __builder.AddAttribute(157, "class", "support");
        __builder.AddContent(158, DORVIDEX.Localization.UiText.T("Jede vollständig erfasste Kill-Runde zählt genau einmal: 2, 3, 4 oder mindestens 5 Kills. Fehlende Endzähler bleiben unbekannt."));
        __builder.CloseElement();
        __builder.AddMarkupContent(159, "\r\n    ");
        __builder.OpenElement(160, "div");
        __builder.AddAttribute(161, "class", "recording-table-scroll");
        __builder.AddAttribute(162, "tabindex", "0");
        __builder.OpenElement(163, "table");
        __builder.AddAttribute(164, "class", "recording-table");
        __builder.OpenElement(165, "thead");
        __builder.OpenElement(166, "tr");
        __builder.OpenElement(167, "th");
        __builder.AddContent(168, DORVIDEX.Localization.UiText.T("Spieler"));
        __builder.CloseElement();
        __builder.OpenElement(169, "th");
        __builder.AddContent(170, DORVIDEX.Localization.UiText.T("Teamseite"));
        __builder.CloseElement();
        __builder.AddMarkupContent(171, "<th>2K</th>");
        __builder.AddMarkupContent(172, "<th>3K</th>");
        __builder.AddMarkupContent(173, "<th>4K</th>");
        __builder.AddMarkupContent(174, "<th>5+</th>");
        __builder.OpenElement(175, "th");
        __builder.AddContent(176, DORVIDEX.Localization.UiText.T("Kill-Runden"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(177, "tbody");
#nullable restore
#line 117 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
             // Multikill table over the same analysis.Players sequence, so its rows line up with
             // the side table above.
             foreach (var player in analysis.Players)
            {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(178, "tr");
        __builder.OpenElement(179, "th");
        __builder.AddAttribute(180, "scope", "row");
        __builder.AddContent(181, 
#nullable restore
#line 121 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                 player.Name ?? player.SteamId

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(182, "td");
        __builder.AddContent(183, 
#nullable restore
#line 122 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   Side(player.Side)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(184, "td");
        // Count shows "—" when the player has no counted kill rounds, so 0 double kills over 6
        // kill rounds appears as "0", while the same 0 over 0 kill rounds appears as "—".
        __builder.AddContent(185, 
#nullable restore
#line 123 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   Count(player.DoubleKills, player.KillRounds)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(186, "td");
        __builder.AddContent(187, 
#nullable restore
#line 124 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   Count(player.TripleKills, player.KillRounds)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(188, "td");
        __builder.AddContent(189, 
#nullable restore
#line 125 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   Count(player.QuadKills, player.KillRounds)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(190, "td");
        __builder.AddContent(191, 
#nullable restore
#line 126 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   Count(player.FivePlusKills, player.KillRounds)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(192, "td");
        __builder.AddContent(193, 
#nullable restore
#line 127 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                   player.KillRounds

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 129 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
            }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(194, "\r\n");
        // Round and economy panel; it is driven entirely by checkpointKey, and everything after
        // the select is skipped when no checkpoint matches that key.
        __builder.OpenElement(195, "section");
        __builder.AddAttribute(196, "id", "recording-rounds-panel");
        __builder.AddAttribute(197, "class", "recording-area");
        __builder.AddAttribute(198, "role", "tabpanel");
        __builder.AddAttribute(199, "tabindex", "0");
        __builder.AddAttribute(200, "aria-labelledby", "recording-rounds-tab");
        __builder.AddAttribute(201, "hidden", area != "rounds");
        __builder.OpenElement(202, "section");
        __builder.AddAttribute(203, "class", "editor-group");
        __builder.OpenElement(204, "h2");
        __builder.AddContent(205, DORVIDEX.Localization.UiText.T("Rundenzustand"));
        __builder.CloseElement();
        __builder.AddMarkupContent(206, "\r\n    ");
        __builder.OpenElement(207, "label");
        __builder.AddContent(208, DORVIDEX.Localization.UiText.T("Rundenzustand"));
        // Dropdown of the stored checkpoints, two-way bound to checkpointKey.
        __builder.OpenElement(209, "select");
        // The current key is written into the value attribute so the browser shows the matching
        // option after each render.
        __builder.AddAttribute(210, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line 139 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                      checkpointKey

#line default
#line hidden
#nullable disable
        ));
        // CreateBinder writes the chosen option's value string into checkpointKey on change, and
        // the next render then picks the matching checkpoint.
        __builder.AddAttribute(211, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => checkpointKey = __value, 
#nullable restore
#line 139 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                       checkpointKey

#line default
#line hidden
#nullable disable
        ));
        // Tells the renderer that the onchange binder updates the value attribute, so the value
        // stored for the element stays in step with what the user selected.
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(212, "option");
        // A value attribute with no value gives the placeholder an empty value, which matches the
        // "" that OnParametersSet sets when there are no checkpoints.
        __builder.AddAttribute(213, "value");
        __builder.AddContent(214, DORVIDEX.Localization.UiText.T("Rundenzustand auswählen"));
        __builder.CloseElement();
#nullable restore
#line 141 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                 // Options follow the order of Detail.Checkpoints; that order also decides which
                 // checkpoint OnParametersSet picks as the default, namely the last one.
                 foreach (var checkpoint in Detail.Checkpoints)
                {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(215, "option");
        // The option value is built with the same Key helper that the lookup below uses, so the
        // two must stay identical for a selection to resolve.
        __builder.AddAttribute(216, "value", 
#nullable restore
#line 143 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                  Key(checkpoint)

#line default
#line hidden
#nullable disable
        );
        // The label combines the round number, a kind label from CheckpointLabel, and the local
        // receive time.
        __builder.AddContent(217, DORVIDEX.Localization.UiText.F("Runde {0}", new object[]{
#nullable restore
#line 143 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                checkpoint.Round
#line default
#line hidden
#nullable disable
        }));
        __builder.AddMarkupContent(218, " · ");
        __builder.AddContent(219, 
#nullable restore
#line 143 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                  CheckpointLabel(checkpoint.Kind)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(220, " · ");
        // ReceivedAt is converted to local time and printed with the "T" long-time pattern of
        // UiText.Culture.
        __builder.AddContent(221, 
#nullable restore
#line 143 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                                         checkpoint.ReceivedAt.ToLocalTime().ToString("T", UiText.Culture)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
#nullable restore
#line 144 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 147 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
        // Resolves the selection by recomputing each checkpoint's key. If two checkpoints share
        // round, attempt and kind, the first one wins; an empty or stale key yields null.
        var chosen = Detail.Checkpoints.FirstOrDefault(c => Key(c) == checkpointKey);
        // Without a matching checkpoint, none of the equipment, round evaluation or economy
        // sections are rendered.
        if (chosen is not null)
        {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(222, "section");
        __builder.AddAttribute(223, "class", "editor-group");
        __builder.OpenElement(224, "h2");
        __builder.AddContent(225, DORVIDEX.Localization.UiText.T("Ausrüstung und Teamsummen"));
        __builder.CloseElement();
        __builder.AddMarkupContent(226, "\r\n        ");
        __builder.OpenElement(227, "p");
        __builder.AddAttribute(228, "class", "support");
        __builder.AddContent(229, DORVIDEX.Localization.UiText.T("Tatsächlich empfangener Zustand zum angegebenen Zeitpunkt."));
        __builder.CloseElement();
        __builder.AddMarkupContent(230, "\r\n        ");
        __builder.OpenElement(231, "div");
        __builder.AddAttribute(232, "class", "recording-table-scroll");
        __builder.AddAttribute(233, "tabindex", "0");
        __builder.OpenElement(234, "table");
        __builder.AddAttribute(235, "class", "recording-table");
        __builder.OpenElement(236, "thead");
        __builder.OpenElement(237, "tr");
        __builder.OpenElement(238, "th");
        __builder.AddContent(239, DORVIDEX.Localization.UiText.T("Spieler"));
        __builder.CloseElement();
        __builder.OpenElement(240, "th");
        __builder.AddContent(241, DORVIDEX.Localization.UiText.T("Teamseite"));
        __builder.CloseElement();
        __builder.OpenElement(242, "th");
        __builder.AddContent(243, DORVIDEX.Localization.UiText.T("Geld"));
        __builder.CloseElement();
        __builder.OpenElement(244, "th");
        __builder.AddContent(245, DORVIDEX.Localization.UiText.T("Ausrüstungswert"));
        __builder.CloseElement();
        __builder.OpenElement(246, "th");
        __builder.AddContent(247, DORVIDEX.Localization.UiText.T("Rüstung"));
        __builder.CloseElement();
        __builder.OpenElement(248, "th");
        __builder.AddContent(249, DORVIDEX.Localization.UiText.T("Helm"));
        __builder.CloseElement();
        __builder.AddMarkupContent(250, "<th>Kit</th>");
        __builder.OpenElement(251, "th");
        __builder.AddContent(252, DORVIDEX.Localization.UiText.T("Waffen und Granaten"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(253, "tbody");
#nullable restore
#line 169 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                     // Rows come straight from the game state received at the selected checkpoint,
                     // not from any analysis.
                     foreach (var player in chosen.Game.Players)
                    {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(254, "tr");
        __builder.OpenElement(255, "th");
        __builder.AddAttribute(256, "scope", "row");
        __builder.AddContent(257, 
#nullable restore
#line 173 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                         player.Name ?? player.SteamId

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(258, "td");
        // The side is decided inline here, so a player with no side shows "—" in this table,
        // whereas tables that use Side() show "Nicht zugeordnet".
        __builder.AddContent(259, 
#nullable restore
#line 174 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           player.Side == TeamSide.CounterTerrorists ? "CT" : player.Side == TeamSide.Terrorists ? "T" : "—"

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(260, "td");
        // Money, equipment value and armor go through Value, so an unknown int shows "—" rather
        // than 0.
        __builder.AddContent(261, 
#nullable restore
#line 175 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           Value(player.Money)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(262, "td");
        __builder.AddContent(263, 
#nullable restore
#line 176 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           Value(player.EquipmentValue)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(264, "td");
        __builder.AddContent(265, 
#nullable restore
#line 177 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           Value(player.Armor)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(266, "td");
        // Flag turns a nullable bool into Ja, Nein or "—"; helmet and defuse kit share this
        // three-way display.
        __builder.AddContent(267, 
#nullable restore
#line 178 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           Flag(player.Helmet)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(268, "td");
        __builder.AddContent(269, 
#nullable restore
#line 179 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           Flag(player.DefuseKit)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(270, "td");
        // The pattern { } weapons binds only a non-null list; each weapon is rendered by
        // WeaponLabel and the results are joined with commas.
        __builder.AddContent(271, 
#nullable restore
#line 180 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           player.Weapons is { } weapons ? string.Join(", ", weapons.Select(WeaponLabel)) : "—"

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 181 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                    }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 183 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
        // Team totals are computed for CT and T only, so players whose Side is neither are left
        // out of both lines.
        foreach (var side in new[] { TeamSide.CounterTerrorists, TeamSide.Terrorists })
        {
            // ToArray materializes the players once, because Sum walks the array twice: once to
            // check for nulls and once to add.
            var players = chosen.Game.Players.Where(p => p.Side == side).ToArray();

#line default
#line hidden
#nullable disable
        __builder.OpenElement(272, "p");
        __builder.AddContent(273, 
#nullable restore
#line 186 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
               side == TeamSide.CounterTerrorists ? "CT" : "T"

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(274, " · ");
        __builder.AddContent(275, DORVIDEX.Localization.UiText.T("Geld"));
        __builder.AddContent(276, " ");
        // Sum gives "—" if the side has no players or if any player lacks the field, so a team
        // total is never a partial sum.
        __builder.AddContent(277, 
#nullable restore
#line 186 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                  Sum(players, p => p.Money)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(278, " · ");
        __builder.AddContent(279, DORVIDEX.Localization.UiText.T("Ausrüstungswert"));
        __builder.AddContent(280, " ");
        __builder.AddContent(281, 
#nullable restore
#line 186 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                       Sum(players, p => p.EquipmentValue)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
#nullable restore
#line 187 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
        }

#line default
#line hidden
#nullable disable
        __builder.OpenElement(282, "p");
        __builder.AddAttribute(283, "class", "support");
        __builder.AddContent(284, DORVIDEX.Localization.UiText.T("Teamsummen beziehen sich auf die gelieferten Spieler; fehlende Einzelwerte ergeben keinen Teilbetrag."));
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 190 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
            // The round evaluation is matched by round number alone, ignoring the checkpoint's
            // attempt, and the first analyzed round with that number is used.
            var analyzedRound = analysis.Rounds.FirstOrDefault(r => r.Number == chosen.Round);
            // If the analysis has no entry for that round, the evaluation and the economy section
            // after it are skipped, while the equipment table above still shows.
            if (analyzedRound is not null)
            {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(285, "section");
        __builder.AddAttribute(286, "class", "editor-group");
        __builder.OpenElement(287, "h2");
        __builder.AddContent(288, DORVIDEX.Localization.UiText.T("Rundenauswertung"));
        __builder.AddMarkupContent(289, " · ");
        __builder.AddContent(290, DORVIDEX.Localization.UiText.F("Runde {0}", new object[]{
#nullable restore
#line 193 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                    analyzedRound.Number
#line default
#line hidden
#nullable disable
        }));
        __builder.CloseElement();
        __builder.AddMarkupContent(291, "\r\n            ");
        __builder.OpenElement(292, "p");
        __builder.AddAttribute(293, "class", "support");
        __builder.AddContent(294, DORVIDEX.Localization.UiText.T("Letzter Freeze-Zustand"));
        __builder.AddMarkupContent(295, " · ");
        // A missing buy-phase or round-end receive time shows "—" instead of a time.
        __builder.AddContent(296, 
#nullable restore
#line 195 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                              analyzedRound.BuyReceivedAt?.ToLocalTime().ToString("T", UiText.Culture) ?? "—"

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(297, " · ");
        __builder.AddContent(298, DORVIDEX.Localization.UiText.T("Rundenende"));
        __builder.AddMarkupContent(299, " · ");
        __builder.AddContent(300, 
#nullable restore
#line 195 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                  analyzedRound.EndReceivedAt?.ToLocalTime().ToString("T", UiText.Culture) ?? "—"

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.AddMarkupContent(301, "\r\n            ");
        __builder.OpenElement(302, "p");
        __builder.AddAttribute(303, "class", "support");
        __builder.AddContent(304, DORVIDEX.Localization.UiText.T("Buy-Klassen nach dem letzten empfangenen Freeze-Zustand: Eco unter 2.000, Teilbuy ab 2.000, Full Buy ab 4.000 Ausrüstungswert. Gemischt bezeichnet unterschiedliche Spielerklassen; die Kaufabsicht ist unbekannt."));
        __builder.CloseElement();
        __builder.AddMarkupContent(305, "\r\n            ");
        __builder.OpenElement(306, "div");
        __builder.AddAttribute(307, "class", "recording-table-scroll");
        __builder.AddAttribute(308, "tabindex", "0");
        __builder.OpenElement(309, "table");
        __builder.AddAttribute(310, "class", "recording-table");
        __builder.OpenElement(311, "thead");
        __builder.OpenElement(312, "tr");
        __builder.OpenElement(313, "th");
        __builder.AddContent(314, DORVIDEX.Localization.UiText.T("Spieler"));
        __builder.CloseElement();
        __builder.OpenElement(315, "th");
        __builder.AddContent(316, DORVIDEX.Localization.UiText.T("Teamseite"));
        __builder.CloseElement();
        __builder.OpenElement(317, "th");
        __builder.AddContent(318, DORVIDEX.Localization.UiText.T("Buy-Klasse"));
        __builder.CloseElement();
        __builder.OpenElement(319, "th");
        __builder.AddContent(320, DORVIDEX.Localization.UiText.T("Ausrüstung im Freeze"));
        __builder.CloseElement();
        __builder.OpenElement(321, "th");
        __builder.AddContent(322, DORVIDEX.Localization.UiText.T("Erfasste Kills"));
        __builder.CloseElement();
        __builder.OpenElement(323, "th");
        __builder.AddContent(324, DORVIDEX.Localization.UiText.T("Überlebt"));
        __builder.CloseElement();
        __builder.OpenElement(325, "th");
        __builder.AddContent(326, DORVIDEX.Localization.UiText.T("Geretteter Ausrüstungswert"));
        __builder.CloseElement();
        __builder.OpenElement(327, "th");
        __builder.AddContent(328, DORVIDEX.Localization.UiText.T("Waffen am Rundenende"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(329, "tbody");
#nullable restore
#line 223 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                     // Per-player evaluation of the matched round: buy class, equipment during
                     // freeze time, kills, survival, and saved equipment.
                     foreach (var player in analyzedRound.Players)
                    {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(330, "tr");
        __builder.OpenElement(331, "th");
        __builder.AddAttribute(332, "scope", "row");
        __builder.AddContent(333, 
#nullable restore
#line 227 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                         player.Name ?? player.SteamId

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(334, "td");
        __builder.AddContent(335, 
#nullable restore
#line 228 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           Side(player.Side)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(336, "td");
        // BuyLabel maps the buy class enum to a label; any value it does not list shows
        // "Unbekannt".
        __builder.AddContent(337, 
#nullable restore
#line 229 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           BuyLabel(player.BuyClass)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(338, "td");
        __builder.AddContent(339, 
#nullable restore
#line 230 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           Value(player.BuyEquipmentValue)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(340, "td");
        __builder.AddContent(341, 
#nullable restore
#line 231 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           Value(player.Kills)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(342, "td");
        // A null Survived value shows "—", which keeps an unknown survival state separate from a
        // confirmed death.
        __builder.AddContent(343, 
#nullable restore
#line 232 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           Flag(player.Survived)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(344, "td");
        __builder.AddContent(345, 
#nullable restore
#line 233 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           Value(player.SavedEquipmentValue)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        // The pattern variable is named weapons again; that is allowed because the scope of this
        // lambda-free expression is limited to this cell.
        __builder.OpenElement(346, "td");
        __builder.AddContent(347, 
#nullable restore
#line 234 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                           player.SavedWeapons is { } weapons ? string.Join(", ", weapons.Select(WeaponLabel)) : "—"

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 235 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                    }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 237 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                 // One summary line per team entry from the analyzed round, in the order the
                 // analysis returns them.
                 foreach (var team in analyzedRound.Teams)
                {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(348, "p");
        __builder.AddContent(349, 
#nullable restore
#line 239 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                          Side(team.Side)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(350, " · ");
        __builder.AddContent(351, 
#nullable restore
#line 239 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                       BuyLabel(team.BuyClass)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(352, " · ");
        __builder.AddContent(353, DORVIDEX.Localization.UiText.T("Spieler im Freeze"));
        __builder.AddContent(354, " ");
        // BuyPlayers and EndPlayers are boxed to object so AddContent takes the object overload
        // and prints the number without any formatting.
        __builder.AddContent(355, 
#nullable restore
#line 239 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                                (object)team.BuyPlayers

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(356, " · ");
        __builder.AddContent(357, DORVIDEX.Localization.UiText.T("Geld"));
        __builder.AddContent(358, " ");
        __builder.AddContent(359, 
#nullable restore
#line 239 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                  Total(team.Money)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(360, " · ");
        __builder.AddContent(361, DORVIDEX.Localization.UiText.T("Ausrüstungswert"));
        __builder.AddContent(362, " ");
        __builder.AddContent(363, 
#nullable restore
#line 239 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                                                       Total(team.EquipmentValue)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(364, " · ");
        __builder.AddContent(365, DORVIDEX.Localization.UiText.T("Spieler am Rundenende"));
        __builder.AddContent(366, " ");
        __builder.AddContent(367, 
#nullable restore
#line 239 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                                                                                      (object)team.EndPlayers

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(368, " · ");
        __builder.AddContent(369, DORVIDEX.Localization.UiText.T("Überlebende"));
        __builder.AddContent(370, " ");
        // Survivors goes through Value, so an unknown count shows "—" while a confirmed zero shows
        // "0".
        __builder.AddContent(371, 
#nullable restore
#line 239 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                                                                                                                        Value(team.Survivors)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(372, " · ");
        __builder.AddContent(373, DORVIDEX.Localization.UiText.T("Geretteter Ausrüstungswert"));
        __builder.AddContent(374, " ");
        __builder.AddContent(375, 
#nullable restore
#line 239 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                                                                                                                                   Total(team.SavedEquipmentValue)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
#nullable restore
#line 240 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                }

#line default
#line hidden
#nullable disable
        __builder.OpenElement(376, "p");
        __builder.AddAttribute(377, "class", "support");
        __builder.AddContent(378, DORVIDEX.Localization.UiText.T("Gerettete Ausrüstung ist die empfangene Ausrüstung lebender Spieler am Rundenende. Ein späteres Weitertragen wird damit nicht bestätigt; ohne Endzustand bleibt der Wert unbekannt."));
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 243 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                // The economy round is matched by round number alone, in the same way as the
                // analyzed round, and is nested inside that branch, so it shows only when both
                // exist.
                var economyRound = economy.Rounds.FirstOrDefault(r => r.Number == chosen.Round);
                if (economyRound is not null)
                {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(379, "section");
        __builder.AddAttribute(380, "class", "editor-group");
        __builder.OpenElement(381, "h2");
        __builder.AddContent(382, DORVIDEX.Localization.UiText.T("Käufe und übernommene Waffen"));
        __builder.CloseElement();
#nullable restore
#line 246 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                    // A null Source only adds an explanatory note; the tables below are still
                    // rendered with whatever the economy round holds.
                    if (economyRound.Source is null)
                    {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(383, "p");
        __builder.AddAttribute(384, "class", "support");
        __builder.AddContent(385, DORVIDEX.Localization.UiText.T("Für Kaufereignisse wird die aktuelle HLAE-Verbindung benötigt."));
        __builder.CloseElement();
#nullable restore
#line 248 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                    }

#line default
#line hidden
#nullable disable
        __builder.OpenElement(386, "p");
        __builder.AddAttribute(387, "class", "support");
        __builder.AddContent(388, DORVIDEX.Localization.UiText.T("Gezählt werden empfangene Kaufereignisse, nicht sämtliche tatsächlichen Käufe. Kaufpreise und vollständige Ereignisabdeckung sind unbekannt. Aufnahmen und Inventarentfernungen beweisen keinen Kauf oder Rückgabegrund."));
        __builder.CloseElement();
#nullable restore
#line 251 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                    // Warns that event reception for this round was not continuous, which means
                    // the counts below may be low.
                    if (economyRound.HasGap)
                    {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(389, "p");
        __builder.AddAttribute(390, "class", "support");
        __builder.AddContent(391, DORVIDEX.Localization.UiText.T("Für diese Runde fehlt ein lückenloser Economy-Ereignisempfang."));
        __builder.CloseElement();
#nullable restore
#line 253 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                    }

#line default
#line hidden
#nullable disable
        __builder.OpenElement(392, "div");
        __builder.AddAttribute(393, "class", "recording-table-scroll");
        __builder.AddAttribute(394, "tabindex", "0");
        __builder.OpenElement(395, "table");
        __builder.AddAttribute(396, "class", "recording-table");
        __builder.OpenElement(397, "thead");
        __builder.OpenElement(398, "tr");
        __builder.OpenElement(399, "th");
        __builder.AddContent(400, DORVIDEX.Localization.UiText.T("Spieler"));
        __builder.CloseElement();
        __builder.OpenElement(401, "th");
        __builder.AddContent(402, DORVIDEX.Localization.UiText.T("Beobachtete Käufe"));
        __builder.CloseElement();
        __builder.OpenElement(403, "th");
        __builder.AddContent(404, DORVIDEX.Localization.UiText.T("Aufnahmen"));
        __builder.CloseElement();
        __builder.OpenElement(405, "th");
        __builder.AddContent(406, DORVIDEX.Localization.UiText.T("Inventarentfernungen"));
        __builder.CloseElement();
        __builder.OpenElement(407, "th");
        __builder.AddContent(408, DORVIDEX.Localization.UiText.T("Beobachteter Geldrückgang"));
        __builder.CloseElement();
        __builder.OpenElement(409, "th");
        __builder.AddContent(410, DORVIDEX.Localization.UiText.T("Beobachteter Geldanstieg"));
        __builder.CloseElement();
        __builder.OpenElement(411, "th");
        __builder.AddContent(412, DORVIDEX.Localization.UiText.T("Rückerstattungshinweis"));
        __builder.CloseElement();
        __builder.OpenElement(413, "th");
        __builder.AddContent(414, DORVIDEX.Localization.UiText.T("Waffen aus der Vorrunde"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(415, "tbody");
#nullable restore
#line 280 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                         // Per-player economy counters of the matched round; missing counters show
                         // "—" and missing cash sums show "—" through Total.
                         foreach (var player in economyRound.Players)
                        {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(416, "tr");
        __builder.OpenElement(417, "th");
        __builder.AddAttribute(418, "scope", "row");
        __builder.AddContent(419, 
#nullable restore
#line 284 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                             player.Name ?? player.SteamId

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(420, "td");
        __builder.AddContent(421, 
#nullable restore
#line 285 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                               Value(player.ObservedPurchases)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(422, "td");
        __builder.AddContent(423, 
#nullable restore
#line 286 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                               Value(player.ObservedPickups)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(424, "td");
        __builder.AddContent(425, 
#nullable restore
#line 287 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                               Value(player.ObservedRemovals)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(426, "td");
        __builder.AddContent(427, 
#nullable restore
#line 288 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                               Total(player.ObservedCashDecrease)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(428, "td");
        __builder.AddContent(429, 
#nullable restore
#line 289 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                               Total(player.ObservedCashIncrease)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(430, "td");
        // Only the Derived value is shown as a possible refund; every other value, including
        // Confirmed, shows "Unbekannt".
        __builder.AddContent(431, 
#nullable restore
#line 290 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                               player.RefundEvidence == HudEvidence.Derived ? DORVIDEX.Localization.UiText.T("Möglich · abgeleitet") : DORVIDEX.Localization.UiText.T("Unbekannt")

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(432, "td");
        // Carried weapons are shown by item name with the "weapon_" prefix stripped by ordinal
        // match, followed by their evidence label, for example "weapon_ak47" with Derived evidence
        // becomes "ak47 · Abgeleitet".
        __builder.AddContent(433, 
#nullable restore
#line 291 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                               player.CarriedWeapons.IsEmpty ? "—" : string.Join(", ", player.CarriedWeapons.Select(w => w.Item.Replace("weapon_", "", StringComparison.Ordinal) + " · " + Evidence(w.Evidence)))

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 293 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                        }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(434, "\r\n                ");
        __builder.OpenElement(435, "p");
        __builder.AddAttribute(436, "class", "support");
        __builder.AddContent(437, DORVIDEX.Localization.UiText.T("Die Tabelle zeigt Netto-Geldänderungen. Zusätzlich beobachtete Geldbewegungen in der Freeze-Phase:"));
        __builder.CloseElement();
#nullable restore
#line 297 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                    // Only players with a CashFlow record get a freeze-time cash line, so a player
                    // without one is silently omitted here.
                    foreach (var player in economyRound.Players.Where(p => p.CashFlow is not null))
                    {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(438, "p");
        __builder.AddContent(439, 
#nullable restore
#line 299 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                          player.Name ?? player.SteamId

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(440, " · ");
        __builder.AddContent(441, DORVIDEX.Localization.UiText.T("Beobachteter Geldrückgang"));
        __builder.AddContent(442, " ");
        // The null-forgiving operators rely on the Where filter above; CashFlow is read again for
        // each field.
        __builder.AddContent(443, 
#nullable restore
#line 299 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                            Total(player.CashFlow!.Decrease)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(444, " · ");
        __builder.AddContent(445, DORVIDEX.Localization.UiText.T("Beobachteter Geldanstieg"));
        __builder.AddContent(446, " ");
        __builder.AddContent(447, 
#nullable restore
#line 299 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                                Total(player.CashFlow!.Increase)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(448, " · ");
        __builder.AddContent(449, DORVIDEX.Localization.UiText.T("Teilabdeckung"));
        __builder.AddContent(450, " ");
        // Partial coverage is printed as Ja or Nein from the CashFlow gap flag.
        __builder.AddContent(451, 
#nullable restore
#line 299 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                                                                              player.CashFlow!.HasGap ? DORVIDEX.Localization.UiText.T("Ja") : DORVIDEX.Localization.UiText.T("Nein")

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
#nullable restore
#line 300 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                    }

#line default
#line hidden
#nullable disable
        __builder.OpenElement(452, "p");
        __builder.AddAttribute(453, "class", "support");
        __builder.AddContent(454, DORVIDEX.Localization.UiText.T("Bestätigte Waffenkennungen belegen dieselbe beobachtete aktive Waffe in beiden Runden. Gleiche Inventarnamen ergeben nur abgeleitete Kandidaten. Vollständiges Inventar und durchgehender Besitz werden damit nicht bestätigt."));
        __builder.CloseElement();
#nullable restore
#line 302 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                     // One line per team assessment, showing the force-buy classification from
                     // Force, its evidence level, the player count and the observed money values.
                     foreach (var assessment in economyRound.Teams)
                    {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(455, "p");
        __builder.AddContent(456, 
#nullable restore
#line 304 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                              Side(assessment.Side)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(457, " · ");
        __builder.AddContent(458, 
#nullable restore
#line 304 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                             Force(assessment.Classification)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(459, " · ");
        __builder.AddContent(460, 
#nullable restore
#line 304 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                             Evidence(assessment.Evidence)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(461, " · ");
        __builder.AddContent(462, DORVIDEX.Localization.UiText.T("Spieler"));
        __builder.AddContent(463, " ");
        __builder.AddContent(464, 
#nullable restore
#line 304 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                                                (object)assessment.Players

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(465, " · ");
        __builder.AddContent(466, DORVIDEX.Localization.UiText.T("Erstes beobachtetes Geld"));
        __builder.AddContent(467, " ");
        __builder.AddContent(468, 
#nullable restore
#line 304 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                                                                               Total(assessment.FirstObservedMoney)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(469, " · ");
        __builder.AddContent(470, DORVIDEX.Localization.UiText.T("Letztes beobachtetes Geld"));
        __builder.AddContent(471, " ");
        __builder.AddContent(472, 
#nullable restore
#line 304 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                                                                                                                                               Total(assessment.LastObservedMoney)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(473, " · ");
        __builder.AddContent(474, DORVIDEX.Localization.UiText.T("Beobachteter Geldrückgang"));
        __builder.AddContent(475, " ");
        __builder.AddContent(476, 
#nullable restore
#line 304 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                                                                                                                                                                                                                                               Total(assessment.ObservedCashDecrease)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
#nullable restore
#line 305 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                    }

#line default
#line hidden
#nullable disable
        __builder.OpenElement(477, "p");
        __builder.AddAttribute(478, "class", "support");
        __builder.AddContent(479, DORVIDEX.Localization.UiText.T("Force Buy ist eine regelbasierte Einschätzung der beobachteten Spieler und keine bestätigte Kaufabsicht. Geldanstiege, fehlende Werte und Empfangslücken verhindern die Einstufung."));
        __builder.CloseElement();
        __builder.AddMarkupContent(480, "\r\n                ");
        __builder.OpenElement(481, "section");
        __builder.AddAttribute(482, "class", "form-section");
        __builder.OpenElement(483, "h3");
        __builder.AddContent(484, DORVIDEX.Localization.UiText.T("Empfangene Economy-Ereignisse"));
        __builder.CloseElement();
#nullable restore
#line 308 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                     // An empty event list replaces the event table with a single message.
                     if (economyRound.Events.IsEmpty)
                    {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(485, "p");
        __builder.AddContent(486, DORVIDEX.Localization.UiText.T("Keine Economy-Ereignisse für diese Runde gespeichert."));
        __builder.CloseElement();
#nullable restore
#line 310 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                    }
                    else
                    {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(487, "div");
        __builder.AddAttribute(488, "class", "recording-table-scroll");
        __builder.AddAttribute(489, "tabindex", "0");
        __builder.OpenElement(490, "table");
        __builder.AddAttribute(491, "class", "recording-table");
        __builder.OpenElement(492, "thead");
        __builder.OpenElement(493, "tr");
        __builder.OpenElement(494, "th");
        __builder.AddContent(495, DORVIDEX.Localization.UiText.T("Zeitpunkt"));
        __builder.CloseElement();
        __builder.OpenElement(496, "th");
        __builder.AddContent(497, DORVIDEX.Localization.UiText.T("Spieler"));
        __builder.CloseElement();
        __builder.OpenElement(498, "th");
        __builder.AddContent(499, DORVIDEX.Localization.UiText.T("Ereignis"));
        __builder.CloseElement();
        __builder.OpenElement(500, "th");
        __builder.AddContent(501, DORVIDEX.Localization.UiText.T("Gegenstand"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(502, "tbody");
#nullable restore
#line 338 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                 // Events are listed in the order the economy round stores them;
                                 // the view does not sort them.
                                 foreach (var item in economyRound.Events)
                                {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(503, "tr");
        __builder.OpenElement(504, "td");
        // Game time is shown with exactly three decimals in UiText.Culture, for example 12.5
        // seconds as 12.500.
        __builder.AddContent(505, 
#nullable restore
#line 340 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                            item.GameTimeSeconds.ToString("0.000", UiText.Culture)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(506, "td");
        // The player name is looked up in this round's economy players by SteamId, and the raw
        // SteamId is shown when no player matches or the name is null.
        __builder.AddContent(507, 
#nullable restore
#line 341 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                               economyRound.Players.FirstOrDefault(p => p.SteamId == item.SteamId)?.Name ?? item.SteamId

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(508, "td");
        __builder.AddContent(509, 
#nullable restore
#line 342 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                               Event(item.Kind)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.OpenElement(510, "td");
        // The item is shown unchanged, so unlike the carried-weapons cell it keeps any "weapon_"
        // prefix.
        __builder.AddContent(511, 
#nullable restore
#line 343 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                               item.Item

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 345 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 348 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                    }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 352 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                }
            }
        }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.AddMarkupContent(512, "\r\n");
        // Events panel; it only hosts MatchCombatView inside the same kind of hidden tabpanel.
        __builder.OpenElement(513, "section");
        __builder.AddAttribute(514, "id", "recording-events-panel");
        __builder.AddAttribute(515, "class", "recording-area");
        __builder.AddAttribute(516, "role", "tabpanel");
        __builder.AddAttribute(517, "tabindex", "0");
        __builder.AddAttribute(518, "aria-labelledby", "recording-events-tab");
        __builder.AddAttribute(519, "hidden", area != "events");
        __builder.OpenElement(520, "section");
        __builder.AddAttribute(521, "class", "editor-group");
        // Passes the analyzed rounds as the Rounds parameter; TypeCheck only enforces at compile
        // time that the value is an ImmutableArray of HudAnalyzedRound.
        __builder.OpenComponent<MatchCombatView>(522);
        __builder.AddComponentParameter(523, "Rounds", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Immutable.ImmutableArray<DORVIDEX.Live.Contracts.HudAnalyzedRound>>(
#nullable restore
#line 361 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                          analysis.Rounds

#line default
#line hidden
#nullable disable
        ));
        // Keying by recording id makes Blazor discard the child instance and create a new one when
        // another recording is shown, so no child state carries over between recordings.
        __builder.SetKey(
#nullable restore
#line 360 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                  Detail.Info.Id

#line default
#line hidden
#nullable disable
        );
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(524, "\r\n");
        // Coverage panel listing capture gaps and the status of each recorded round.
        __builder.OpenElement(525, "section");
        __builder.AddAttribute(526, "id", "recording-coverage-panel");
        __builder.AddAttribute(527, "class", "recording-area");
        __builder.AddAttribute(528, "role", "tabpanel");
        __builder.AddAttribute(529, "tabindex", "0");
        __builder.AddAttribute(530, "aria-labelledby", "recording-coverage-tab");
        __builder.AddAttribute(531, "hidden", area != "coverage");
        __builder.OpenElement(532, "section");
        __builder.AddAttribute(533, "class", "editor-group");
        __builder.OpenElement(534, "h2");
        __builder.AddContent(535, DORVIDEX.Localization.UiText.T("Rundenerfassung"));
        __builder.CloseElement();
#nullable restore
#line 367 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
         // The warning and the gap list appear only when at least one gap exists.
         if (Detail.Gaps.Count > 0)
        {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(536, "p");
        __builder.AddAttribute(537, "class", "status-warning");
        __builder.AddContent(538, DORVIDEX.Localization.UiText.T("Diese Aufzeichnung enthält nicht erfasste Abschnitte."));
        __builder.CloseElement();
        __builder.OpenElement(539, "ul");
#nullable restore
#line 370 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                foreach (var gap in Detail.Gaps)
                {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(540, "li");
        // Each gap shows its local time in the "T" pattern, followed by the reason from GapLabel.
        __builder.AddContent(541, 
#nullable restore
#line 372 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                          gap.At.ToLocalTime().ToString("T", UiText.Culture)

#line default
#line hidden
#nullable disable
        );
        __builder.AddMarkupContent(542, " · ");
        __builder.AddContent(543, 
#nullable restore
#line 372 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                  GapLabel(gap.Reason)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
#nullable restore
#line 373 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
#nullable restore
#line 375 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
        }

#line default
#line hidden
#nullable disable
        __builder.OpenElement(544, "ul");
#nullable restore
#line 377 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
             // The list element is rendered even when there are no rounds; the message below then
             // explains the empty list.
             foreach (var round in Detail.Rounds)
            {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(545, "li");
        __builder.AddContent(546, DORVIDEX.Localization.UiText.F("Runde {0}", new object[]{
#nullable restore
#line 379 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                round.Number
#line default
#line hidden
#nullable disable
        }));
        __builder.AddMarkupContent(547, " · ");
        __builder.AddContent(548, 
#nullable restore
#line 379 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
                                                                                RoundLabel(round)

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
#nullable restore
#line 380 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
            }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
#nullable restore
#line 382 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
         // This reuses the "no completed rounds" text that the side statistics show, but here it
         // depends on Detail.Rounds rather than on analysis.Players.
         if (Detail.Rounds.Count == 0)
        {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(549, "p");
        __builder.AddAttribute(550, "class", "support");
        __builder.AddContent(551, DORVIDEX.Localization.UiText.T("Noch keine abgeschlossenen Runden für diese Auswertung erfasst."));
        __builder.CloseElement();
#nullable restore
#line 385 "D:\source\DORVIDEX\DORVIDEX.Maui\Components\MatchRecordingDetailView.razor"
        }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
}
        /// <summary>
        /// Chooses the round status label. An "ended" round counts as having a received end only if
        /// a "round-end" checkpoint exists with the same number and attempt; for example round 4
        /// attempt 2 needs a checkpoint 4/2/round-end. Any status other than the two listed,
        /// including null, shows "Unvollständig".
        /// </summary>
        string RoundLabel(RecordingRound round) => DORVIDEX.Localization.UiText.T(round.Status switch
        {
            "ended" when Detail.Checkpoints.Any(c => c.Round == round.Number && c.Attempt == round.Attempt && c.Kind == "round-end") => "Rundenende empfangen",
            "ended" => "Abgeschlossen · Endzustand nicht empfangen",
            "recording" => "Wird erfasst",
            _ => "Unvollständig"
        });
        /// <summary>
        /// Runs before the first render and again whenever the parent supplies parameters. It
        /// rebuilds both derived views each time, so they always reflect the current Detail.
        /// </summary>
        protected override void OnParametersSet()
        {
            // Both builders take the whole Detail; their results replace the fields the render
            // reads, so the render never sees views from an older Detail.
            analysis = MatchRecordingAnalysis.Build(Detail);
            economy = MatchEconomyAnalysis.Build(Detail);
            // The selection is reset only when a different recording arrives, so refreshing the
            // same recording keeps the checkpoint the user picked.
            if (recordingId != Detail.Info.Id)
            {
                recordingId = Detail.Info.Id;
                // Defaults to the last checkpoint in list order. With no checkpoints the key is
                // "", which selects the placeholder and hides the round details.
                checkpointKey = Detail.Checkpoints.LastOrDefault() is { } latest ? Key(latest) : "";
            }
        }

        /// <summary>
        /// Maps a nullable side to CT or T; null and any other value show the localized "Nicht
        /// zugeordnet".
        /// </summary>
        static string Side(TeamSide? side) => side switch
        {
            TeamSide.CounterTerrorists => "CT",
            TeamSide.Terrorists => "T",
            _ => DORVIDEX.Localization.UiText.T("Nicht zugeordnet")
        };

        /// <summary>
        /// Formats a nullable long with the N0 pattern of UiText.Culture, meaning group separators
        /// and no decimals, so 12345 becomes "12,345" in an English culture; null becomes "—".
        /// </summary>
        static string Total(long? value) => value?.ToString("N0", UiText.Culture) ?? "—";

        /// <summary>
        /// The covered count decides whether the value is meaningful: zero or a negative number of
        /// kill rounds shows "—", otherwise the value is printed even when it is 0.
        /// </summary>
        static string Count(int value, int covered) =>
            covered <= 0? "—" : value.ToString("N0", UiText.Culture);

        /// <summary>
        /// The mapped label is passed through UiText.T; unlisted buy classes fall through to
        /// "Unbekannt".
        /// </summary>
        static string BuyLabel(HudBuyClass value) => DORVIDEX.Localization.UiText.T(value switch
        {
            HudBuyClass.Eco => "Eco",
            HudBuyClass.Light => "Teilbuy",
            HudBuyClass.Full => "Full Buy",
            HudBuyClass.Mixed => "Gemischt",
            _ => "Unbekannt"
        });

        /// <summary>
        /// Evidence label used for carried weapons and team assessments; only Derived and Confirmed
        /// have their own text.
        /// </summary>
        static string Evidence(HudEvidence value) => DORVIDEX.Localization.UiText.T(value switch
        {
            HudEvidence.Derived => "Abgeleitet",
            HudEvidence.Confirmed => "Bestätigt",
            _ => "Unbekannt"
        });

        /// <summary>
        /// Force-buy label; anything other than the two listed classifications shows "Unbekannt".
        /// </summary>
        static string Force(HudForceBuyKind value) => DORVIDEX.Localization.UiText.T(value switch
        {
            HudForceBuyKind.ForceLikely => "Force Buy wahrscheinlich",
            HudForceBuyKind.NoForceSignal => "Kein Force-Buy-Signal",
            _ => "Unbekannt"
        });

        /// <summary>
        /// Economy event label; kinds other than purchase, pickup and removal show "Unbekannt".
        /// </summary>
        static string Event(HudEconomyEventKind value) => DORVIDEX.Localization.UiText.T(value switch
        {
            HudEconomyEventKind.Purchase => "Kauf",
            HudEconomyEventKind.Pickup => "Aufnahme",
            HudEconomyEventKind.Removal => "Inventarentfernung",
            _ => "Unbekannt"
        });

        /// <summary>
        /// Formats with exactly one decimal, so 21 becomes "21.0" and 0 becomes "0.0"; only null
        /// becomes "—".
        /// </summary>
        static string Number(double? value) => value?.ToString("0.0", UiText.Culture) ?? "—";

        /// <summary>
        /// Same N0 formatting as Total, but for int? values such as money, armor and counts.
        /// </summary>
        static string Value(int? value) => value?.ToString("N0", UiText.Culture) ?? "—";

        /// <summary>
        /// Three-way switch over bool?, so null never shows as Nein.
        /// </summary>
        static string Flag(bool? value) => value switch
        {
            true => DORVIDEX.Localization.UiText.T("Ja"),
            false => DORVIDEX.Localization.UiText.T("Nein"),
            _ => "—"
        };

        /// <summary>
        /// Builds a weapon display name from its Kind, falling back to the raw Name, and adds a
        /// count to grenade stacks.
        /// </summary>
        static string WeaponLabel(WeaponState weapon)
        {
            // With no known kind, "weapon_" is stripped from Name by ordinal comparison
            // ("weapon_deagle" becomes "deagle"), and a null name gives "—". Three kinds get fixed
            // spellings, and every other known kind prints its enum name.
            var name = weapon.Kind switch
            {
                null or WeaponKind.Unknown => weapon.Name?.Replace("weapon_", "", StringComparison.Ordinal) ?? "—",
                WeaponKind.Ak47 => "AK-47",
                WeaponKind.M4A1S => "M4A1-S",
                WeaponKind.UspS => "USP-S",
                { } kind => kind.ToString()
            };
            // Only grenades with more than one in the clip get a suffix, for example two
            // flashbangs give " ×2"; a clip of one, no clip value, or a non-grenade adds nothing.
            return name + (weapon.Type == WeaponCategory.Grenade && weapon.AmmoClip > 1
                ? $" ×{weapon.AmmoClip}"
                : "");
        }

        /// <summary>
        /// Key used both as the option value and for the lookup. Round 12, attempt 1, kind
        /// "round-end" gives "12/1/round-end"; checkpoints that match on all three parts share a
        /// key.
        /// </summary>
        static string Key(RecordingCheckpoint c) => $"{c.Round}/{c.Attempt}/{c.Kind}";

        /// <summary>
        /// Adds one nullable int field across a team's players for the CT and T summary lines.
        /// </summary>
        static string Sum(
            RecordingPlayer[] players,
            Func<RecordingPlayer, int?> field)
        {
            // All-or-nothing: an empty side or any player with a null field gives "—". For
            // example, money of 800, 1,050 and null gives "—" instead of 1,850.
            if (players.Length == 0 || !players.All(p => field(p) is not null)) return "—";
            // Each value is widened to long before adding, so five players with large values
            // cannot overflow int; the result is then formatted with N0.
            return players.Sum(p => (long)field(p)!.Value).ToString("N0", UiText.Culture);
        }

        /// <summary>
        /// Checkpoint kind label. Three kinds have their own text, and every other kind,
        /// "round-end" included, is labelled as round end.
        /// </summary>
        static string CheckpointLabel(string kind) => DORVIDEX.Localization.UiText.T(kind switch
        {
            "freeze-start" => "Erster Freeze-Zustand",
            "freeze-last" => "Letzter Freeze-Zustand",
            "live-start" => "Erster Live-Zustand",
            _ => "Rundenende"
        });

        /// <summary>
        /// Gap reason label. Four reasons have their own text, and any other reason string falls to
        /// the storage-overload text.
        /// </summary>
        static string GapLabel(string reason) => DORVIDEX.Localization.UiText.T(reason switch
        {
            "late-start" => "Später Erfassungsbeginn",
            "source-gap" => "Spieldatenempfang unterbrochen",
            "rounds-missing" => "Runden übersprungen",
            "app-restart" => "dorviDex wurde zwischenzeitlich beendet.",
            _ => "Speicherung überlastet"
        });
    }
