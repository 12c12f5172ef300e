using DORVIDEX.Contracts;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>Offers an available release with its notes in the main window; true installs it now.</summary>
public static class DesktopUpdateDialog
{
    public static Task<bool> ShowAsync(UpdateRelease release, string? error, CancellationToken token) => MainThread.InvokeOnMainThreadAsync(() =>
        Application.Current!.Windows[0].Page!.DisplayAlertAsync(
            UiText.F("dorviDex {0} ist verfügbar", release.Version),
            BilingualReleaseNotes.Select(release.Notes, UiText.Language) + (error is null ? "" : "\n\n" + error),
            UiText.T("Update installieren"), UiText.T("Später")).WaitAsync(token));
}
