/*
 * Stands in for Microsoft.AspNetCore.Components.WebView.Maui, which is not served here. The real
 * registration adds the platform's webview services; here the hosting platform adds its own through
 * ConfigurePlatformServices, which receives the app's service collection.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static Action<IServiceCollection>? ConfigurePlatformServices { get; set; }

    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
    {
        ConfigurePlatformServices?.Invoke(services);
        return services;
    }
}
