namespace RuneGains.App.Services;

/// <summary>
/// Describes the result of staging a pending database-location change.
/// </summary>
/// <param name="Succeeded">
/// Whether the requested database location change was staged successfully.
/// </param>
/// <param name="RestartRequired">
/// Whether the desktop host must restart before the new location becomes active.
/// </param>
/// <param name="DatabasePath">Resolved pending SQLite database path.</param>
/// <param name="DatabaseDirectory">
/// Resolved pending SQLite database directory.
/// </param>
/// <param name="Message">Human-readable result message.</param>
public sealed record DesktopDatabaseLocationChangeResult(
    bool Succeeded,
    bool RestartRequired,
    string DatabasePath,
    string DatabaseDirectory,
    string Message);
