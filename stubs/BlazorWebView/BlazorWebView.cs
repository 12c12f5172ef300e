// Stands in for BlazorWebView and RootComponent of the MAUI BlazorWebView package: the view keeps
// its host page, root components and URL policy but renders nothing, as no web engine runs here.
using System.Collections.ObjectModel;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class BlazorWebView : View
{
    public string? HostPage { get; set; }
    public ObservableCollection<RootComponent> RootComponents { get; } = [];
    public event EventHandler<UrlLoadingEventArgs>? UrlLoading;
}

public class RootComponent
{
    public string? Selector { get; set; }
    public Type? ComponentType { get; set; }
    public IDictionary<string, object?>? Parameters { get; set; }
}
