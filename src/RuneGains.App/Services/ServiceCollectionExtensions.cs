/*
 * Registers the app's services in one call: profile database options, a single SQLite store behind
 * several store interfaces, session state, tracking and parsing services, and typed HTTP clients
 * for update checks, the adventurer's log and the hiscores.
 */
using Microsoft.Extensions.DependencyInjection;

namespace RuneGains.App.Services;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddRuneGainsAppServices(this IServiceCollection services, string profileDatabasePath)
    {
        services.Configure<ProfileDatabaseOptions>(options =>
        {
            options.DatabasePath = profileDatabasePath;
        });
        // One SqliteProfileStore is created, and the five interface registrations below all
        // resolve to it. Registering each interface against the class directly would give each one
        // its own instance.
        services.AddSingleton<SqliteProfileStore>();
        services.AddSingleton<IProfileStore>(serviceProvider => serviceProvider.GetRequiredService<SqliteProfileStore>());
        services.AddSingleton<IApplicationSettingsStore>(serviceProvider => serviceProvider.GetRequiredService<SqliteProfileStore>());
        services.AddSingleton<IXpSnapshotStore>(serviceProvider => serviceProvider.GetRequiredService<SqliteProfileStore>());
        services.AddSingleton<IDevelopmentDatabaseStore>(serviceProvider => serviceProvider.GetRequiredService<SqliteProfileStore>());
        services.AddSingleton<IDataManagementStore>(serviceProvider => serviceProvider.GetRequiredService<SqliteProfileStore>());
        // Registrations made after this call replace these for single-service resolution, so a
        // host can supply real implementations.
        services.AddSingleton<IDataManagementActions, NoOpDataManagementActions>();
        services.AddSingleton<IDesktopHostService, UnsupportedDesktopHostService>();
        services.AddSingleton<IErrorReportService, NoOpErrorReportService>();
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<LiveHiscoresSnapshotCache>();
        // Scoped services get one instance per DI scope and are shared by everything resolved
        // within that scope.
        services.AddScoped<ProfileSessionState>();
        services.AddScoped<ApplicationSettingsSessionState>();
        services.AddScoped<UpdateNotificationSessionState>();
        services.AddScoped<XpTrackingService>();
        services.AddSingleton<DailyResetAutomationEvaluator>();
        services.AddSingleton<HiscoresSnapshotParser>();
        services.AddHttpClient<UpdateCheckService>(client =>
        {
            client.Timeout = TimeSpan.FromSeconds(10);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("RuneGains/1.0.0");
        });
        // The base address ends in a slash, so the clients' relative paths are appended to the
        // root instead of replacing a path segment.
        services.AddHttpClient<IRuneScapeAdventureLogClient, RuneScapeAdventureLogClient>(client =>
        {
            client.BaseAddress = new Uri("https://secure.runescape.com/");
            client.Timeout = TimeSpan.FromSeconds(10);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("RuneGains/0.1");
        });
        // No timeout is set here, so the hiscores client keeps HttpClient's default of 100 seconds
        // instead of the 10 seconds used above.
        services.AddHttpClient<IRuneScapeHiscoresClient, RuneScapeHiscoresClient>(client =>
        {
            client.BaseAddress = new Uri("https://secure.runescape.com/");
            client.DefaultRequestHeaders.UserAgent.ParseAdd("RuneGains/0.1");
        });

        return services;
    }
}
