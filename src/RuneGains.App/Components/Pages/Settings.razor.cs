using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using RuneGains.App.Services;
using RuneGains.Domain.Models;
using System.ComponentModel.DataAnnotations;

namespace RuneGains.App.Components.Pages;

[Route("/settings")]
[Route("/profile")]
public partial class Settings : ComponentBase, IDisposable
{
    private const int MaxTrackedCharacters = RuneGainsProfile.MaxCharacters;
    private const string XpHistoryClearConfirmationPhrase = "CLEAR XP HISTORY";
    private const string RestoreBackupConfirmationPhrase = "RESTORE BACKUP";

    private static readonly SkillGainComparisonColumn[] SkillGainComparisonColumns =
    {
        SkillGainComparisonColumn.Today,
        SkillGainComparisonColumn.Yesterday,
        SkillGainComparisonColumn.ThisWeek,
        SkillGainComparisonColumn.ThisMonth,
        SkillGainComparisonColumn.ThisYear
    };

    private static readonly TimeSpan BackupReminderInterval = TimeSpan.FromDays(30);
    private static readonly TimeSpan BackupReminderDismissal = TimeSpan.FromDays(7);

    private SettingsTab activeSettingsTab = SettingsTab.Application;
    private readonly CancellationTokenSource componentLifetimeCancellation = new();
    private readonly ProfileSetupModel profileModel = new();
    private readonly CharacterSetupModel characterModel = new();
    private string? characterMessage;
    private string? developerMessage;
    private string? settingsMessage;
    private string? dataManagementMessage;
    private string? desktopMessage;
    private string? updateMessage;
    private DataManagementSummary? dataSummary;
    private DesktopHostPreferences desktopHostPreferences = DesktopHostPreferences.Unsupported;
    private Guid? characterPendingRemovalId;
    private string? pendingBackupImportPath;
    private string removeCharacterConfirmationName = string.Empty;
    private string deleteProfileConfirmationName = string.Empty;
    private string clearXpHistoryConfirmation = string.Empty;
    private string restoreBackupConfirmation = string.Empty;
    private string desktopDatabaseDirectoryInput = string.Empty;
    private bool isAddingCharacter;
    private bool isExportingBackup;
    private bool isImportingBackup;
    private bool isCheckingForUpdates;
    private bool isDisposed;

    private bool removeCharacterAcknowledged;
    private bool deleteProfileAcknowledged;
    private bool clearXpHistoryAcknowledged;
    private bool restoreBackupAcknowledged;

    [Inject]
    private UpdateNotificationSessionState UpdateState { get; set; } = default!;

    [Inject]
    private IDesktopHostService DesktopHostService { get; set; } = default!;

    [Inject]
    private IDataManagementActions DataManagementActions { get; set; } = default!;

    [Inject]
    private IDataManagementStore DataManagementStore { get; set; } = default!;

    [Inject]
    private IDevelopmentDatabaseStore DevelopmentDatabaseStore { get; set; } = default!;

    [Inject]
    private ApplicationSettingsSessionState AppSettingsState { get; set; } = default!;

    [Inject]
    private ProfileSessionState ProfileState { get; set; } = default!;

    private static bool IsDevelopmentBuild =>
#if DEBUG
        true;
#else
        false;
#endif

    private static string BuildMode =>
#if DEBUG
        "Debug";
#else
        "Release";
#endif

    private string AppVersion =>
        UpdateState.Preferences.IsSupported ? UpdateState.Preferences.InstalledVersion : typeof(ApplicationSettings).Assembly.GetName().Version?.ToString() ?? "1.0.0";

    private string MainCharacterName =>
        ProfileState.CurrentProfile?.MainCharacter?.DisplayName ?? "Not set";

    private RuneScapeCharacter? CharacterPendingRemoval =>
        ProfileState.CurrentProfile?.Characters.FirstOrDefault(character => character.Id == characterPendingRemovalId);

