/*
 * Tracks, for one app session, the host's update preferences and the latest update check result,
 * and raises UpdateStateChanged after checks and dismissals change them. InitializeAsync loads
 * preferences once and starts an automatic check when a day or more has passed since the last one.
 * Manual checks, dismissals and download opens go through the desktop host service. Each check
 * rereads preferences first, so an unsupported host resets the status to NotChecked without
 * calling the update service.
 */
namespace RuneGains.App.Services
{
    /// <summary>
    /// Coordinates the installed-app update state for the current session.
    /// </summary>
    public sealed class UpdateNotificationSessionState
    {
        private readonly UpdateCheckService _updateCheckService;
        private readonly IDesktopHostService _desktopHostService;
        private readonly TimeProvider _timeProvider;
        /// <summary>
        /// Minimum gap between automatic checks: because the comparison is inclusive, a check made
        /// exactly 24 hours earlier lets a new one run, while one made 23 hours earlier does not.
        /// </summary>
        private static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromDays(1);

        public UpdateNotificationSessionState(
            UpdateCheckService updateCheckService,
            IDesktopHostService desktopHostService,
            TimeProvider timeProvider)
        {
            _updateCheckService = updateCheckService;
            _desktopHostService = desktopHostService;
            _timeProvider = timeProvider;
            // Placeholder values keep both properties non-null until InitializeAsync loads the
            // real preferences.
            Preferences = DesktopUpdatePreferences.Unsupported;
            CurrentResult = new UpdateCheckResult(UpdateCheckStatus.NotChecked, DesktopUpdatePreferences.Unsupported.InstalledVersion);
        }

        public event Action? UpdateStateChanged;

        public DesktopUpdatePreferences Preferences { get; private set; }

        public UpdateCheckResult CurrentResult { get; private set; }

        public bool IsLoaded { get; private set; }

        /// <summary>
        /// An available update stays hidden once the user has dismissed that exact version,
        /// compared case-insensitively; a different latest version shows again.
        /// </summary>
        public bool HasVisibleUpdate =>
            Preferences.IsSupported
            && CurrentResult.Status == UpdateCheckStatus.UpdateAvailable
            && !string.Equals(Preferences.DismissedUpdateVersion, CurrentResult.LatestVersion, StringComparison.OrdinalIgnoreCase);

        public async Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            // Once loading has finished, later calls return without reloading preferences or
            // repeating the automatic check.
            if (IsLoaded)
            {
                return;
            }

            Preferences = await _desktopHostService.GetUpdatePreferencesAsync(cancellationToken);
            // Keeps the NotChecked status but replaces the placeholder installed version with the
            // host's value.
            CurrentResult = CurrentResult with
            {
                InstalledVersion = Preferences.InstalledVersion
            };
            // Set before the automatic check, so the state counts as loaded even if that check
            // throws.
            IsLoaded = true;

            if (ShouldRunAutomaticCheck())
            {
                await CheckForUpdatesAsync(UpdateCheckTrigger.Automatic, cancellationToken);
            }
        }

        public Task CheckManuallyAsync(CancellationToken cancellationToken = default)
        {
            return CheckForUpdatesAsync(UpdateCheckTrigger.Manual, cancellationToken);
        }

        public async Task DismissCurrentUpdateAsync(CancellationToken cancellationToken = default)
        {
            // With no known latest version, for example before any check, there is nothing to
            // dismiss.
            if (CurrentResult.LatestVersion is null)
            {
                return;
            }

            await _desktopHostService.DismissUpdateVersionAsync(CurrentResult.LatestVersion, cancellationToken);
            // Preferences are reread so that HasVisibleUpdate sees the newly stored dismissed
            // version.
            Preferences = await _desktopHostService.GetUpdatePreferencesAsync(cancellationToken);
            NotifyChanged();
        }

        public async Task<bool> OpenDownloadAsync(CancellationToken cancellationToken = default)
        {
            // Returns false without calling the host when the result carries no installer link.
            if (CurrentResult.InstallerUri is null)
            {
                return false;
            }

            return await _desktopHostService.OpenExternalUriAsync(CurrentResult.InstallerUri, cancellationToken);
        }

        private async Task CheckForUpdatesAsync(UpdateCheckTrigger trigger, CancellationToken cancellationToken)
        {
            Preferences = await _desktopHostService.GetUpdatePreferencesAsync(cancellationToken);

            if (!Preferences.IsSupported)
            {
                CurrentResult = CurrentResult with
                {
                    Status = UpdateCheckStatus.NotChecked,
                    InstalledVersion = Preferences.InstalledVersion
                };
                NotifyChanged();
                return;
            }

            CurrentResult = await _updateCheckService.CheckForUpdatesAsync(Preferences.InstalledVersion, cancellationToken);

            // Only automatic checks record a timestamp, so a manual check does not postpone the
            // next automatic one.
            if (trigger == UpdateCheckTrigger.Automatic)
            {
                await _desktopHostService.MarkAutomaticUpdateCheckCompletedAsync(_timeProvider.GetUtcNow(), cancellationToken);
                Preferences = await _desktopHostService.GetUpdatePreferencesAsync(cancellationToken);
            }

            NotifyChanged();
        }

        private bool ShouldRunAutomaticCheck()
        {
            if (!Preferences.IsSupported)
            {
                return false;
            }

            var now = _timeProvider.GetUtcNow();
            // When no automatic check has been recorded yet, one always runs.
            if (Preferences.LastAutomaticUpdateCheckAtUtc is { } lastCheckUtc)
            {
                var timeSinceLastCheck = now - lastCheckUtc;
                return timeSinceLastCheck >= AutomaticCheckInterval;
            }

            return true;
        }

        private void NotifyChanged()
        {
            UpdateStateChanged?.Invoke();
        }

        private enum UpdateCheckTrigger
        {
            Automatic,
            Manual
        }
    }
}
