/*
 * Renders the page that edits CS2 launch options and starts the game through HLAE, building its
 * markup by hand in BuildRenderTree. Settings are loaded from the config store's settings
 * directory and edited in memory under a dirty flag. They are written back by Save or as the first
 * step of a launch. Events subscribed in OnInitialized and removed in DisposeAsync pull in outside
 * changes to saved settings and to the startup config list. Game start, GSI setup and HLAE update
 * all go through Run and Execute, which allow one action at a time, share one cancellation source
 * and turn any exception into the page message. Download progress from the HLAE setup reaches the
 * progress display through ReportDownload and a revision-checked callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Implements IAsyncDisposable so disposal can cancel and await the running action before its
/// cancellation source is released.
/// </summary>
public class GameLauncher : LocalizedComponent, IAsyncDisposable
{
    /// <summary>
    /// ConfigStore supplies the settings directory, the startup config list, lookup and deployment,
    /// and raises Changed when configs change; Editors carries the close hook this page installs;
    /// Runtime starts the local connection, writes the HLAE script and launches CS2.
    /// </summary>
    [Inject] private StartupConfigStore ConfigStore { get; set; } = null!;
    [Inject] private CastEditorWindows Editors { get; set; } = null!;
    [Inject] private LocalRuntime Runtime { get; set; } = null!;

    /// <summary>
    /// In-memory copy of the launch options; inputs bind straight into it, and Reload or an outside
    /// change replaces it as a whole.
    /// </summary>
    private GameLaunchSettings settings = new();
    /// <summary>
    /// Set by any edit and cleared by a successful Save, Reload or launch; while set, outside
    /// changes to saved options are not applied, so unsaved edits are kept.
    /// </summary>
    private bool dirty;
    private bool configEditing;
    /// <summary>
    /// Last detection result; the installation picker is rendered only when it holds more than one
    /// path.
    /// </summary>
    private IReadOnlyList<string> installations = [];
    private StartupConfig[] configs = [];
    /// <summary>
    /// Captured through a component reference, so it is null until the first render; every use goes
    /// through a null-conditional check.
    /// </summary>
    private StartupConfigManagement? configEditor;
    /// <summary>
    /// Text shown in the toast when idle and as the progress label while busy.
    /// </summary>
    private string message = "";
    private string noticeKind = "success";
    /// <summary>
    /// Incremented at the start of each user action and passed to the toast as Revision.
    /// </summary>
    private long messageRevision;
    /// <summary>
    /// Replaced by Run for every action; operation keeps the last Execute task so close and dispose
    /// can await it, and it starts completed so awaiting it before any action returns at once.
    /// </summary>
    private CancellationTokenSource cancellation = new();
    private Task operation = Task.CompletedTask;
    /// <summary>
    /// True for the whole of Execute; it disables both fieldsets and the extra buttons and makes
    /// Run ignore further requests.
    /// </summary>
    private bool busy;
    /// <summary>
    /// When set, the toast kind is forced to "error" whatever noticeKind says.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Byte counts from the HLAE download; a non-zero count also turns on the progress detail line.
    /// </summary>
    private long downloaded;
    private long? downloadSize;
    /// <summary>
    /// Bumped whenever a download phase ends, so progress callbacks captured with an older value
    /// are dropped.
    /// </summary>
    private int downloadRevision;
    private ThrottledProgress<(long Bytes, long? Total)>? downloadProgress;
    private readonly HlaeSetup hlae = new(HlaeSetup.DefaultDirectory, null);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // aria-busy mirrors busy so assistive tools see the page as working during an action.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "launcher-page");
        builder.AddAttribute(2, "aria-busy", busy ? "true" : "false");
        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", UiText.T("CS2 starten"));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderStartButton);
        builder.CloseComponent();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "launcher-start-actions launcher-launch-summary");
        // While the config editor holds unsaved changes the hint asks to resolve them first,
        // matching the disabled start button.
        if (configEditor?.HasChanges == true)
        {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "support");
            builder.AddContent(18, UiText.T("Die offenen Configänderungen zuerst speichern oder verwerfen."));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "support");
            builder.AddContent(21, UiText.T("Speichert die Startoptionen. CS2 muss geschlossen sein; der Start erfolgt ohne VAC."));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(23, "div");
        // The is-editing-config class is toggled through the config manager's EditingChanged
        // callback.
        builder.AddAttribute(24, "class", "launcher-layout " + (configEditing ? "is-editing-config" : ""));

        builder.OpenElement(25, "section");
        builder.AddAttribute(26, "class", "launcher-start");
        builder.AddAttribute(27, "aria-labelledby", "launcher-start-title");
        builder.OpenElement(28, "h2");
        builder.AddAttribute(29, "id", "launcher-start-title");
        builder.AddContent(30, UiText.T("Spielstart"));
        builder.CloseElement();

        builder.OpenElement(32, "fieldset");
        builder.AddAttribute(33, "class", "launcher-form");
        // Disabling the fieldset disables all its inputs while an action runs.
        builder.AddAttribute(34, "disabled", busy);
        // Change events from child inputs bubble to this handler, which marks the draft dirty; the
        // mode select, config select, installation picker and console checkbox rely on this rather
        // than calling Changed themselves.
        builder.AddAttribute(35, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Changed));
        builder.AddAttribute(36, "aria-label", UiText.T("CS2-Starteinstellungen"));

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "launcher-field");
        builder.OpenElement(39, "label");
        builder.AddAttribute(40, "for", "launcher-path");
        builder.AddContent(41, UiText.T("CS2-Ordner"));
        builder.CloseElement();
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "launcher-path-entry");
        builder.OpenElement(45, "input");
        builder.AddAttribute(46, "id", "launcher-path");
        builder.AddAttribute(47, "placeholder", "Counter-Strike Global Offensive");
        builder.AddAttribute(48, "value", BindConverter.FormatValue(settings.Cs2Path));
        // Bound on input, so the config list is re-read on every keystroke in the path field.
        builder.AddAttribute(49, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            settings.Cs2Path = value;
            PathChanged();
        }, settings.Cs2Path));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Detect));
        builder.OpenComponent<DorvidexIcon>(52);
        builder.AddComponentParameter(53, "Name", "search");
        builder.CloseComponent();
        builder.AddContent(54, UiText.T("Suchen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // With zero or one detected installation there is nothing to choose, so the picker is
        // hidden.
        if (installations.Count > 1)
        {
            builder.OpenElement(55, "label");
            builder.AddAttribute(56, "class", "launcher-field");
            builder.AddAttribute(57, "for", "launcher-installations");
            builder.AddContent(58, UiText.T("Gefundene Installationen"));
            builder.OpenElement(59, "select");
            builder.AddAttribute(60, "id", "launcher-installations");
            builder.AddAttribute(61, "value", BindConverter.FormatValue(settings.Cs2Path));
            // Choosing an installation re-reads the configs; dirty is set by the fieldset's
            // bubbling change handler.
            builder.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, value =>
            {
                settings.Cs2Path = value;
                RefreshConfigs();
            }, settings.Cs2Path));
            builder.SetUpdatesAttributeName("value");
            // The current path is always the first option, even if detection did not find it, so
            // the select never shows a value it has no option for.
            builder.OpenElement(63, "option");
            builder.AddAttribute(64, "value", settings.Cs2Path);
            builder.AddContent(65, settings.Cs2Path);
            builder.CloseElement();
            // Paths equal to the current one are skipped to avoid a duplicate option.
            foreach (var path in installations.Where(p => p != settings.Cs2Path))
            {
                builder.OpenElement(66, "option");
                builder.AddAttribute(67, "value", path);
                builder.AddContent(68, path);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(69, "label");
        builder.AddAttribute(70, "class", "launcher-field");
        builder.AddAttribute(71, "for", "launcher-mode");
        builder.AddContent(72, UiText.T("Anzeigemodus"));
        builder.OpenElement(73, "select");
        builder.AddAttribute(74, "id", "launcher-mode");
        builder.AddAttribute(75, "value", BindConverter.FormatValue<GameWindowMode>(settings.WindowMode));
        builder.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder<GameWindowMode>(this, value => settings.WindowMode = value, settings.WindowMode));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(77, "option");
        builder.AddAttribute(78, "value", GameWindowMode.Unchanged);
        builder.AddContent(79, UiText.T("Spieleinstellung beibehalten"));
        builder.CloseElement();
        builder.OpenElement(80, "option");
        builder.AddAttribute(81, "value", GameWindowMode.Borderless);
        builder.AddContent(82, UiText.T("Randloses Fenster"));
        builder.CloseElement();
        builder.OpenElement(83, "option");
        builder.AddAttribute(84, "value", GameWindowMode.Windowed);
        builder.AddContent(85, UiText.T("Fenster"));
        builder.CloseElement();
        builder.OpenElement(86, "option");
        builder.AddAttribute(87, "value", GameWindowMode.Fullscreen);
        builder.AddContent(88, UiText.T("Vollbild"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown only for fullscreen, the one mode the hint warns against for the desktop HUD.
        if (settings.WindowMode == GameWindowMode.Fullscreen)
        {
            builder.OpenElement(89, "p");
            builder.AddAttribute(90, "class", "support");
            builder.AddContent(91, UiText.T("Für das Desktop-HUD ein randloses Fenster verwenden."));
            builder.CloseElement();
        }

        builder.OpenElement(92, "label");
        builder.AddAttribute(93, "class", "launcher-field");
        builder.AddAttribute(94, "for", "launcher-config");
        builder.AddContent(95, UiText.T("Startconfig"));
        builder.OpenElement(96, "select");
        builder.AddAttribute(97, "id", "launcher-config");
        builder.AddAttribute(98, "value", BindConverter.FormatValue(settings.StartupConfigId));
        builder.AddAttribute(99, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            settings.StartupConfigId = value;
        }, settings.StartupConfigId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(100, "option");
        // An option with an empty value stands for no config; an empty StartupConfigId is treated
        // as no config throughout this class.
        builder.AddAttribute(101, "value");
        builder.AddContent(102, UiText.T("Keine zusätzliche Config"));
        builder.CloseElement();
        // Keeps a stored id that is no longer listed selectable under a placeholder label; for
        // example, if the saved id is "abc" and no config with that id remains, an option with
        // value "abc" is added instead of the select silently changing.
        if (settings.StartupConfigId.Length > 0 && !configs.Any(c => c.Id == settings.StartupConfigId))
        {
            builder.OpenElement(103, "option");
            builder.AddAttribute(104, "value", settings.StartupConfigId);
            builder.AddContent(105, UiText.T("Config nicht mehr verfügbar"));
            builder.CloseElement();
        }
        foreach (var config in configs)
        {
            builder.OpenElement(106, "option");
            builder.AddAttribute(107, "value", config.Id);
            builder.AddContent(108, config.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(110, "label");
        builder.AddAttribute(111, "class", "launcher-check");
        builder.OpenElement(112, "input");
        builder.AddAttribute(113, "type", "checkbox");
        builder.AddAttribute(114, "checked", BindConverter.FormatValue(settings.Console));
        builder.AddAttribute(115, "onchange", EventCallback.Factory.CreateBinder(this, value => settings.Console = value, settings.Console));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(116, UiText.T("Konsole beim Start öffnen"));
        builder.CloseElement();

        builder.OpenElement(118, "label");
        builder.AddAttribute(119, "class", "launcher-field");
        builder.AddAttribute(120, "for", "launcher-arguments");
        builder.AddContent(121, UiText.T("Eigene Startparameter"));
        builder.OpenElement(122, "input");
        builder.AddAttribute(123, "id", "launcher-arguments");
        // The browser limits input to 4096 characters; the value is checked further only where
        // Validate runs.
        builder.AddAttribute(124, "maxlength", "4096");
        builder.AddAttribute(125, "placeholder", "-w 1920 -h 1080");
        builder.AddAttribute(126, "aria-describedby", "launcher-arguments-help");
        builder.AddAttribute(127, "value", BindConverter.FormatValue(settings.AdditionalArguments));
        builder.AddAttribute(128, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            settings.AdditionalArguments = value;
            Changed();
        }, settings.AdditionalArguments));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(130, "p");
        builder.AddAttribute(131, "id", "launcher-arguments-help");
        builder.AddAttribute(132, "class", "support");
        builder.AddContent(133, UiText.T("Optional, zum Beispiel -w 1920 -h 1080. Werte mit Leerzeichen in Anführungszeichen setzen. Wird mit deinem Konto geräteübergreifend synchronisiert. Anzeigemodus, Konsole, Startconfig und die HLAE-/GSI-Anbindung verwaltet dorviDex."));
        builder.CloseElement();

        // The save and discard bar appears only while the draft differs from what was last loaded
        // or saved.
        if (dirty)
        {
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "launcher-draft-actions");
            builder.OpenElement(136, "span");
            builder.AddAttribute(137, "class", "support");
            builder.AddAttribute(138, "role", "status");
            builder.AddContent(139, UiText.T("Ungespeicherte Startoptionen"));
            builder.CloseElement();
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "actions");
            builder.OpenElement(142, "button");
            builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.OpenComponent<DorvidexIcon>(144);
            builder.AddComponentParameter(145, "Name", "device-floppy");
            builder.CloseComponent();
            builder.AddContent(146, UiText.T("Speichern"));
            builder.CloseElement();
            builder.OpenElement(147, "button");
            // Discard reuses Reload, which reads the saved options again and clears dirty on
            // success.
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            builder.OpenComponent<DorvidexIcon>(149);
            builder.AddComponentParameter(150, "Name", "arrow-back-up");
            builder.CloseComponent();
            builder.AddContent(151, UiText.T("Verwerfen"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // While busy the message is shown here rather than in the toast; the cancel button cancels
        // the current token source.
        if (busy)
        {
            builder.OpenComponent<OperationProgress>(152);
            builder.AddComponentParameter(153, "Label", message);
            // The detail line appears once any bytes have been reported; StartGame and UpdateHlae
            // reset or advance the revision after the download.
            builder.AddComponentParameter(154, "Detail", downloaded > 0 ? UiText.T("Das Paket wird anschließend geprüft und eingerichtet.") : null);
            builder.AddComponentParameter(155, "BytesTransferred", downloaded);
            builder.AddComponentParameter(156, "TotalBytes", downloadSize);
            builder.AddComponentParameter(157, "Cancel", EventCallback.Factory.Create(this, Cancel));
            builder.AddComponentParameter(158, "Cancelling", cancellation.IsCancellationRequested);
            builder.CloseComponent();
        }

        builder.OpenComponent<ToastMessage>(159);
        // The toast text is null while busy so the message is not shown twice.
        builder.AddComponentParameter(160, "Text", busy ? null : message);
        builder.AddComponentParameter(161, "Kind", failed ? "error" : noticeKind);
        builder.AddComponentParameter(162, "Title", UiText.T("CS2 starten"));
        builder.AddComponentParameter(163, "Revision", messageRevision);
        builder.CloseComponent();

        builder.OpenElement(165, "details");
        builder.AddAttribute(166, "class", "launcher-advanced");
        builder.OpenElement(167, "summary");
        builder.OpenComponent<DorvidexIcon>(168);
        builder.AddComponentParameter(169, "Name", "adjustments-horizontal");
        builder.CloseComponent();
        builder.AddContent(170, UiText.T("Erweiterte Einrichtung"));
        builder.CloseElement();
        builder.OpenElement(172, "p");
        builder.AddAttribute(173, "class", "support");
        builder.AddContent(174, UiText.T("HLAE wird vor jedem Spielstart automatisch geprüft. Diese Schritte kannst du auch einzeln ausführen."));
        builder.CloseElement();
        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "actions");
        builder.OpenElement(178, "button");
        builder.AddAttribute(179, "disabled", busy);
        // Both extra actions go through Run, which turns them away while another action is active.
        builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(InstallGsi)));
        builder.OpenComponent<DorvidexIcon>(181);
        builder.AddComponentParameter(182, "Name", "plug-connected");
        builder.CloseComponent();
        builder.AddContent(183, UiText.T("GSI einrichten"));
        builder.CloseElement();
        builder.OpenElement(184, "button");
        builder.AddAttribute(185, "disabled", busy);
        builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(UpdateHlae)));
        builder.OpenComponent<DorvidexIcon>(187);
        builder.AddComponentParameter(188, "Name", "download");
        builder.CloseComponent();
        builder.AddContent(189, UiText.T("HLAE aktualisieren"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(191, "fieldset");
        builder.AddAttribute(192, "class", "launcher-configs");
        builder.AddAttribute(193, "disabled", busy);
        builder.AddAttribute(194, "aria-label", UiText.T("Startconfigs verwalten"));
        builder.OpenComponent<StartupConfigManagement>(195);
        builder.AddComponentParameter(196, "SelectedId", settings.StartupConfigId);
        // Picking a config in the manager updates the draft and marks it dirty, the same as the
        // select above.
        builder.AddComponentParameter(197, "SelectedIdChanged", EventCallback.Factory.Create<string>(this, SelectConfig));
        builder.AddComponentParameter(198, "EditingChanged", EventCallback.Factory.Create<bool>(this, ConfigEditingChanged));
        // Keeps a reference so HasChanges can gate the start button, the close prompt and
        // StartGame.
        builder.AddComponentReferenceCapture(199, value => configEditor = (StartupConfigManagement)value);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderStartButton(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "primary");
        // Disabled while busy or while the config manager has unsaved changes.
        builder.AddAttribute(8, "disabled", busy || configEditor?.HasChanges == true);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(StartGame)));
        builder.OpenComponent<DorvidexIcon>(10);
        builder.AddComponentParameter(11, "Name", "player-play");
        builder.CloseComponent();
        builder.AddContent(12, UiText.T("CS2 mit HLAE starten"));
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Installs the app-close hook; DisposeAsync sets it back to null.
        Editors.CloseLauncherAsync = BeforeAppClose;
        ConfigStore.Changed += ConfigsChanged;
        GameLaunchSettings.Changed += SavedOptionsChanged;
        // Loads the initial state synchronously, so the first render already shows settings or an
        // error.
        Reload();
    }

    private void Reload()
    {
        // Resets the notice state first because RefreshConfigs only ever sets failed and never
        // clears it.
        failed = false;
        noticeKind = "success";
        messageRevision++;
        try
        {
            settings = GameLaunchSettings.Load(ConfigStore.SettingsDirectory);
            installations = GsiInstaller.Detect();
            // An empty saved path defaults to the first detected installation; this does not mark
            // the draft dirty.
            if (settings.Cs2Path.Length == 0 && installations.Count > 0) settings.Cs2Path = installations[0];
            RefreshConfigs();
            // If reading configs failed, return early so its error message stays and dirty keeps
            // its earlier value.
            if (failed) return;
            dirty = false;
            message = "";
        }
        catch (Exception error)
        {
            failed = true;
            message = UiText.F("Einstellungen konnten nicht geladen werden: {0}", error.Message);
        }
    }

    private void Changed() => dirty = true;

    private void PathChanged()
    {
        Changed();
        RefreshConfigs();
    }

    /// <summary>
    /// Raised from outside the renderer, so the work is marshalled with InvokeAsync and a re-render
    /// is requested by hand.
    /// </summary>
    private void SavedOptionsChanged() => InvokeAsync(() =>
    {
        // Ignored while there are unsaved edits, which would be overwritten, or while an action is
        // running.
        if (dirty || busy) return;
        try
        {
            settings = GameLaunchSettings.Load(ConfigStore.SettingsDirectory);
            RefreshConfigs();
            StateHasChanged();
        }
        catch (Exception error)
        {
            failed = true;
            message = UiText.F("Starteinstellungen konnten nicht aktualisiert werden: {0}", error.Message);
            messageRevision++;
            StateHasChanged();
        }
    });

    private void SelectConfig(string id)
    {
        settings.StartupConfigId = id;
        Changed();
    }

    private void ConfigEditingChanged(bool value) => configEditing = value;

    /// <summary>
    /// Sets failed and an error message on failure but never clears them; callers reset both before
    /// calling and check failed afterwards.
    /// </summary>
    private void RefreshConfigs()
    {
        try { configs = ConfigStore.List(); }
        catch (Exception error)
        {
            failed = true;
            configs = [];
            message = UiText.F("Configs konnten nicht gelesen werden: {0}", error.Message);
        }
    }

    private void ConfigsChanged() => InvokeAsync(() => { RefreshConfigs(); StateHasChanged(); });

    /// <summary>
    /// The lookup result is discarded; it is called so that an exception from the lookup for the
    /// selected id stops Save before anything is written.
    /// </summary>
    private void ValidateConfig()
    {
        if (settings.StartupConfigId.Length > 0) ConfigStore.Get(settings.StartupConfigId);
    }

    /// <summary>
    /// Runs detection again and reports the outcome as a notice.
    /// </summary>
    private void Detect()
    {
        failed = false;
        noticeKind = "success";
        messageRevision++;
        try
        {
            installations = GsiInstaller.Detect();
            // The path is replaced only when the current one is not a CS2 install and something
            // was found, and only then is the draft marked dirty.
            if (!GsiInstaller.IsCs2(settings.Cs2Path) && installations.Count > 0)
            {
                settings.Cs2Path = installations[0];
                Changed();
            }
            RefreshConfigs();
            if (failed) return;
            // No installation found gives a "warning" notice, otherwise "success".
            noticeKind = installations.Count == 0 ? "warning" : "success";
            message = installations.Count == 0
                ? UiText.T("Keine Installation gefunden. Bitte den Ordner eintragen.")
                : UiText.T("Installationen aktualisiert.");
        }
        catch (Exception error) { failed = true; message = error.Message; }
    }

    private void Save()
    {
        failed = false;
        noticeKind = "success";
        messageRevision++;
        try
        {
            // The config check runs before writing, so a failed lookup leaves the saved file
            // unchanged and dirty set.
            ValidateConfig();
            settings.Save(ConfigStore.SettingsDirectory);
            dirty = false;
            message = UiText.T("Starteinstellungen gespeichert.");
        }
        catch (Exception error) { failed = true; message = error.Message; }
    }

    /// <summary>
    /// Returns at once while busy, so repeated clicks cannot start a second action.
    /// </summary>
    private Task Run(Func<Task> action)
    {
        if (busy) return Task.CompletedTask;
        // Disposing the previous source is possible here because not busy means the previous
        // Execute has finished.
        cancellation.Dispose();
        cancellation = new CancellationTokenSource();
        return operation = Execute(action);
    }

    /// <summary>
    /// Runs one action with shared progress and error handling; every exception is caught here, so
    /// awaiting operation elsewhere never throws.
    /// </summary>
    private async Task Execute(Func<Task> action)
    {
        busy = true;
        failed = false;
        noticeKind = "success";
        messageRevision++;
        downloaded = 0;
        downloadSize = null;
        // Captures this action's revision so its progress callback can tell whether the download
        // it belongs to is still current.
        int revision = ++downloadRevision;
        downloadProgress = new(value => InvokeAsync(() =>
        {
            // Reports that arrive after the action ended or after the download phase was closed by
            // a revision bump are dropped.
            if (!busy || revision != downloadRevision) return;
            downloaded = value.Bytes;
            downloadSize = value.Total;
            message = UiText.T("HLAE wird heruntergeladen …");
            StateHasChanged();
        }), value => value.Bytes == 0 || value.Bytes == value.Total);
        try { await action(); }
        catch (OperationCanceledException)
        {
            // A cancellation nobody requested through Cancel is reported as a timeout and marked
            // failed; a requested one only gives an "info" notice.
            failed = !cancellation.IsCancellationRequested;
            noticeKind = "info";
            message = failed
                ? UiText.T("Die HLAE-Anfrage hat zu lange gedauert. Bitte die Verbindung prüfen und erneut versuchen.")
                : UiText.T("Vorgang abgebrochen. Ein bereits an HLAE übergebener Spielstart wird dadurch nicht rückgängig gemacht.");
        }
        catch (Exception error) { failed = true; message = error.Message; }
        finally { downloadRevision++; busy = false; }
    }

    /// <summary>
    /// Checks each precondition before any change: no unsaved config edits, consent, valid
    /// settings, an existing startup config, and no running cs2 process. Only then does it save and
    /// launch.
    /// </summary>
    private async Task StartGame()
    {
        if (configEditor?.HasChanges == true)
            throw new InvalidOperationException(UiText.T("Bitte Configänderungen zuerst speichern oder verwerfen."));

        // Declining consent returns normally with an info notice rather than throwing, so it is
        // not shown as an error.
        var consented = await HlaeConsentDialog.ConfirmAsync(ConfigStore.SettingsDirectory, cancellation.Token);
        if (!consented)
        {
            noticeKind = "info";
            message = UiText.T("Spielstart abgebrochen.");
            return;
        }
        cancellation.Token.ThrowIfCancellationRequested();

        settings.Validate();
        // Looking up the config before saving means a missing config fails the start without
        // writing anything.
        var startupConfig = settings.StartupConfigId.Length > 0 ? ConfigStore.Get(settings.StartupConfigId) : null;
        var processes = Process.GetProcessesByName("cs2");
        try
        {
            if (processes.Length > 0)
                throw new InvalidOperationException(UiText.T("CS2 läuft bereits. Bitte zuerst schließen; das laufende Spiel wird nicht beendet."));
        }
        finally
        {
            // The process objects are disposed whether or not the running check throws.
            foreach (var process in processes) process.Dispose();
        }
        // Saves the options before launching, so the persisted state matches what is launched.
        settings.Save(ConfigStore.SettingsDirectory);
        dirty = false;
        message = UiText.T("HLAE wird auf Updates geprüft …");
        var installation = await hlae.PrepareLaunchAsync(cancellation.Token, ReportDownload);
        // Ends the download phase: late progress reports are dropped and the counters reset so the
        // progress bar and detail line clear.
        downloadRevision++;
        downloaded = 0;
        downloadSize = null;
        message = UiText.T("Lokale Verbindung und Startconfig werden vorbereitet …");
        // Re-renders by hand so intermediate messages appear while the handler is still running.
        StateHasChanged();
        // Cancellation is checked between steps, so a cancel stops the sequence before the next
        // one starts.
        cancellation.Token.ThrowIfCancellationRequested();
        await Runtime.StartAsync();
        cancellation.Token.ThrowIfCancellationRequested();
        await Task.Run(() => GsiInstaller.Install(settings.Cs2Path, Runtime.Settings), cancellation.Token);
        cancellation.Token.ThrowIfCancellationRequested();
        // Copies the settings with Config set to the deployed startup config, or empty when none
        // is selected; the saved settings keep only the config id.
        var launchSettings = settings with
        {
            Config = startupConfig == null ? "" : ConfigStore.Deploy(startupConfig, settings.Cs2Path),
        };
        var script = Runtime.WriteHlaeScript();
        // When HLAE could not be updated, the existing installation is used and the notice is
        // raised to "warning".
        string updateNotice = installation.UsedFallback
            ? UiText.T("HLAE konnte nicht aktualisiert werden. Die vorhandene Installation wird verwendet. ")
            : "";
        noticeKind = installation.UsedFallback ? "warning" : "success";
        message = updateNotice + UiText.T("CS2 wird mit HLAE gestartet …");
        StateHasChanged();
        await Runtime.LaunchCs2Async(installation.Directory, settings.Cs2Path, script, cancellation.Token, launchSettings);
        message = updateNotice + UiText.T("HLAE hat den Start bestätigt. Jetzt eine Demo oder Observer-Sitzung öffnen.");
    }

    private async Task InstallGsi()
    {
        // A path that is not a CS2 install is rejected before any work; Execute shows the
        // exception message.
        if (!GsiInstaller.IsCs2(settings.Cs2Path)) throw new InvalidDataException(UiText.T("Bitte eine gültige CS2-Installation auswählen."));
        message = UiText.T("GSI-Konfiguration wird eingerichtet …");
        // The token passed to Task.Run only stops the work from starting if cancellation was
        // already requested; Install itself does not receive it.
        await Task.Run(() => GsiInstaller.Install(settings.Cs2Path, Runtime.Settings), cancellation.Token);
        message = UiText.T("GSI-Konfiguration installiert. Für die Übernahme CS2 neu starten.");
    }

    private async Task UpdateHlae()
    {
        message = UiText.T("HLAE wird heruntergeladen / aktualisiert …");
        await hlae.InstallAsync(true, cancellation.Token, ReportDownload);
        // Closes the download phase so late progress reports no longer change the display.
        downloadRevision++;
        message = UiText.T("HLAE ist bereit.");
    }

    /// <summary>
    /// Affects only the current source; the next Run replaces it with a fresh one.
    /// </summary>
    private void Cancel() => cancellation.Cancel();

    private void ReportDownload(long bytes, long? total) => downloadProgress?.Report((bytes, total));

    /// <summary>
    /// Requests cancellation and waits for the last action to finish; with no action run yet,
    /// operation is already complete and this returns at once.
    /// </summary>
    private async Task CancelAndWait()
    {
        cancellation.Cancel();
        await operation;
    }

    /// <summary>
    /// Returning false keeps the app open; true lets it close after the running action has ended.
    /// </summary>
    private async Task<bool> BeforeAppClose()
    {
        if (dirty || configEditor?.HasChanges == true)
        {
            // The alert needs a MAUI page, so it is shown on the main thread on the first window's
            // page.
            var leave = await MainThread.InvokeOnMainThreadAsync(() =>
                Application.Current!.Windows[0].Page!.DisplayAlertAsync(
                    UiText.T("Ungespeicherte Änderungen verwerfen?"),
                    UiText.T("Ungespeicherte Startoptionen und Configänderungen gehen beim Beenden verloren."),
                    UiText.T("Verwerfen und beenden"),
                    UiText.T("Zurück")));
            if (!leave) return false;
        }
        // Waiting runs on the renderer's dispatcher, where the component's actions run.
        await InvokeAsync(CancelAndWait);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // Unhooks the close callback and both events so no callbacks reach this component once it
        // has been disposed.
        Editors.CloseLauncherAsync = null;
        ConfigStore.Changed -= ConfigsChanged;
        GameLaunchSettings.Changed -= SavedOptionsChanged;
        // Waits for the running action before disposing the source it is still using.
        await CancelAndWait();
        cancellation.Dispose();
    }
}