    private bool CanConfirmCharacterRemoval =>
        CharacterPendingRemoval is not null &&
        removeCharacterAcknowledged &&
        string.Equals(removeCharacterConfirmationName.Trim(), CharacterPendingRemoval.DisplayName, StringComparison.Ordinal);

    private bool CanDeleteProfile =>
        ProfileState.CurrentProfile is not null &&
        deleteProfileAcknowledged &&
        string.Equals(deleteProfileConfirmationName.Trim(), ProfileState.CurrentProfile.DisplayName, StringComparison.Ordinal);

    private bool CanClearXpHistory =>
        dataSummary?.SnapshotCount > 0 &&
        clearXpHistoryAcknowledged &&
        string.Equals(clearXpHistoryConfirmation.Trim(), XpHistoryClearConfirmationPhrase, StringComparison.Ordinal);

    private bool CanRestoreBackup =>
        !IsBackupOperationRunning &&
        !string.IsNullOrWhiteSpace(pendingBackupImportPath) &&
        restoreBackupAcknowledged &&
        string.Equals(restoreBackupConfirmation.Trim(), RestoreBackupConfirmationPhrase, StringComparison.Ordinal);

    private bool IsBackupOperationRunning => isExportingBackup || isImportingBackup;

    private bool ShouldShowBackupReminder
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            var settings = AppSettingsState.CurrentSettings;
            var hasRecentExport = settings.LastBackupExportedAtUtc is { } exportedAt &&
                                  exportedAt.ToUniversalTime() >= now.Subtract(BackupReminderInterval);
            var dismissedRecently = settings.BackupReminderDismissedAtUtc is { } dismissedAt &&
                                    dismissedAt.ToUniversalTime().Add(BackupReminderDismissal) > now;

            return !hasRecentExport && !dismissedRecently;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        var cancellationToken = componentLifetimeCancellation.Token;

