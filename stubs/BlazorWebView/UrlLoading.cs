// Stands in for the URL loading policy types of the BlazorWebView package.
namespace Microsoft.AspNetCore.Components.WebView;

public enum UrlLoadingStrategy { OpenExternally, OpenInWebView, CancelLoad }

public class UrlLoadingEventArgs(Uri url, UrlLoadingStrategy strategy) : EventArgs
{
    public Uri Url { get; } = url;
    public UrlLoadingStrategy UrlLoadingStrategy { get; set; } = strategy;
}
