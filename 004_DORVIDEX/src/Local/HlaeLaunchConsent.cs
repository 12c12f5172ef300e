/*
 * Asks for HLAE launch consent unless a marker file already reads "confirmed". ConfirmOnThisPc
 * writes that marker; ConfirmOnce allows only this launch.
 */
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System;
namespace DORVIDEX.Local;

public sealed class HlaeLaunchConsent
{
	readonly string marker;
	public HlaeLaunchConsent(string directory) => marker = Path.Combine(directory, "hlae-consent-v1");
	public async Task<bool> ConfirmAsync(Func<CancellationToken, Task<HlaeConsentChoice>> prompt, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		if (File.Exists(marker) && File.ReadAllText(marker) == "confirmed") return true;
		HlaeConsentChoice choice = await prompt(token);
		// Cancellation after the prompt returns discards the choice, so no marker is written.
		token.ThrowIfCancellationRequested();
		if (choice == HlaeConsentChoice.ConfirmOnThisPc) SettingsFileStore.Write(marker, "confirmed");
		return choice is HlaeConsentChoice.ConfirmOnThisPc or HlaeConsentChoice.ConfirmOnce;
	}
}