        try
        {
            await ProfileState.InitializeAsync(cancellationToken);
            await AppSettingsState.InitializeAsync(cancellationToken);
            await UpdateState.InitializeAsync(cancellationToken);
            await LoadDesktopPreferencesAsync(cancellationToken);
            await LoadDataSummaryAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or InvalidOperationException &&
                                          (isDisposed || cancellationToken.IsCancellationRequested))
        {
            return;
        }
    }

    public void Dispose()
    {
        isDisposed = true;
        componentLifetimeCancellation.Cancel();
    }

    private async Task ChangeTimeDisplayModeAsync(ChangeEventArgs args)
    {
        if (isDisposed)
        {
            return;
        }

        if (Enum.TryParse<TimeDisplayMode>(args.Value?.ToString(), out var displayMode))
        {
            try
            {
                await AppSettingsState.UpdateTimeDisplayModeAsync(displayMode, componentLifetimeCancellation.Token);
                if (isDisposed) { return; }
                settingsMessage = "Time display saved.";
            }
            catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                settingsMessage = "Time display could not be saved. Try resetting the database to first run.";
            }
        }
    }

    private async Task ChangeShowResetTimestampsAsync(bool showResetTimestamps)
    {
        if (isDisposed)
        {
            return;
        }

        try
        {
            await AppSettingsState.UpdateShowResetTimestampsAsync(showResetTimestamps, componentLifetimeCancellation.Token);
            if (isDisposed) { return; }
            settingsMessage = "Reset timestamp preference saved.";
        }
        catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            settingsMessage = "Reset timestamp preference could not be saved. Try resetting the database to first run.";
        }
    }

    private async Task ChangeEnableVirtualLevelsAsync(bool enableVirtualLevels)
    {
        if (isDisposed)
        {
            return;
        }

        try
        {
            await AppSettingsState.UpdateEnableVirtualLevelsAsync(enableVirtualLevels, componentLifetimeCancellation.Token);
            if (isDisposed) { return; }
            settingsMessage = "Virtual level preference saved.";
        }
        catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            settingsMessage = "Virtual level preference could not be saved. Try resetting the database to first run.";
        }
    }

    private async Task ChangeShowSkillProgressBarsAsync(bool showSkillProgressBars)
    {
        if (isDisposed)
        {
            return;
        }

        try
        {
            await AppSettingsState.UpdateShowSkillProgressBarsAsync(showSkillProgressBars, componentLifetimeCancellation.Token);
            if (isDisposed) { return; }
            settingsMessage = "Skill progress bar preference saved.";
        }
        catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            settingsMessage = "Skill progress bar preference could not be saved. Try resetting the database to first run.";
        }
    }

    private async Task ChangeCompactModeAsync(bool compactMode)
    {
        if (isDisposed)
        {
            return;
        }

        try
        {
            await AppSettingsState.UpdateCompactModeAsync(compactMode, componentLifetimeCancellation.Token);
            if (isDisposed) { return; }
            settingsMessage = "Compact mode preference saved.";
        }
        catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            settingsMessage = "Compact mode preference could not be saved. Try resetting the database to first run.";
        }
    }

    private async Task ChangeThemePresetAsync(ChangeEventArgs args)
    {
        if (isDisposed)
        {
            return;
        }

        if (Enum.TryParse<ThemePreset>(args.Value?.ToString(), out var themePreset))
        {
            try
            {
                await AppSettingsState.UpdateThemePresetAsync(themePreset, componentLifetimeCancellation.Token);
                if (isDisposed) { return; }
                settingsMessage = "Theme preference saved.";
            }
            catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                settingsMessage = "Theme preference could not be saved. Try resetting the database to first run.";
            }
        }
    }

    private async Task ChangeDefaultDashboardTabAsync(ChangeEventArgs args)
    {
        if (isDisposed)
        {
            return;
        }

        if (Enum.TryParse<DashboardStartTab>(args.Value?.ToString(), out var dashboardStartTab))
        {
            try
            {
                await AppSettingsState.UpdateDefaultDashboardTabAsync(dashboardStartTab, componentLifetimeCancellation.Token);
                if (isDisposed) { return; }
                settingsMessage = "Dashboard start tab saved.";
            }
            catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                settingsMessage = "Dashboard start tab could not be saved. Try resetting the database to first run.";
            }
        }
    }

    private async Task ChangeDefaultAllSkillsGraphSelectionAsync(ChangeEventArgs args)
    {
        if (isDisposed)
        {
            return;
        }

        if (Enum.TryParse<AllSkillsGraphSelection>(args.Value?.ToString(), out var selection))
        {
            try
            {
                await AppSettingsState.UpdateDefaultAllSkillsGraphSelectionAsync(selection, componentLifetimeCancellation.Token);
                if (isDisposed) { return; }
                settingsMessage = "All-skills graph default saved.";
            }
            catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                settingsMessage = "All-skills graph default could not be saved. Try resetting the database to first run.";
            }
        }
    }

    private async Task ChangePrimarySkillGainColumnAsync(ChangeEventArgs args)
    {
        if (isDisposed)
        {
            return;
        }

        if (Enum.TryParse<SkillGainComparisonColumn>(args.Value?.ToString(), out var column))
        {
            try
            {
                await AppSettingsState.UpdatePrimarySkillGainColumnAsync(column, componentLifetimeCancellation.Token);
                if (isDisposed) { return; }
                settingsMessage = "First skill comparison column saved.";
            }
            catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                settingsMessage = "Skill comparison column could not be saved. Try resetting the database to first run.";
            }
        }
    }

    private async Task ChangeSecondarySkillGainColumnAsync(ChangeEventArgs args)
    {
        if (isDisposed)
        {
            return;
        }

        if (Enum.TryParse<SkillGainComparisonColumn>(args.Value?.ToString(), out var column))
        {
            try
            {
                await AppSettingsState.UpdateSecondarySkillGainColumnAsync(column, componentLifetimeCancellation.Token);
                if (isDisposed) { return; }
                settingsMessage = "Second skill comparison column saved.";
            }
            catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                settingsMessage = "Skill comparison column could not be saved. Try resetting the database to first run.";
            }
        }
    }

    private async Task CreateProfileAsync()
    {
        if (isDisposed)
        {
            return;
        }

        try
        {
            await ProfileState.CreateProfileAsync(profileModel.DisplayName, componentLifetimeCancellation.Token);
        }
        catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
        {
            return;
        }
        if (isDisposed) { return; }
        profileModel.DisplayName = string.Empty;
    }

    private async Task AddCharacterAsync()
    {
        if (isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;

        characterMessage = null;
        isAddingCharacter = true;

        try
        {
            var result = await ProfileState.AddCharacterAsync(characterModel.DisplayName, cancellationToken);

            if (isDisposed || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            characterMessage = result == AddCharacterResult.Added
                ? "Character added and automatic baseline snapshot saved. Daily reset tracking can begin immediately."
                : GetAddCharacterMessage(result);

            if (result == AddCharacterResult.Added)
            {
                characterModel.DisplayName = string.Empty;
                await LoadDataSummaryAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            if (!isDisposed)
            {
                isAddingCharacter = false;
            }
        }
    }

    private async Task SetMainCharacterAsync(Guid characterId)
    {
        if (isDisposed)
        {
            return;
        }

        try
        {
            await ProfileState.SetMainCharacterAsync(characterId, componentLifetimeCancellation.Token);
        }
        catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
        {
        }
    }

    private void BeginRemoveCharacter(Guid characterId)
    {
        characterPendingRemovalId = characterId;
        removeCharacterConfirmationName = string.Empty;
        removeCharacterAcknowledged = false;
        characterMessage = null;
    }

    private void CancelRemoveCharacter()
    {
        characterPendingRemovalId = null;
        removeCharacterConfirmationName = string.Empty;
        removeCharacterAcknowledged = false;
    }

    private async Task ConfirmRemoveCharacterAsync()
    {
        if (CharacterPendingRemoval is null || !CanConfirmCharacterRemoval)
        {
            return;
        }

        var removedName = CharacterPendingRemoval.DisplayName;
        var cancellationToken = componentLifetimeCancellation.Token;
        bool removed;
        try
        {
            removed = await ProfileState.RemoveCharacterAsync(CharacterPendingRemoval.Id, cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (removed)
        {
            characterMessage = $"{removedName} was removed. Saved XP history for that character was deleted.";
            await LoadDataSummaryAsync(cancellationToken);
        }

        CancelRemoveCharacter();
    }

    private async Task ResetProfileAsync()
    {
        if (!CanDeleteProfile)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;

        try
        {
            await ProfileState.ResetAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        profileModel.DisplayName = string.Empty;
        characterModel.DisplayName = string.Empty;
        characterMessage = null;
        developerMessage = null;
        deleteProfileConfirmationName = string.Empty;
        deleteProfileAcknowledged = false;
        clearXpHistoryConfirmation = string.Empty;
        clearXpHistoryAcknowledged = false;
        CancelBackupImport();
        CancelRemoveCharacter();
        await LoadDataSummaryAsync(cancellationToken);
    }

    private async Task ResetDatabaseToFirstRunAsync()
    {
        if (!IsDevelopmentBuild)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;

        try
        {
            await DevelopmentDatabaseStore.ResetDatabaseAsync(cancellationToken);
            await ProfileState.ReloadAsync(cancellationToken);
            await AppSettingsState.ReloadAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        profileModel.DisplayName = string.Empty;
        characterModel.DisplayName = string.Empty;
        characterMessage = null;
        developerMessage = "RuneGains is back to the first-run setup state.";
        dataManagementMessage = null;
        deleteProfileConfirmationName = string.Empty;
        deleteProfileAcknowledged = false;
        clearXpHistoryConfirmation = string.Empty;
        clearXpHistoryAcknowledged = false;
        CancelBackupImport();
        CancelRemoveCharacter();
        await LoadDataSummaryAsync(cancellationToken);
    }

    private async Task LoadDataSummaryAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var summary = await DataManagementStore.GetDataSummaryAsync(cancellationToken);

            if (isDisposed || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            dataSummary = summary;
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            dataSummary = null;
            dataManagementMessage = "Local data details could not be loaded.";
        }
    }

    private async Task LoadDesktopPreferencesAsync(CancellationToken cancellationToken = default)
    {
        var preferences = await DesktopHostService.GetPreferencesAsync(cancellationToken);

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        desktopHostPreferences = preferences;
        desktopDatabaseDirectoryInput = desktopHostPreferences.CurrentDatabaseDirectory;
    }

    private async Task CheckForUpdatesAsync()
    {
        if (isDisposed || isCheckingForUpdates)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;
        isCheckingForUpdates = true;
        updateMessage = "Checking for updates...";

        try
        {
            await UpdateState.CheckManuallyAsync(cancellationToken);

            if (isDisposed || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            updateMessage = UpdateState.CurrentResult.Status switch
            {
                UpdateCheckStatus.UpdateAvailable => $"RuneGains {UpdateState.CurrentResult.LatestVersion} is available.",
                UpdateCheckStatus.NoUpdate => "RuneGains is up to date.",
                UpdateCheckStatus.CheckFailed => UpdateState.CurrentResult.Message ?? "RuneGains could not check for updates right now.",
                _ => null
            };
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            isCheckingForUpdates = false;
        }
    }

    private async Task DownloadUpdateFromSettingsAsync()
    {
        if (isDisposed)
        {
            return;
        }

        var opened = await UpdateState.OpenDownloadAsync(componentLifetimeCancellation.Token);
        updateMessage = opened ? "Opening the RuneGains update download." : "The update download could not be opened.";
    }

    private string GetUpdateStatusText()
    {
        switch (UpdateState.CurrentResult.Status)
        {
            case UpdateCheckStatus.UpdateAvailable:
                return $"Latest version: {UpdateState.CurrentResult.LatestVersion}.";
            case UpdateCheckStatus.NoUpdate when !string.IsNullOrWhiteSpace(UpdateState.CurrentResult.LatestVersion):
                return $"Latest version: {UpdateState.CurrentResult.LatestVersion}.";
            case UpdateCheckStatus.CheckFailed:
                return UpdateState.CurrentResult.Message ?? "The last update check failed.";
        }

        return UpdateState.Preferences.LastAutomaticUpdateCheckAtUtc is { } lastChecked
            ? $"Last checked: {lastChecked.LocalDateTime:g}."
            : "RuneGains checks automatically once per day while the desktop app is open.";
    }

    private async Task CopyDatabasePathAsync()
    {
        if (dataSummary is null || isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;
        bool copied;
        try
        {
            copied = await DataManagementActions.CopyTextAsync(dataSummary.DatabasePath, cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        dataManagementMessage = copied ? "Saved data location copied." : "Copying the saved data location is not available here.";
    }

    private async Task CopyDatabaseFolderAsync()
    {
        if (dataSummary is null || isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;
        bool copied;
        try
        {
            copied = await DataManagementActions.CopyTextAsync(dataSummary.DatabaseDirectory, cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        dataManagementMessage = copied ? "Saved data folder copied." : "Copying the saved data folder is not available here.";
    }

    private async Task OpenDatabaseFolderAsync()
    {
        if (dataSummary is null || isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;
        bool opened;
        try
        {
            opened = await DataManagementActions.OpenFolderAsync(dataSummary.DatabaseDirectory, cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        dataManagementMessage = opened ? "Saved data folder opened." : "Saved data folder could not be opened.";
    }

    private async Task ExportBackupAsync()
    {
        if (dataSummary is null || IsBackupOperationRunning || isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;
        isExportingBackup = true;
        dataManagementMessage = null;

        try
        {
            var backupDirectory = await DataManagementActions.BrowseForFolderAsync(dataSummary.DatabaseDirectory, cancellationToken);

            if (isDisposed || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(backupDirectory))
            {
                dataManagementMessage = "Backup export was canceled or is not available here.";
                return;
            }

            var backupFileName = $"runegains-backup-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.db";
            var backupPath = Path.Combine(backupDirectory, backupFileName);
            await DataManagementStore.BackupDatabaseAsync(backupPath, cancellationToken);
            await AppSettingsState.MarkBackupExportedAsync(DateTimeOffset.UtcNow, cancellationToken);

            if (isDisposed || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            dataManagementMessage = $"Backup exported to {backupPath}.";
            await LoadDataSummaryAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            dataManagementMessage = "Backup export failed. Try another folder.";
        }
        finally
        {
            if (!isDisposed)
            {
                isExportingBackup = false;
            }
        }
    }

    private async Task DismissBackupReminderAsync()
    {
        if (isDisposed)
        {
            return;
        }

        try
        {
            await AppSettingsState.DismissBackupReminderAsync(DateTimeOffset.UtcNow, componentLifetimeCancellation.Token);
            if (isDisposed) { return; }
            dataManagementMessage = "Backup reminder dismissed for 7 days.";
        }
        catch (OperationCanceledException) when (isDisposed || componentLifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            dataManagementMessage = "Backup reminder could not be dismissed. Try again after reopening Settings.";
        }
    }

    private async Task BeginImportBackupAsync()
    {
        if (IsBackupOperationRunning || isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;
        isImportingBackup = true;
        dataManagementMessage = null;

        try
        {
            var selectedPath = await DataManagementActions.PickDatabaseFileAsync(cancellationToken);

            if (isDisposed || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                dataManagementMessage = "Backup import was canceled or is not available here.";
                return;
            }

            pendingBackupImportPath = selectedPath;
            restoreBackupConfirmation = string.Empty;
            restoreBackupAcknowledged = false;
            dataManagementMessage = "Review the selected backup before restoring.";
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            dataManagementMessage = "Backup import failed. Your current RuneGains data was not changed.";
        }
        finally
        {
            if (!isDisposed)
            {
                isImportingBackup = false;
            }
        }
    }

    private void CancelBackupImport()
    {
        pendingBackupImportPath = null;
        restoreBackupConfirmation = string.Empty;
        restoreBackupAcknowledged = false;
    }

    private async Task RestoreBackupAsync()
    {
        if (!CanRestoreBackup || string.IsNullOrWhiteSpace(pendingBackupImportPath) || isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;
        isImportingBackup = true;
        dataManagementMessage = null;

        try
        {
            await DataManagementStore.RestoreDatabaseAsync(pendingBackupImportPath, cancellationToken);
            await ProfileState.ReloadAsync(cancellationToken);
            await AppSettingsState.ReloadAsync(cancellationToken);
            await LoadDesktopPreferencesAsync(cancellationToken);
            await LoadDataSummaryAsync(cancellationToken);

            if (isDisposed || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            profileModel.DisplayName = string.Empty;
            characterModel.DisplayName = string.Empty;
            characterMessage = null;
            developerMessage = null;
            deleteProfileConfirmationName = string.Empty;
            deleteProfileAcknowledged = false;
            clearXpHistoryConfirmation = string.Empty;
            clearXpHistoryAcknowledged = false;
            CancelRemoveCharacter();
            CancelBackupImport();
            dataManagementMessage = "Backup restored. Local RuneGains data was replaced with the selected backup.";
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            dataManagementMessage = "Backup import failed. Your current RuneGains data was not changed.";
        }
        finally
        {
            if (!isDisposed)
            {
                isImportingBackup = false;
            }
        }
    }

    private async Task ClearXpHistoryAsync()
    {
        if (!CanClearXpHistory || isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;

        try
        {
            await DataManagementStore.ClearXpHistoryAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        clearXpHistoryConfirmation = string.Empty;
        clearXpHistoryAcknowledged = false;
        dataManagementMessage = "Saved XP history cleared. Profile, characters, and settings were kept.";
        await LoadDataSummaryAsync(cancellationToken);
    }

    private async Task ChangeStartWithWindowsAsync(bool startWithWindows)
    {
        if (isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;

        try
        {
            await DesktopHostService.UpdateStartWithWindowsAsync(startWithWindows, cancellationToken);
            await LoadDesktopPreferencesAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        desktopMessage = startWithWindows ? "RuneGains will start with Windows." : "RuneGains will no longer start with Windows.";
    }

    private async Task ChangeCloseMinimizesToTrayAsync(bool closeMinimizesToTray)
    {
        if (isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;

        try
        {
            await DesktopHostService.UpdateCloseMinimizesToTrayAsync(closeMinimizesToTray, cancellationToken);
            await LoadDesktopPreferencesAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        desktopMessage = closeMinimizesToTray ? "Closing RuneGains now minimizes it to the tray." : "Closing RuneGains now fully exits the desktop app.";
    }

    private async Task ChangeLaunchMinimizedToTrayAsync(bool launchMinimizedToTray)
    {
        if (isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;

        try
        {
            await DesktopHostService.UpdateLaunchMinimizedToTrayAsync(launchMinimizedToTray, cancellationToken);
            await LoadDesktopPreferencesAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        desktopMessage = launchMinimizedToTray ? "RuneGains will launch minimized to the tray on the next start." : "RuneGains will show the main window on the next start.";
    }

    private async Task ChangeDatabaseDirectoryAsync()
    {
        if (isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;
        DesktopDatabaseLocationChangeResult result;

        try
        {
            result = await DesktopHostService.ChangeDatabaseDirectoryAsync(desktopDatabaseDirectoryInput, cancellationToken);
            await LoadDesktopPreferencesAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        desktopMessage = result.Message;
    }

    private async Task BrowseDatabaseDirectoryAsync()
    {
        if (isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;
        string? selectedDirectory;

        try
        {
            selectedDirectory = await DataManagementActions.BrowseForFolderAsync(desktopDatabaseDirectoryInput, cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(selectedDirectory))
        {
            desktopMessage = "Folder browse was canceled or is not available here.";
            return;
        }

        desktopDatabaseDirectoryInput = selectedDirectory;
        desktopMessage = "Database folder selected. Save to switch on the next full launch.";
    }

    private string GetSettingsTabClass(SettingsTab tab) =>
        activeSettingsTab == tab ? "settings-tab active" : "settings-tab";

    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / 1024d / 1024d:N1} MB";
        }

        if (bytes < 1024)
        {
            return $"{bytes:N0} B";
        }

        return $"{bytes / 1024d:N1} KB";
    }

    private static string FormatBoolean(bool value) => value ? "Yes" : "No";

    private static string GetSkillGainColumnLabel(SkillGainComparisonColumn column) =>
        column switch
        {
            SkillGainComparisonColumn.ThisWeek => "This week",
            SkillGainComparisonColumn.ThisMonth => "This month",
            SkillGainComparisonColumn.ThisYear => "This year",
            _ => column.ToString()
        };

    private static string GetAddCharacterMessage(AddCharacterResult result) =>
        result switch
        {
            AddCharacterResult.CharacterLimitReached => $"You can track up to {MaxTrackedCharacters} characters for now.",
            AddCharacterResult.DuplicateDisplayName => "That character is already in your profile.",
            AddCharacterResult.HiscoresUnavailable => "No public hiscores profile was found for that character. Check the name before adding it.",
            AddCharacterResult.SnapshotSaveFailed => "RuneGains found that character, but could not save the automatic baseline snapshot. Try again before daily tracking begins.",
            _ => "The character could not be added."
        };

    private sealed class ProfileSetupModel
    {
        [Required]
        [StringLength(32, MinimumLength = 1)]
        public string DisplayName { get; set; } = string.Empty;
    }

    private sealed class CharacterSetupModel
    {
        [Required]
        [StringLength(12, MinimumLength = 1)]
        public string DisplayName { get; set; } = string.Empty;
    }

    private enum SettingsTab
    {
        Application = 0,
        Dashboard = 1,
        Characters = 2,
        DataManagement = 3
    }
}
