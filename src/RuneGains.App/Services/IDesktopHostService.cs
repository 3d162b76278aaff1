/*
 * Contract between the app and its desktop host. It covers startup and tray preferences,
 * automation status, moving the database directory, update-check bookkeeping and opening external
 * links. Each preference setter takes a single flag, so callers change one setting per call. The
 * update methods record when an automatic check finished and which version was dismissed.
 */
namespace RuneGains.App.Services;

public interface IDesktopHostService
{
    Task<DesktopHostPreferences> GetPreferencesAsync(CancellationToken cancellationToken = default);

    Task<DesktopAutomationStatus> GetAutomationStatusAsync(CancellationToken cancellationToken = default);

    Task UpdateStartWithWindowsAsync(bool startWithWindows, CancellationToken cancellationToken = default);

    Task UpdateCloseMinimizesToTrayAsync(bool closeMinimizesToTray, CancellationToken cancellationToken = default);

    Task UpdateLaunchMinimizedToTrayAsync(bool launchMinimizedToTray, CancellationToken cancellationToken = default);

    Task<DesktopDatabaseLocationChangeResult> ChangeDatabaseDirectoryAsync(string databaseDirectory, CancellationToken cancellationToken = default);

    Task<DesktopUpdatePreferences> GetUpdatePreferencesAsync(CancellationToken cancellationToken = default);

    Task MarkAutomaticUpdateCheckCompletedAsync(DateTimeOffset checkedAtUtc, CancellationToken cancellationToken = default);

    Task DismissUpdateVersionAsync(string version, CancellationToken cancellationToken = default);

    Task<bool> OpenExternalUriAsync(Uri uri, CancellationToken cancellationToken = default);
}
