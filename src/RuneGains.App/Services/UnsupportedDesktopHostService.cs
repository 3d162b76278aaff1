/*
 * Gives fixed answers for hosts without desktop integration: every method ignores its arguments
 * and token and returns an already-completed task. Reads return the Unsupported values, preference
 * and update calls record nothing, and both the database move and opening a link report failure.
 * Dashboard's LoadAutomationStatusAsync therefore receives Unsupported directly rather than
 * through its catch.
 */
namespace RuneGains.App.Services;

/// <summary>
/// The host service for hosts without desktop integration: preferences and automation report
/// unsupported, update calls change nothing, and nothing can be opened or moved.
/// </summary>
public sealed class UnsupportedDesktopHostService : IDesktopHostService
{
    public Task<DesktopHostPreferences> GetPreferencesAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(DesktopHostPreferences.Unsupported);
    }

    public Task<DesktopAutomationStatus> GetAutomationStatusAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(DesktopAutomationStatus.Unsupported);
    }

    public Task UpdateStartWithWindowsAsync(bool startWithWindows, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public Task UpdateCloseMinimizesToTrayAsync(bool closeMinimizesToTray, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public Task UpdateLaunchMinimizedToTrayAsync(bool launchMinimizedToTray, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reports failure with empty paths and no restart, so a caller can show the message and keep
    /// the current database.
    /// </summary>
    public Task<DesktopDatabaseLocationChangeResult> ChangeDatabaseDirectoryAsync(string databaseDirectory, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new DesktopDatabaseLocationChangeResult(
            Succeeded: false,
            RestartRequired: false,
            DatabasePath: string.Empty,
            DatabaseDirectory: string.Empty,
            Message: "Changing the database location is only available in RuneGains Desktop."));
    }

    public Task<DesktopUpdatePreferences> GetUpdatePreferencesAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(DesktopUpdatePreferences.Unsupported);
    }

    /// <summary>
    /// Nothing is stored, so nothing here remembers that a check ran.
    /// </summary>
    public Task MarkAutomaticUpdateCheckCompletedAsync(DateTimeOffset checkedAtUtc, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public Task DismissUpdateVersionAsync(string version, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// False tells the caller the link was not opened.
    /// </summary>
    public Task<bool> OpenExternalUriAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }
}
