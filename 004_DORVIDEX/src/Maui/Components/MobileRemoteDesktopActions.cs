using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>The desktop's clipboard and save-location prompt for the mobile-remote pairing.</summary>
public static class MobileRemoteDesktopActions
{
    public static Task CopyAsync(string text) => Clipboard.Default.SetTextAsync(text);

    /// <summary>Asks for the file to write, suggesting one in the documents folder; null when cancelled.</summary>
    public static Task<string?> PickExportPathAsync() => MainThread.InvokeOnMainThreadAsync(async () =>
    {
        var path = await Application.Current!.Windows[0].Page!.DisplayPromptAsync(UiText.T("Pairing-Datei speichern"),
            UiText.T("Speicherort der Datei"), UiText.T("Speichern"), UiText.T("Abbrechen"),
            initialValue: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "dorvidex-pairing.json"));
        return string.IsNullOrWhiteSpace(path) ? null : path.Trim();
    });
}
