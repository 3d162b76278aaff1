namespace RuneGains.Desktop.Services;

/// <summary>
/// Keeps the desktop config as desktop-config.json in the program's folder under the user's local
/// application data, which also holds the default database.
/// </summary>
public sealed class DesktopAppConfigStore
{
    private readonly string configPath;

    public DesktopAppConfigStore(string appDataDirectory)
    {
        AppDataDirectory = appDataDirectory;
        configPath = Path.Combine(appDataDirectory, "desktop-config.json");
    }

    public string AppDataDirectory { get; }

    public string DefaultDatabasePath => Path.Combine(AppDataDirectory, "runegains.db");

    public static DesktopAppConfigStore CreateDefault()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        return new DesktopAppConfigStore(Path.Combine(localAppData, "RuneGains"));
    }

    public DesktopAppConfig Load() => JsonFile.Read<DesktopAppConfig>(configPath) ?? new DesktopAppConfig();

    public void Save(DesktopAppConfig config) => JsonFile.Write(configPath, config);
}
