namespace RuneGains.Desktop.Services;

/// <summary>
/// The desktop program's own settings. A null DatabasePath means the store's default path.
/// </summary>
public sealed record DesktopAppConfig
{
    public string? DatabasePath { get; init; }

    public bool StartWithWindows { get; init; }

    public bool CloseMinimizesToTray { get; init; }

    public bool LaunchMinimizedToTray { get; init; }
}
