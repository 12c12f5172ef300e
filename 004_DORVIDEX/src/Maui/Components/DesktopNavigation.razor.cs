/*
 * Renders a collapsible desktop sidebar of grouped page buttons and a three-slide promo carousel,
 * and reports the chosen page number to the parent through the Selected callback. The static
 * Groups table drives the buttons and the toggle label, and Shortcut maps the same page numbers to
 * Alt key hints. A thread-pool timer created after the first render calls AdvancePromo through
 * InvokeAsync every ten seconds. Hover, focus, the pause button and the overlay page each stop
 * rotation via ResetPromoTimer, which every promo state change goes through. Dispose sets a flag
 * that the timer callback, AdvancePromo and ResetPromoTimer check, so no further ticks are
 * scheduled or rendered.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FocusEventArgs = Microsoft.AspNetCore.Components.Web.FocusEventArgs;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

public class DesktopNavigation : LocalizedComponent, IDisposable
{
    /// <summary>
    /// Page numbers are the values passed to Selected and compared against CurrentPage; they are
    /// shared with Shortcut, so a page missing there gets the fallback hint U, the same as
    /// AboutPage.
    /// </summary>
    private const int ConnectorPage = 0;
    private const int TeamsPage = 1;
    private const int MatchesPage = 2;
    private const int AboutPage = 3;
    private const int MapsPage = 4;
    private const int MappoolsPage = 5;
    private const int ObserverPage = 6;
    private const int HudsPage = 7;
    private const int LaunchPage = 8;
    private const int OverlayPage = 9;
    private const int ImportPage = 10;
    private const int CompetitionsPage = 11;
    private const int OrganizationPage = 12;
    private const int CameraSourcesPage = 13;

    /// <summary>
    /// Group and item order here is the on-screen order. Labels and group names are German source
    /// keys translated through UiText.T at render time; CurrentLabel takes the first matching item,
    /// so a page listed twice labels the toggle by its first entry.
    /// </summary>
    private static readonly NavigationGroup[] Groups =
    [
        new NavigationGroup("cast", "Cast",
        [
            new NavigationItem(OverlayPage, "Aktives Match", "adjustments-horizontal"),
            new NavigationItem(HudsPage, "HUDs", "stack"),
            new NavigationItem(ObserverPage, "Observer", "eye"),
            new NavigationItem(LaunchPage, "CS2 starten", "device-gamepad")
        ]),
        new NavigationGroup("library", "Bibliothek",
        [
            new NavigationItem(MatchesPage, "Matches", "trophy"),
            new NavigationItem(TeamsPage, "Teams & Spieler", "users"),
            new NavigationItem(MapsPage, "Maps", "map"),
            new NavigationItem(MappoolsPage, "Mappools", "stack"),
            new NavigationItem(CompetitionsPage, "Wettbewerbe", "trophy"),
            new NavigationItem(ImportPage, "Match importieren", "download")
        ]),
        new NavigationGroup("management", "Verwaltung",
        [
            new NavigationItem(ConnectorPage, "Verbindungen", "plug-connected"),
            new NavigationItem(CameraSourcesPage, "Kameraquellen", "adjustments-horizontal"),
            new NavigationItem(OrganizationPage, "Konto & Workspaces", "building"),
            new NavigationItem(AboutPage, "Über dorviDex", "info-circle")
        ])
    ];

    /// <summary>
    /// Only the toggle button opens the menu; Select closes it again after a page is chosen.
    /// </summary>
    private bool expanded;
    /// <summary>
    /// Used as both the first delay and the repeat period in ResetPromoTimer.
    /// </summary>
    private const int PromoIntervalMilliseconds = 10000;
    /// <summary>
    /// Must match the number of BuildPromo and BuildPromoDot calls: AdvancePromo wraps with it and
    /// SelectPromo rejects indexes outside 0 to PromoCount - 1.
    /// </summary>
    private const int PromoCount = 3;
    private int promoIndex;
    private bool promoHover;
    private bool promoFocus;
    private bool promoStopped;
    /// <summary>
    /// Volatile because the timer callback reads it on a thread-pool thread while Dispose writes it
    /// on another.
    /// </summary>
    private volatile bool disposed;
    /// <summary>
    /// Null until the first render; created stopped, then armed by ResetPromoTimer.
    /// </summary>
    private System.Threading.Timer? promoTimer;
    /// <summary>
    /// Remembers whether the last parameters pointed at the overlay page, so OnParametersSet reacts
    /// only when that changes; the initial false matches a non-overlay page.
    /// </summary>
    private bool promoHidden;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so diffing can match elements across
        // renders; the loops below reuse 16 to 33 for every group and item, since a sequence
        // identifies a code position rather than an instance.
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "navigation-toggle");
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "aria-expanded", expanded ? "true" : "false");
        builder.AddAttribute(4, "aria-controls", "desktop-navigation");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
        builder.OpenComponent<DorvidexIcon>(6);
        builder.AddComponentParameter(7, "Name", expanded ? "chevron-up" : "chevron-down");
        builder.CloseComponent();
        builder.AddContent(8, UiText.T("Menü ·"));
        builder.AddContent(9, " ");
        builder.AddContent(10, CurrentLabel);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n");

        builder.OpenElement(12, "nav");
        builder.AddAttribute(13, "id", "desktop-navigation");
        builder.AddAttribute(14, "class", "desktop-navigation " + (expanded ? "is-expanded" : ""));
        builder.AddAttribute(15, "aria-label", UiText.T("Hauptnavigation"));

        foreach (var group in Groups)
        {
            var headingId = "desktop-navigation-" + group.Key + "-heading";
            builder.OpenElement(16, "section");
            builder.AddAttribute(17, "class", "nav-group navigation-sections");
            builder.AddAttribute(18, "aria-labelledby", headingId);
            builder.OpenElement(19, "h2");
            builder.AddAttribute(20, "class", "nav-heading");
            builder.AddAttribute(21, "id", headingId);
            builder.AddContent(22, UiText.T(group.Name));
            builder.CloseElement();

            foreach (var item in group.Items)
            {
                // If CurrentPage matches no item, no button is marked and the toggle falls back to
                // Navigation.
                var isCurrent = CurrentPage == item.Page;
                var label = UiText.T(item.Label);
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "type", "button");
                builder.AddAttribute(25, "class", isCurrent ? "active" : "");
                // A null value makes Blazor omit the attribute, so aria-current appears only on
                // the current page's button.
                builder.AddAttribute(26, "aria-current", isCurrent ? "page" : null);
                builder.AddAttribute(27, "aria-keyshortcuts", "Alt+" + Shortcut(item.Page));
                builder.AddAttribute(28, "title", label + " · Alt+" + Shortcut(item.Page));
                // The lambda captures the foreach variable, which is fresh per iteration, so each
                // button selects its own page.
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(item.Page)));
                builder.OpenComponent<DorvidexIcon>(30);
                builder.AddComponentParameter(31, "Name", item.Icon);
                builder.CloseComponent();
                builder.OpenElement(32, "span");
                builder.AddContent(33, label);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The carousel is left out entirely on the overlay page; OnParametersSet stops the timer
        // there as well.
        if (CurrentPage != OverlayPage)
        {
            builder.OpenElement(34, "section");
            builder.AddAttribute(35, "class", "navigation-promo-carousel");
            builder.AddAttribute(36, "aria-label", UiText.T("Tipps und Community"));
            builder.AddAttribute(37, "aria-roledescription", UiText.T("Karussell"));
            // Hover and focus pause rotation independently; both must clear before the timer is
            // rearmed.
            builder.AddAttribute(38, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPromoHover(true)));
            builder.AddAttribute(39, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPromoHover(false)));
            builder.AddAttribute(40, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, () => SetPromoFocus(true)));
            builder.AddAttribute(41, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, () => SetPromoFocus(false)));

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "navigation-promo-stage");
            // The index ties each slide to promoIndex; BuildPromo opens a region at the given
            // sequence so its inner numbers can restart at 0 without clashing with the outer ones.
            BuildPromo(builder, 44, 0, "navigation-promo ",
                "https://www.broadcast-studio.example/docs/stream-deck",
                "Stream Deck: Anleitung im Browser öffnen", "Stream Deck", "Offizielles dorviDex-Plugin");
            builder.AddMarkupContent(45, "\r\n");
            BuildPromo(builder, 46, 1, "navigation-promo navigation-promo-discord ",
                "https://www.broadcast-studio.example/discord",
                "Discord: Community im Browser öffnen", "Discord", "Deine dorviDex-Community");
            builder.AddMarkupContent(47, "\r\n");
            BuildPromo(builder, 48, 2, "navigation-promo navigation-promo-remote ",
                "https://www.broadcast-studio.example/remote",
                "dorviDex Remote: App im Browser ansehen", "dorviDex Remote", "iOS und Android App");
            builder.CloseElement();
            builder.AddMarkupContent(49, "\r\n");

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "navigation-promo-controls");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "navigation-promo-dots");
            builder.AddAttribute(54, "role", "group");
            builder.AddAttribute(55, "aria-label", UiText.T("Banner auswählen"));
            BuildPromoDot(builder, 56, 0, "Stream Deck");
            builder.AddMarkupContent(57, "\r\n");
            BuildPromoDot(builder, 58, 1, "Discord");
            builder.AddMarkupContent(59, "\r\n");
            BuildPromoDot(builder, 60, 2, "dorviDex Remote");
            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n");

            // The label names the action the button will take, so it offers resuming while
            // rotation is stopped.
            var pauseLabel = promoStopped
                ? UiText.T("Automatischen Wechsel fortsetzen")
                : UiText.T("Automatischen Wechsel pausieren");
            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "type", "button");
            builder.AddAttribute(64, "class", "navigation-promo-pause");
            builder.AddAttribute(65, "aria-label", pauseLabel);
            builder.AddAttribute(66, "title", pauseLabel);
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePromoPlayback));
            if (promoStopped)
            {
                builder.OpenComponent<DorvidexIcon>(68);
                builder.AddComponentParameter(69, "Name", "player-play");
                builder.CloseComponent();
            }
            else
            {
                builder.AddMarkupContent(70, "<span class=\"navigation-promo-pause-mark\" aria-hidden=\"true\"></span>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Only the slide whose index equals promoIndex is exposed to assistive tech and keyboard; the
    /// rest get aria-hidden, inert and tabindex -1. className must end with a space because
    /// is-active is appended directly.
    /// </summary>
    private void BuildPromo(RenderTreeBuilder builder, int sequence, int index, string className,
        string href, string ariaLabel, string title, string description)
    {
        var active = promoIndex == index;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", className + (active ? "is-active" : ""));
        builder.AddAttribute(2, "href", href);
        builder.AddAttribute(3, "target", "_blank");
        builder.AddAttribute(4, "rel", "noopener noreferrer");
        builder.AddAttribute(5, "aria-label", UiText.T(ariaLabel));
        builder.AddAttribute(6, "aria-hidden", active ? "false" : "true");
        // Null drops the attribute on the active slide; an empty string renders a bare inert on
        // the others.
        builder.AddAttribute(7, "inert", active ? null : "");
        builder.AddAttribute(8, "tabindex", active ? 0 : -1);
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "navigation-promo-title");
        builder.AddMarkupContent(11, "<strong>" + title + "</strong>");
        builder.OpenComponent<DorvidexIcon>(12);
        builder.AddComponentParameter(13, "Name", "external-link");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "navigation-promo-description");
        builder.AddContent(17, UiText.T(description));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// aria-pressed marks the dot of the shown slide; clicking selects that slide and restarts the
    /// ten-second countdown.
    /// </summary>
    private void BuildPromoDot(RenderTreeBuilder builder, int sequence, int index, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "navigation-promo-dot");
        builder.AddAttribute(3, "aria-label", label);
        builder.AddAttribute(4, "aria-pressed", promoIndex == index ? "true" : "false");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPromo(index)));
        builder.AddMarkupContent(6, "<span></span>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Reacts only when CurrentPage moves into or out of the overlay page. Entering it clears hover
    /// and focus because the carousel element that would raise mouseleave or focusout is removed;
    /// otherwise rotation would stay paused after returning.
    /// </summary>
    protected override void OnParametersSet()
    {
        bool hidden = CurrentPage == OverlayPage;
        if (promoHidden == hidden)
        {
            return;
        }

        promoHidden = hidden;
        if (hidden)
        {
            promoHover = false;
            promoFocus = false;
        }

        // Before the first render promoTimer is still null, so this does nothing and OnAfterRender
        // arms the timer instead.
        ResetPromoTimer();
    }

    /// <summary>
    /// The timer is built once, after the first render; its callback moves AdvancePromo onto the
    /// renderer's context with InvokeAsync and discards the returned task.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender && !disposed)
        {
            promoTimer = new System.Threading.Timer(
                _ => { if (!disposed) _ = InvokeAsync(AdvancePromo); },
                null,
                System.Threading.Timeout.Infinite,
                System.Threading.Timeout.Infinite);
            ResetPromoTimer();
        }
    }

    /// <summary>
    /// Skips while any pause condition holds, since a tick already queued can arrive after
    /// ResetPromoTimer stopped the timer. Example: promoIndex 2 gives (2 + 1) % 3 = 0, wrapping to
    /// the first slide. StateHasChanged is needed because a timer tick is not a UI event.
    /// </summary>
    private void AdvancePromo()
    {
        if (disposed || CurrentPage == OverlayPage ||
            promoHover || promoFocus || promoStopped)
        {
            return;
        }

        promoIndex = (promoIndex + 1) % PromoCount;
        StateHasChanged();
    }

    /// <summary>
    /// Runs from a click EventCallback, which rerenders after the handler, so no explicit
    /// StateHasChanged is needed.
    /// </summary>
    private void SelectPromo(int index)
    {
        if (disposed || index < 0 || index >= PromoCount)
        {
            return;
        }

        promoIndex = index;
        ResetPromoTimer();
    }

    /// <summary>
    /// Each setter reschedules the timer, so after the pointer leaves or focus moves a full
    /// interval passes before the next slide.
    /// </summary>
    private void SetPromoHover(bool value) { promoHover = value; ResetPromoTimer(); }
    private void SetPromoFocus(bool value) { promoFocus = value; ResetPromoTimer(); }
    private void TogglePromoPlayback() { promoStopped = !promoStopped; ResetPromoTimer(); }

    /// <summary>
    /// Restarts the countdown from zero: any pause condition sets due time and period to Infinite,
    /// stopping the timer; otherwise the next tick is ten seconds away and repeats every ten
    /// seconds.
    /// </summary>
    private void ResetPromoTimer()
    {
        if (disposed)
        {
            return;
        }

        var due = CurrentPage == OverlayPage || promoHover || promoFocus || promoStopped
            ? System.Threading.Timeout.Infinite
            : PromoIntervalMilliseconds;
        promoTimer?.Change(due, due);
    }

    /// <summary>
    /// The flag is set before the timer is disposed, so a callback racing with disposal sees it and
    /// skips InvokeAsync.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        promoTimer?.Dispose();
    }

    /// <summary>
    /// Hints shown in aria-keyshortcuts and the button title; the keys themselves are not handled
    /// here. The default U covers AboutPage and any unlisted page.
    /// </summary>
    private static string Shortcut(int page) => page switch
    {
        OverlayPage => "1",
        HudsPage => "2",
        ObserverPage => "3",
        LaunchPage => "4",
        MatchesPage => "5",
        TeamsPage => "6",
        MapsPage => "7",
        MappoolsPage => "8",
        CompetitionsPage => "9",
        ConnectorPage => "0",
        ImportPage => "I",
        OrganizationPage => "K",
        CameraSourcesPage => "Q",
        _ => "U"
    };

    [Parameter]
    public int CurrentPage { get; set; }

    [Parameter]
    public EventCallback<int> Selected { get; set; }

    /// <summary>
    /// For example page 4 yields the translated Maps; a page no item lists falls back to the
    /// translated Navigation.
    /// </summary>
    private string CurrentLabel => UiText.T(Groups
        .SelectMany(group => group.Items)
        .FirstOrDefault(item => item.Page == CurrentPage)?.Label ?? "Navigation");

    private void ToggleMenu()
    {
        expanded = !expanded;
    }

    /// <summary>
    /// expanded is cleared before the parent is notified, so the rerender after the click shows the
    /// menu closed.
    /// </summary>
    private async Task Select(int page)
    {
        expanded = false;
        await Selected.InvokeAsync(page);
    }

    private sealed record NavigationItem(int Page, string Label, string Icon);
    private sealed record NavigationGroup(string Key, string Name, NavigationItem[] Items);
}
