// Stands in for the registration of the BlazorWebView package; its view needs no services here.
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services;
}
