/*
 * Builds the MAUI app. It reads desktop settings before the service container exists, so their
 * database path and start-at-sign-in flag can shape setup. It then registers Blazor, shared app
 * and desktop services, and applies the sign-in setting before returning.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RuneGains.App.Services;
using RuneGains.Desktop.Services;

namespace RuneGains.Desktop;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var configStore = DesktopAppConfigStore.CreateDefault();
        var config = configStore.Load();
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            });

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddSingleton(configStore);
        // A null DatabasePath falls back to the store's default path.
        builder.Services.AddRuneGainsAppServices(config.DatabasePath ?? configStore.DefaultDatabasePath);
        builder.Services.AddSingleton<InstallerStateStore>();
        builder.Services.AddSingleton<WindowsStartupManager>();
        builder.Services.AddSingleton<DesktopHostService>();
        // The factory returns the same singleton, so the concrete and interface resolutions share
        // one instance.
        builder.Services.AddSingleton<IDesktopHostService>(serviceProvider => serviceProvider.GetRequiredService<DesktopHostService>());
        builder.Services.AddSingleton<IDataManagementActions, DesktopDataManagementActions>();
        builder.Services.AddSingleton<WindowsTrayService>();
        builder.Services.AddSingleton<HostedServiceRunner>();
        builder.Services.AddHostedService<ResetAutomationHostedService>();

        var app = builder.Build();
        var startupManager = app.Services.GetRequiredService<WindowsStartupManager>();
        // Blocks because this method is synchronous; a failure here throws out of app creation.
        startupManager.SetEnabledAsync(config.StartWithWindows).GetAwaiter().GetResult();

        return app;
    }
}
