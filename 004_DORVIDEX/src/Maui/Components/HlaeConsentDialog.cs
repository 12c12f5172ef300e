/*
 * Shows a three-button action sheet on the main thread over the first window's page and maps the
 * tapped label to a HlaeConsentChoice; HlaeLaunchConsent, created per call from the settings
 * directory, decides whether the prompt is needed and stores the lasting answer.
 */
using DORVIDEX.Local;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>Asks in the main window before HLAE starts CS2; <see cref="HlaeLaunchConsent"/> keeps a lasting answer.</summary>
public static class HlaeConsentDialog
{
    public static Task<bool> ConfirmAsync(string settingsDirectory, CancellationToken token) =>
        new HlaeLaunchConsent(settingsDirectory).ConfirmAsync(Prompt, token);

    private static Task<HlaeConsentChoice> Prompt(CancellationToken token) => MainThread.InvokeOnMainThreadAsync(async () =>
    {
        string once = UiText.T("Nur dieses Mal"), always = UiText.T("Auf diesem PC merken");
        // WaitAsync ends only the wait when the token cancels, throwing
        // OperationCanceledException; the sheet itself is not closed by this.
        var answer = await Application.Current!.Windows[0].Page!.DisplayActionSheetAsync(
            UiText.T("CS2 mit HLAE starten? HLAE greift in den Spielprozess ein; nutze es nur für Observer- und Demo-Sitzungen."),
            UiText.T("Abbrechen"), null, once, always).WaitAsync(token);
        // Compared against the translated labels; the cancel button, a dismissal or any other
        // answer counts as Cancel.
        return answer == always ? HlaeConsentChoice.ConfirmOnThisPc : answer == once ? HlaeConsentChoice.ConfirmOnce : HlaeConsentChoice.Cancel;
    });
}
