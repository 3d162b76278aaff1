namespace RuneGains.Desktop.Services;

/// <summary>
/// Keeps the install's update state as installer-state.json beside the desktop config.
/// </summary>
public sealed class InstallerStateStore(DesktopAppConfigStore configStore)
{
    private readonly string statePath = Path.Combine(configStore.AppDataDirectory, "installer-state.json");

    public InstallerState Load() => JsonFile.Read<InstallerState>(statePath) ?? new InstallerState();

    public void Save(InstallerState state) => JsonFile.Write(statePath, state);
}
