using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace DORVIDEX.Maui;

/// <summary>
/// Sets up every manager web view: only the app's own pages load inside it; web links open in the
/// system browser and any other address is refused.
/// </summary>
internal static class ManagerBrowser
{
    public static void Configure(BlazorWebView web) => web.UrlLoading += (_, args) =>
    {
        if (args.UrlLoadingStrategy != UrlLoadingStrategy.OpenInWebView)
            args.UrlLoadingStrategy = args.Url.Scheme is "http" or "https" ? UrlLoadingStrategy.OpenExternally : UrlLoadingStrategy.CancelLoad;
    };
}
