/*
 * Renders one player's row in the cloud-playercam roster. Each render reads fresh state from the
 * Management session and from the RosterSources snapshot, or a snapshot read here when none is
 * passed, and derives all flags before emitting any markup. Each render shows the player's name, a
 * single status note, a per-match source dropdown, action buttons and, when needed, an inline
 * revocation confirmation. A dropdown change goes through ChooseSource to
 * Management.SelectSourceAsync, and the buttons call Management directly. Revoking takes two
 * steps: RequestRevoke records a pending revocation, and the row then shows a confirmation that
 * calls ConfirmRevokeAsync or CancelRevoke.
 */
using Microsoft.AspNetCore.Components;
using DORVIDEX.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;

namespace DORVIDEX.Maui.Components;

/// <summary>One player row of the cloud-playercam roster: the per-match camera
/// source (player preset, device, browser camera or none), the link actions and
/// the revocation confirmation.</summary>
public class PlayercamRosterRow : DORVIDEX.Localization.LocalizedComponent
{
    /// <summary>
    /// Fixes the order of the dropdown's option groups. Choices whose Kind is not one of these
    /// three are never listed as options; only the fixed preset, browser and none entries sit
    /// outside the groups. Headings go through UiText.T at render time.
    /// </summary>
    private static readonly (string Kind, string Heading)[] Groups =
    {
        ("usb", "USB-Kameras"),
        ("ndi", "NDI-Quellen"),
        ("network", "Netzwerkkameras")
    };

    /// <summary>
    /// The player's SteamId keys every Management lookup in this row: camera, preset, override,
    /// selection and source.
    /// </summary>
    [Parameter, EditorRequired] public CastPlayer Player { get; set; } = default!;
    [Parameter, EditorRequired] public PlayercamRosterSession Management { get; set; } = default!;
    /// <summary>The consistent roster snapshot; when absent the row reads its own.</summary>
    [Parameter] public PlayercamRosterSources? RosterSources { get; set; }
    /// <summary>The roster member each source choice is currently assigned to.</summary>
    [Parameter] public IReadOnlyDictionary<string, CastPlayer>? SourceOwners { get; set; }
    /// <summary>
    /// Raised with this row's player when the preview button is clicked; that button exists only
    /// while a source resolves.
    /// </summary>
    [Parameter] public EventCallback<CastPlayer> Preview { get; set; }

    /// <summary>False hides the source chooser and the link creation.</summary>
    [Parameter] public bool AllowCreate { get; set; } = true;
    /// <summary>True while the match is being prepared: no source and no playback
    /// state is shown for the row.</summary>
    [Parameter] public bool Preparing { get; set; }

    /// <summary>
    /// Requires exactly 17 characters, all ASCII digits. A null id fails the pattern, and so do a
    /// 16-digit id or a 17-character id containing a letter.
    /// </summary>
    private bool ValidSteam => Player.SteamId is { Length: 17 } sid && sid.All(char.IsAsciiDigit);

