/*
 * Shows a sign-in screen that first restores a stored cloud session and, when the session is
 * admitted, picks a workspace, passes it to the sync service and fires the Ready callback. The
 * busy flag starts true, so the first render shows progress and disabled buttons until that check
 * ends. Login then runs the browser sign-in under a cancellation source that the progress panel's
 * Cancel button and Dispose can trigger. Register opens the registration page instead. All
 * outcomes are reported through a shared error text and failed flag rendered as one toast.
 */
namespace DORVIDEX.Maui.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;

public class CloudLogin : LocalizedComponent, IDisposable {
    [Inject] private WorkspaceSync Sync { get; set; } = null!;
    [Inject] private CloudSession Cloud { get; set; } = null!;
    [Parameter]
    public EventCallback Ready { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>
    /// Starting true makes the first render, before OnInitializedAsync completes, show the
    /// session-check progress with both buttons disabled.
    /// </summary>
    private bool busy = true;
    /// <summary>
    /// Separates a browser login from the initial session check; it picks the progress texts and
    /// whether a Cancel callback is passed.
    /// </summary>
    private bool signingIn;
    private bool failed;
    private string? error;
    /// <summary>
    /// Login disposes and replaces this before each attempt, so CancelLogin and Dispose always act
    /// on the current attempt's source.
    /// </summary>
    private CancellationTokenSource cancel = new();
    /// <summary>
    /// Passed to the toast as Revision; Login and Register increment it at their start, so each
    /// action yields a new value even when the message text repeats.
    /// </summary>
    private long messageRevision;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "main");
        builder.AddAttribute(1, "class", "cloud-login");
        builder.AddAttribute(2, "aria-busy", busy ? "true" : "false");
        builder.OpenComponent<LanguagePicker>(3);
        builder.AddComponentParameter(4, "Compact", true);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n    ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "cloud-login-layout");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "cloud-login-intro");
        builder.AddMarkupContent(10, "<div class=\"login-brand\"><span class=\"brand-plate\"><span class=\"dorvidex-wordmark\" role=\"img\" aria-label=\"dorviDex\"></span></span><span>priravio’s Observer Utility</span></div>\r\n    ");
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "eyebrow");
        builder.AddContent(13, UiText.T("Dein Arbeitsplatz für den Cast"));
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n    ");
        builder.OpenElement(15, "h1");
        builder.AddContent(16, UiText.T("Bei dorviDex anmelden"));
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n    ");
        builder.OpenElement(18, "p");
        builder.AddContent(19, UiText.T("Melde dich an, um deinen Workspace zu öffnen. Die Anmeldung erfolgt in deinem Browser; danach geht es hier automatisch weiter."));
        builder.CloseElement();
        builder.CloseElement();

        if (busy) {
            var label = signingIn
                ? UiText.T("Anmeldung im Browser abschließen")
                : UiText.T("Deine Anmeldung wird geprüft …");
            var detail = signingIn
                ? UiText.T("Dieses Fenster offen lassen. Nach der Anmeldung wird dein Workspace automatisch geöffnet.")
                : UiText.T("Deine gespeicherte Sitzung und dein Workspace werden geladen.");
            // During the session check an empty callback is passed, so no cancel handler is wired
            // to this component.
            var cancelCallback = signingIn
                ? EventCallback.Factory.Create(this, CancelLogin)
                : default;
            builder.OpenComponent<OperationProgress>(20);
            builder.AddComponentParameter(21, "Label", label);
            builder.AddComponentParameter(22, "Detail", detail);
            builder.AddComponentParameter(23, "Cancel", cancelCallback);
            builder.AddComponentParameter(24, "Cancelling", cancel.IsCancellationRequested);
            builder.CloseComponent();
        }

        builder.OpenComponent<ToastMessage>(25);
        // While busy the toast gets null text, so the outcome of an operation appears only after
        // it ends.
        builder.AddComponentParameter(26, "Text", busy ? null : error);
        builder.AddComponentParameter(27, "Kind", failed ? "error" : "info");
        builder.AddComponentParameter(28, "Title", UiText.T("Anmeldung"));
        builder.AddComponentParameter(29, "Revision", messageRevision);
        builder.CloseComponent();

        // The status warning appears only when idle with no error, and only if Cloud.Status
        // differs from the translated "sign-in required" text; the comparison is against the
        // translated string.
        if (!busy && error is null && Cloud.Status != UiText.T("Anmeldung erforderlich")) {
            builder.OpenComponent<ToastMessage>(30);
            builder.AddComponentParameter(31, "Text", UiText.T(Cloud.Status));
            builder.AddComponentParameter(32, "Kind", "warning");
            builder.AddComponentParameter(33, "Title", UiText.T("Anmeldung"));
            builder.CloseComponent();
        }

        builder.OpenElement(34, "section");
        builder.AddAttribute(35, "class", "cloud-login-access");
        builder.AddAttribute(36, "aria-labelledby", "login-access-heading");
        builder.OpenElement(37, "h2");
        builder.AddAttribute(38, "id", "login-access-heading");
        builder.AddContent(39, UiText.T("Mit deinem Konto starten"));
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n    ");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "actions");
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "class", "primary");
        // Both buttons are disabled while busy, and Login and Register also return early on busy
        // in case a click still arrives.
        builder.AddAttribute(45, "disabled", busy);
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Login));
        builder.OpenComponent<DorvidexIcon>(47);
        builder.AddComponentParameter(48, "Name", "external-link");
        builder.CloseComponent();
        builder.AddContent(49, UiText.T("Im Browser anmelden"));
        builder.CloseElement();
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "disabled", busy);
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Register));
        builder.OpenComponent<DorvidexIcon>(53);
        builder.AddComponentParameter(54, "Name", "plus");
        builder.CloseComponent();
        builder.AddContent(55, UiText.T("Konto erstellen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, "\r\n    ");

        builder.OpenElement(57, "details");
        builder.AddAttribute(58, "class", "login-help");
        builder.OpenElement(59, "summary");
        builder.AddContent(60, UiText.T("Erstes Mal hier oder gerade offline?"));
        builder.CloseElement();
        builder.OpenElement(61, "p");
        builder.AddContent(62, UiText.T("Bestätige nach der Registrierung deine E-Mail. Danach kannst du dich direkt anmelden."));
        builder.CloseElement();
        builder.OpenElement(63, "p");
        builder.AddContent(64, UiText.T("Mit einer gültigen Anmeldung startet dorviDex bis zu 28 Tage ohne Cloud-Verbindung automatisch."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n    ");
        builder.AddContent(66, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Any exception from Initialize or Enter becomes a failed message; finally clears busy in
    /// every case so the buttons become usable again.
    /// </summary>
    protected override async Task OnInitializedAsync() {
        try {
            await Cloud.Initialize();
            await Enter();
        } catch (Exception error) {
            failed = true;
            this.error = error.Message;
        } finally {
            busy = false;
        }
    }

    /// <summary>Selects the remembered or personal workspace and signals readiness.</summary>
    private async Task Enter() {
        // A non-admitted session returns without an error, leaving the screen for the user to sign
        // in.
        if (!Cloud.Admitted) {
            return;
        }
        // Prefers the workspace whose Id equals SelectedWorkspace; if none is selected or it no
        // longer exists, the first personal workspace is used.
        var workspace = Cloud.Workspaces.FirstOrDefault(w => Cloud.SelectedWorkspace is { } id && w.Id == id)
            ?? Cloud.Workspaces.FirstOrDefault(w => w.Personal);
        if (workspace is null) {
            failed = true;
            error = UiText.T("Kein Workspace verfügbar. Bitte erneut online anmelden.");
            return;
        }
        // The workspace is selected before Ready fires, so Ready handlers see it already selected.
        await Sync.Select(workspace);
        await Ready.InvokeAsync();
    }
    private async Task Login() {
        if (busy) {
            return;
        }
        busy = signingIn = true;
        failed = false;
        error = null;
        messageRevision++;
        // A fresh source is needed because a cancelled source stays cancelled; reusing it would
        // abort the next Login at once.
        cancel.Dispose(); cancel = new CancellationTokenSource();
        // signingIn is cleared before Enter, so a render during workspace selection shows the
        // session-loading texts without a Cancel action.
        try { await Cloud.Login(cancel.Token); signingIn = false; await Enter(); }
        catch (OperationCanceledException) {
            // If this component's source requested cancellation (CancelLogin or Dispose), the
            // result is an info message; any other cancellation counts as a failure with the "took
            // too long" text.
            failed = !cancel.IsCancellationRequested;
            error = failed
                ? UiText.T("Die Anmeldung hat zu lange gedauert. Du kannst es erneut versuchen.")
                : UiText.T("Anmeldung abgebrochen. Du kannst es erneut versuchen.");
        }
        catch (Exception ex) { failed = true; error = ex.Message; }
        finally { busy = signingIn = false; }
    }

    /// <summary>
    /// Cancels the token handed to Cloud.Login in the current attempt.
    /// </summary>
    private void CancelLogin() => cancel.Cancel();

    /// <summary>Opens the registration page in the browser. The UI language is forwarded.</summary>
    private void Register() {
        if (busy) {
            return;
        }
        // With failed cleared, the success text below renders as an info toast rather than an
        // error.
        messageRevision++;
        failed = false;
        try {
            // Trailing slashes are trimmed from Authority so exactly one slash precedes "account";
            // UseShellExecute lets the operating system open the URL with its default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Cloud.Authority.TrimEnd('/') + "/account/register?ui_lang=" + DORVIDEX.Localization.UiText.Language)
                { UseShellExecute = true });
            error = UiText.T("Die Registrierung ist im Browser geöffnet. Melde dich anschließend hier an.");
        } catch {
            failed = true;
            error = UiText.T("Der Browser konnte nicht geöffnet werden. Bitte versuche es erneut.");
        }
    }
    /// <summary>
    /// Cancelling before disposing ends a pending Login when the component is removed.
    /// </summary>
    public void Dispose() {
        cancel.Cancel(); cancel.Dispose();
    }
}
