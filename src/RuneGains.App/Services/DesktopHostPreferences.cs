namespace RuneGains.App.Services;

/// <summary>
/// Describes desktop-host preferences that require native shell integration.
/// </summary>
/// <param name="IsSupported">
/// Whether the current host supports desktop-host preference management.
/// </param>
/// <param name="CurrentDatabasePath">
/// The currently active SQLite database path.
/// </param>
/// <param name="CurrentDatabaseDirectory">
/// The directory containing the currently active SQLite database.
/// </param>
/// <param name="StartWithWindows">
/// Whether the host should launch when the current Windows user signs in.
/// </param>
/// <param name="CloseMinimizesToTray">
/// Whether closing the main window should minimize the app instead.
/// </param>
/// <param name="LaunchMinimizedToTray">
/// Whether manual launches should return to tray mode on their own.
/// </param>
public sealed record DesktopHostPreferences(
    bool IsSupported,
    string CurrentDatabasePath,
    string CurrentDatabaseDirectory,
    bool StartWithWindows,
    bool CloseMinimizesToTray,
    bool LaunchMinimizedToTray)
{
    /// <summary>
    /// Gets the fallback preferences snapshot for unsupported hosts.
    /// </summary>
    public static DesktopHostPreferences Unsupported { get; } =
        new(
            IsSupported: false,
            CurrentDatabasePath: string.Empty,
            CurrentDatabaseDirectory: string.Empty,
            StartWithWindows: false,
            CloseMinimizesToTray: false,
            LaunchMinimizedToTray: false);
}