    /// <summary>
    /// Every flag is computed once at the top, so the status note, the dropdown and the buttons all
    /// agree within one render.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Null when the player has no camera link, which hides the copy, revoke, expiry and
        // confirmation parts.
        var camera = Management.Camera(Player.SteamId);
        // Coaches and players with an invalid id get no source, dropdown or playback state.
        var available = ValidSteam && !Player.IsCoach;
        // The snapshot the chrome is computed from and that the dropdown binds below.
        var sources = RosterSources ?? Management.ReadRosterSources();
        // The per-match selection, as distinct from the player's standing preset read just below.
        var matchSelection = sources.Selection(Player.SteamId);
        // Resolves the player's own preset against the currently available choices; it labels the
        // preset option and feeds the conflict check.
        var displaySelection = PlayercamRosterSession.DisplaySelection(
            Management.PlayerPreset(Player.SteamId), sources.AvailableChoices);
        // A PreparedOverrides set in the snapshot takes precedence, and
        // Management.HasMatchOverride is asked only when that set is null. The row follows the
        // player preset exactly when no override exists for this id.
        var usePlayerPreset = !(sources.PreparedOverrides?.Contains(Player.SteamId)
                                ?? Management.HasMatchOverride(Player.SteamId));
        // True when the player follows a preset that names a concrete source, the match selection
        // still resolved to none, and selecting is possible. The row reports this case as a preset
        // claimed more than once.
        var presetConflict = usePlayerPreset
            && displaySelection.SourceId.HasValue
            && matchSelection.Kind == "none"
            && sources.CanSelect;
        // Null for unavailable players and during preparation. A non-null source enables the
        // preview and OBS buttons and drives the playback state.
        var source = available && !Preparing
            ? sources.SourceId(Player.SteamId, matchSelection)
            : null;
        // Either busy flag disables most controls, but the preview button never checks it.
        var gesture = Management.Busy || Management.SourceBusy;
        // A link can be created only for a browser selection that has no camera yet, and only when
        // the session can manage.
        var canAssign = available && AllowCreate && matchSelection.Kind == "browser"
            && camera is null && Management.CanManage;
        // Copying also needs the link stored locally; a camera without one gets the note near the
        // end instead.
        var canCopy = camera is not null && Management.Link(camera.Id) is not null;
        // Player-preset cameras cannot be revoked from this row.
        var canRevoke = camera is not null && !camera.IsPlayerPreset && Management.CanManage;
        // Uses the playback state of the resolved source. Failing that, an available player
        // outside preparation gets the unavailable text for the selection's kind, and everyone
        // else gets null.
        var state = source is { } s ? Management.PlaybackState(s)
            : available && !Preparing ? Management.UnavailableSourceState(matchSelection.Kind)
            : null;
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "match-team-player-content");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "match-team-player-main");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "match-team-player-identity");
        __builder.OpenElement(6, "strong");
        __builder.AddContent(7, Player.Name);
        __builder.CloseElement();
        // Only the first matching note shows, in the order coach, invalid id, preset conflict,
        // state, missing link. For example, a coach with an invalid id shows only the coach label.
        if (Player.IsCoach)
            __builder.AddMarkupContent(8, "<span class=\"support\">Coach</span>");
        else if (!ValidSteam)
        {
            __builder.OpenElement(9, "span");
            __builder.AddAttribute(10, "class", "support");
            __builder.AddContent(11, UiText.T("Eine gültige Steam-ID ist für eine Kameraquelle erforderlich."));
            __builder.CloseElement();
        }
        else if (presetConflict)
        {
            __builder.OpenElement(12, "span");
            __builder.AddAttribute(13, "class", "support");
            __builder.AddContent(14, UiText.T("Diese Kameravorgabe ist im Kader mehrfach belegt."));
            __builder.CloseElement();
        }
        else if (state is not null)
        {
            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "support");
            __builder.AddContent(17, state);
            __builder.CloseElement();
        }
        else if (matchSelection.Kind == "browser" && camera is null && Management.Loaded)
        {
            __builder.OpenElement(18, "span");
            __builder.AddAttribute(19, "class", "support");
            __builder.AddContent(20, UiText.T("Kein Spielerlink"));
            __builder.CloseElement();
        }
        // Expiry shows for every preset link but for a match link only while preparing. ExpiresAt
        // is converted to local time and formatted with "g" in UiText.Culture.
        if (camera is not null && (Preparing || camera.IsPlayerPreset))
        {
            __builder.OpenElement(21, "span");
            __builder.AddAttribute(22, "class", "support");
            __builder.AddContent(23,
                UiText.F(camera.IsPlayerPreset ? "Link für mehrere Matches · Gültig bis {0}" : "Link für dieses Match · Gültig bis {0}", camera.ExpiresAt.ToLocalTime().ToString("g", UiText.Culture)));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // The per-match source control; a false disabled attribute adds nothing.
        if (AllowCreate && available)
        {
            var sourceLabel = UiText.F("Kameraquelle für {0}", Player.Name);
            // The match selection resolved against the current choices; its choice string is the
            // bound value when the player does not follow the preset.
            var shown = PlayercamRosterSession.DisplaySelection(matchSelection, sources.AvailableChoices);
            __builder.OpenElement(24, "select");
            __builder.AddAttribute(25, "class", "match-team-player-source");
            __builder.AddAttribute(26, "aria-label", sourceLabel);
            __builder.AddAttribute(27, "title", sourceLabel);
            __builder.AddAttribute(28, "disabled", !sources.CanSelect || gesture);
            // The same expression supplies both the shown value and the binder's current value, so
            // "preset" is selected exactly when usePlayerPreset is true.
            __builder.AddAttribute(29, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(usePlayerPreset ? "preset" : PlayercamRosterSession.SourceChoice(shown), null));
            // A change passes the selected option string to ChooseSource.
            __builder.AddAttribute(30, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(ChooseSource, usePlayerPreset ? "preset" : PlayercamRosterSession.SourceChoice(shown)), usePlayerPreset ? "preset" : PlayercamRosterSession.SourceChoice(shown), null));
            __builder.SetUpdatesAttributeName("value");
            // Keyed on the choices collection instance, so a new snapshot replaces the select
            // element instead of patching its options under a stale value.
            __builder.SetKey(sources.AvailableChoices);
            __builder.OpenElement(31, "option");
            __builder.AddAttribute(32, "value", "preset");
            __builder.AddContent(33, UiText.F("Spielervorgabe · {0}", SourceLabel(displaySelection)));
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\r\n                ");
            __builder.OpenElement(35, "option");
            __builder.AddAttribute(36, "value", "browser");
            __builder.AddContent(37, UiText.T("Browserkamera"));
            __builder.CloseElement();
            __builder.AddMarkupContent(38, "\r\n                ");
            __builder.OpenElement(39, "option");
            __builder.AddAttribute(40, "value", "none");
            __builder.AddContent(41, UiText.T("Keine Kamera"));
            __builder.CloseElement();
            // Groups render in the fixed order of Groups, and a kind with no available choices
            // produces no empty optgroup.
            foreach (var (kind, heading) in Groups)
            {
                var choices = sources.AvailableChoices.Where(s => s.Kind == kind).ToArray();
                if (choices.Length is 0) continue;
                __builder.OpenElement(42, "optgroup");
                __builder.AddAttribute(43, "label", UiText.T(heading));
                __builder.SetKey(kind);
                foreach (var selection in choices)
                {
                    var choice = PlayercamRosterSession.SourceChoice(selection);
                    var label = SourceLabel(selection);
                    // Devices listed in MissingDevices stay selectable but get an unavailable
                    // suffix.
                    if (selection.SourceId is { } deviceId && sources.MissingDevices.Contains(deviceId))
                        label = UiText.F("{0} (nicht verfügbar)", label);
                    // An option assigned to another roster member is disabled and names its owner.
                    var (taken, display) = DescribeOption(choice, label);
                    __builder.OpenElement(44, "option");
                    __builder.AddAttribute(45, "value", choice);
                    __builder.AddAttribute(46, "disabled", taken);
                    __builder.SetKey(choice);
                    __builder.AddContent(47, display);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // The actions container is emitted only when at least one of its buttons will render.
        if (canAssign || canCopy || source is not null || canRevoke)
        {
            __builder.OpenElement(48, "div");
            __builder.AddAttribute(49, "class", "row-actions match-team-player-actions");
            if (canAssign)
            {
                __builder.OpenElement(50, "button");
                __builder.AddAttribute(51, "type", "button");
                __builder.AddAttribute(52, "class", "button-subtle");
                __builder.AddAttribute(53, "disabled", gesture || !Management.Loaded);
                __builder.AddAttribute(54, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Management.CreateAsync(Player)));
                __builder.AddAttribute(55, "aria-label", UiText.F("Link für dieses Match erstellen · {0}", Player.Name));
                __builder.OpenComponent<DorvidexIcon>(56);
                __builder.AddComponentParameter(57, "Name", "plus");
                __builder.CloseComponent();
                __builder.AddContent(58, UiText.T("Link für dieses Match erstellen"));
                __builder.CloseElement();
            }
            // Copies this camera's stored link through Management.CopyAsync.
            if (camera is not null && canCopy)
            {
                __builder.OpenElement(59, "button");
                __builder.AddAttribute(60, "type", "button");
                __builder.AddAttribute(61, "class", "button-subtle");
                __builder.AddAttribute(62, "disabled", gesture);
                __builder.AddAttribute(63, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Management.CopyAsync(camera)));
                __builder.AddAttribute(64, "aria-label", UiText.F("Spielerlink für {0} kopieren", Player.Name));
                __builder.OpenComponent<DorvidexIcon>(65);
                __builder.AddComponentParameter(66, "Name", "copy");
                __builder.CloseComponent();
                __builder.AddContent(67, UiText.T("Link kopieren"));
                __builder.CloseElement();
            }
            // Preview and the OBS address both depend on a resolved source; only the OBS button is
            // disabled while busy.
            if (source is not null)
            {
                __builder.OpenElement(68, "button");
                __builder.AddAttribute(69, "type", "button");
                __builder.AddAttribute(70, "class", "button-subtle");
                __builder.AddAttribute(71, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this.Preview.InvokeAsync(Player)));
                __builder.AddAttribute(72, "title", UiText.F("Kameravorschau von {0} in neuem Fenster öffnen", Player.Name));
                __builder.AddAttribute(73, "aria-label", UiText.F("Kameravorschau von {0} in neuem Fenster öffnen", Player.Name));
                __builder.OpenComponent<DorvidexIcon>(74);
                __builder.AddComponentParameter(75, "Name", "external-link");
                __builder.CloseComponent();
                __builder.AddContent(76, UiText.T("Vorschau"));
                __builder.CloseElement();
                __builder.AddMarkupContent(77, "\r\n                ");
                __builder.OpenElement(78, "button");
                __builder.AddAttribute(79, "type", "button");
                __builder.AddAttribute(80, "class", "button-subtle");
                __builder.AddAttribute(81, "disabled", gesture);
                __builder.AddAttribute(82, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Management.CopySelectedObsSessionAsync(Player)));
                __builder.AddAttribute(83, "title", UiText.F("OBS-Sitzungsquelle für {0} kopieren", Player.Name));
                __builder.AddAttribute(84, "aria-label", UiText.F("OBS-Sitzungsquelle für {0} kopieren", Player.Name));
                __builder.OpenComponent<DorvidexIcon>(85);
                __builder.AddComponentParameter(86, "Name", "copy");
                __builder.CloseComponent();
                __builder.AddContent(87, UiText.T("OBS-Adresse"));
                __builder.CloseElement();
            }
            // This button only requests the revocation; the confirmation block further down
            // carries it out.
            if (camera is not null && canRevoke)
            {
                __builder.OpenElement(88, "button");
                __builder.AddAttribute(89, "type", "button");
                __builder.AddAttribute(90, "class", "button-subtle icon-only");
                __builder.AddAttribute(91, "disabled", gesture);
                __builder.AddAttribute(92, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Management.RequestRevoke(camera.Id)));
                __builder.AddAttribute(93, "title", UiText.F("Spielerlink für {0} sperren", Player.Name));
                __builder.AddAttribute(94, "aria-label", UiText.F("Spielerlink für {0} sperren", Player.Name));
                __builder.OpenComponent<DorvidexIcon>(95);
                __builder.AddComponentParameter(96, "Name", "ban");
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // The camera exists, but no link is stored on this machine, so the copy button is replaced
        // by this note.
        if (camera is not null && !canCopy)
        {
            __builder.OpenElement(97, "p");
            __builder.AddAttribute(98, "class", "support playercam-row-note");
            __builder.AddContent(99, UiText.T("Der Spielerlink ist auf diesem Rechner nicht gespeichert."));
            __builder.CloseElement();
        }
        // Shown only for a pending revocation that is not a team revocation and includes this
        // camera's id.
        if (camera is not null
            && Management.PendingRevocation is { IsTeam: false } pending
            && pending.CameraIds.Contains(camera.Id))
        {
            __builder.OpenElement(100, "div");
            __builder.AddAttribute(101, "class", "inline-confirmation");
            __builder.AddAttribute(102, "role", "group");
            __builder.AddAttribute(103, "aria-label", UiText.T("Kamerasperre bestätigen"));
            __builder.OpenElement(104, "p");
            __builder.AddContent(105, UiText.F("Den Link von {0} für dieses Match sperren und die zugehörige Browserübertragung beenden?", Player.Name));
            __builder.CloseElement();
            __builder.AddMarkupContent(106, "\r\n            ");
            __builder.OpenElement(107, "div");
            __builder.AddAttribute(108, "class", "actions");
            __builder.OpenElement(109, "button");
            __builder.AddAttribute(110, "type", "button");
            __builder.AddAttribute(111, "class", "danger");
            // Both confirmation buttons check only Busy, not SourceBusy.
            __builder.AddAttribute(112, "disabled", Management.Busy);
            __builder.AddAttribute(113, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Management.ConfirmRevokeAsync));
            __builder.AddContent(114, UiText.T("Spielerlink sperren"));
            __builder.CloseElement();
            __builder.OpenElement(115, "button");
            __builder.AddAttribute(116, "type", "button");
            __builder.AddAttribute(117, "disabled", Management.Busy);
            __builder.AddAttribute(118, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Management.CancelRevoke));
            __builder.AddContent(119, UiText.T("Abbrechen"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>Marks a choice that is already assigned to another roster member as
    /// taken and names that member.</summary>
    private (bool Taken, string Display) DescribeOption(string choice, string label) =>
        SourceOwners is not null
        && SourceOwners.TryGetValue(choice, out var owner)
        && owner.SteamId != Player.SteamId
            ? (true, UiText.F("{0} (zugeordnet an {1})", label, owner.Name))
            : (false, label);

    /// <summary>
    /// Maps a selection to its option label; any kind not listed, including browser, falls to the
    /// browser label. For example, Kind "usb" with Name "Cam A" gives "USB · Cam A".
    /// </summary>
    private static string SourceLabel(LocalCameraSelection s) => s.Kind switch
    {
        "usb" => UiText.F("USB · {0}", s.Name),
        "ndi" => UiText.F("NDI · {0}", s.Name),
        "network" => UiText.F("Netzwerk · {0}", s.Name),
        "none" => UiText.T("Keine Kamera"),
        _ => UiText.T("Browserkamera")
    };

    /// <summary>
    /// The value is "preset", "browser", "none" or a SourceChoice string; null is passed on as an
    /// empty string.
    /// </summary>
    private Task ChooseSource(string value) =>
        Management.SelectSourceAsync(Player, value ?? "");
}
