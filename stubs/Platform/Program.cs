/*
 * Stands in for the MAUI platform, which is not served here (on Windows the WinUI shell starts the
 * app and its BlazorWebView shows the page in WebView2). It does the platform's part: builds the app
 * through MauiProgram.CreateMauiApp, resolves App, asks it for its window, takes the BlazorWebView
 * from the window's page and serves that view's host page and root components to a browser through
 * Kestrel with Blazor interactive server rendering. Component services resolve from the app's own
 * services in the window's scope, as the BlazorWebView resolves them for its page, so every browser
 * tab shares that one scope; the shell's data management actions are answered per browser connection.
 * RUNEGAINS_PLATFORM_URL (default http://127.0.0.1:5310) is where the page is served;
 * RUNEGAINS_STANDIN_SERVER, when set, receives the app's HTTP for the outside hosts.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Dispatching;
using RuneGains.App.Services;
using RuneGains.Desktop;
using RuneGains.StandInPlatform;

var url = Environment.GetEnvironmentVariable("RUNEGAINS_PLATFORM_URL") ?? "http://127.0.0.1:5310";
var standInServer = Environment.GetEnvironmentVariable("RUNEGAINS_STANDIN_SERVER") is { Length: > 0 } standInServerUrl
    ? new Uri(standInServerUrl)
    : null;

var dispatcherProvider = new StandInDispatcherProvider();
DispatcherProvider.SetCurrent(dispatcherProvider);

IServiceCollection mauiServices = new ServiceCollection();
BlazorWebViewServiceCollectionExtensions.ConfigurePlatformServices = services =>
{
    mauiServices = services;
    if (standInServer is not null)
    {
        services.ConfigureHttpClientDefaults(builder => builder.AddHttpMessageHandler(() => new StandInServerRedirectHandler(standInServer)));
    }
};

// The app and its window are made on the main thread, as a platform makes them.
var (windowScope, blazorWebView) = await dispatcherProvider.GetForCurrentThread().DispatchAsync(() =>
{
    var mauiApp = MauiProgram.CreateMauiApp();
    var application = mauiApp.Services.GetRequiredService<IApplication>();
    // MAUI gives each window its own service scope.
    var scope = mauiApp.Services.CreateScope();
    var mauiContext = new MauiContext(scope.ServiceProvider);
    var window = application.CreateWindow(new ActivationState(mauiContext));
    var windowHandler = new StandInWindowHandler();
    windowHandler.SetMauiContext(mauiContext);
    window.Handler = windowHandler;
    return (scope, ((IVisualTreeElement)window).GetVisualTreeDescendants().OfType<BlazorWebView>().Single());
});

var hostPagePath = Path.Combine(AppContext.BaseDirectory, blazorWebView.HostPage ?? "wwwroot/index.html");
if (!File.Exists(hostPagePath))
{
    throw new FileNotFoundException("The BlazorWebView's host page is not in the build output.", hostPagePath);
}

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
    WebRootPath = Path.GetDirectoryName(hostPagePath)
});
builder.WebHost.UseStaticWebAssets();
builder.WebHost.UseUrls(url);
builder.Services.AddServerSideBlazor(options =>
{
    foreach (var componentType in blazorWebView.RootComponents.Select(component => component.ComponentType!).Distinct())
    {
        options.RootComponents.RegisterForJavaScript(componentType, componentType.FullName!);
    }
});

// The Windows shell's pickers, clipboard and Explorer are answered in each connection's browser.
builder.Services.AddScoped<IDataManagementActions, StandInDataManagementActions>();

// Each service type the app registered resolves from the window's scope, unless the web host has
// its own (navigation, JS runtime, hosting and hosted services, logging, options, metrics, the
// data management actions above).
string[] webHostNamespaces = ["Microsoft.Extensions.Hosting", "Microsoft.Extensions.Logging", "Microsoft.Extensions.Options", "Microsoft.Extensions.Diagnostics"];
var forwardedTypes = mauiServices
    .Where(descriptor => !descriptor.IsKeyedService && !descriptor.ServiceType.ContainsGenericParameters)
    .Select(descriptor => descriptor.ServiceType)
    .Distinct()
    .Where(serviceType => !webHostNamespaces.Any(webHostNamespace => serviceType.Namespace?.StartsWith(webHostNamespace, StringComparison.Ordinal) == true))
    .Where(serviceType => !builder.Services.Any(descriptor => descriptor.ServiceType == serviceType))
    .ToList();
foreach (var serviceType in forwardedTypes)
{
    // Singletons and scoped services are one instance in the window's scope; the web host must not
    // make them per circuit nor dispose them when a circuit ends.
    var lifetime = mauiServices.Last(descriptor => descriptor.ServiceType == serviceType).Lifetime == ServiceLifetime.Transient
        ? ServiceLifetime.Transient
        : ServiceLifetime.Singleton;
    builder.Services.Add(new ServiceDescriptor(serviceType, _ => windowScope.ServiceProvider.GetRequiredService(serviceType), lifetime));
}

var rootComponents = blazorWebView.RootComponents.Select(component => new
{
    component.Selector,
    Identifier = component.ComponentType!.FullName,
    Parameters = component.Parameters ?? new Dictionary<string, object?>()
});
var startScript = $$"""
    <script src="_framework/blazor.server.js" autostart="false"></script>
        <script>
            Blazor.start().then(() => {
                for (const component of {{JsonSerializer.Serialize(rootComponents, JsonSerializerOptions.Web)}}) {
                    Blazor.rootComponents.add(document.querySelector(component.selector), component.identifier, component.parameters);
                }
            });
        </script>
    """;
var webViewScript = new Regex("""<script[^>]*src="_framework/blazor\.webview\.js"[^>]*>\s*</script>""");
var hostPage = File.ReadAllText(hostPagePath);
if (!webViewScript.IsMatch(hostPage))
{
    throw new InvalidOperationException($"The host page {hostPagePath} loads no _framework/blazor.webview.js.");
}

hostPage = webViewScript.Replace(hostPage, _ => startScript.Trim());

var app = builder.Build();
app.UseStaticFiles();
app.MapBlazorHub();
app.MapFallback(() => Results.Content(hostPage, "text/html"));

await app.StartAsync();
Console.WriteLine($"RuneGains is served at {url}");
// The host is stopped, not disposed: the app's services stay whole for App's exit handler.
await app.WaitForShutdownAsync();
