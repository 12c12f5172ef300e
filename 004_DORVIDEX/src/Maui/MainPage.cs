using Microsoft.AspNetCore.Components.WebView.Maui;

namespace DORVIDEX.Maui;

/// <summary>The page of the main window: a web view hosting the Blazor root <see cref="Components.DesktopRoot"/>.</summary>
public sealed class MainPage : ContentPage
{
    public MainPage()
    {
        var web = new BlazorWebView { HostPage = "wwwroot/index.html" };
        ManagerBrowser.Configure(web);
        web.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Components.DesktopRoot) });
        Content = web;
    }
}
