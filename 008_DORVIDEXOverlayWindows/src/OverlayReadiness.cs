using System.Text.Json;

namespace DORVIDEX.Overlay.Windows;

/// <summary>
/// The script run in each new HUD document: once the top-level page has loaded and painted it
/// reports ready for this attempt, or failed when the page has no body.
/// </summary>
internal static class OverlayReadiness
{
    internal static string Script(string attempt) => $$"""
        (() => {
          if (window !== window.top || !window.chrome?.webview) return;
          const send = state => window.chrome.webview.postMessage({ type: 'dorvidex-overlay-ready', attemptId: {{JsonSerializer.Serialize(attempt)}}, state });
          const check = () => requestAnimationFrame(() => requestAnimationFrame(() => send(document.body ? 'ready' : 'failed')));
          if (document.readyState === 'complete') check(); else addEventListener('load', check, { once: true });
        })();
        """;
}
