/*
 * Keeps the current ApplicationSettings in memory for the session and writes every change through
 * IApplicationSettingsStore. Until InitializeAsync or another load, save or reset runs,
 * CurrentSettings is Default and IsLoaded is false. Each Update, Mark and Dismiss method builds a
 * modified copy from CurrentSettings and hands it to SaveAsync, which persists first and only then
 * swaps in the new value and raises SettingsChanged. Reload and reset also notify listeners, but
 * InitializeAsync does not.
 */
namespace RuneGains.App.Services;

public sealed class ApplicationSettingsSessionState
{
    private readonly IApplicationSettingsStore settingsStore;

    public ApplicationSettingsSessionState(IApplicationSettingsStore settingsStore)
    {
        this.settingsStore = settingsStore;
        // Readers see Default, not null, before any load completes.
        CurrentSettings = ApplicationSettings.Default;
    }

    /// <summary>
    /// Raised with no arguments after a reload, a reset or a save that finished; handlers read
    /// CurrentSettings to get the new value.
    /// </summary>
    public event Action? SettingsChanged;

    public ApplicationSettings CurrentSettings { get; private set; }

    public bool IsLoaded { get; private set; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Loads at most once; later calls return without reading the store, so ReloadAsync is the
        // way to read it again.
        if (IsLoaded)
        {
            return;
        }

        CurrentSettings = await settingsStore.LoadSettingsAsync(cancellationToken);
        IsLoaded = true;
    }

    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        CurrentSettings = await settingsStore.LoadSettingsAsync(cancellationToken);
        IsLoaded = true;
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// Example: with Default loaded, passing a new mode saves a copy whose other twelve values
    /// match Default, and if the store throws, CurrentSettings keeps its old value.
    /// </summary>
    public async Task UpdateTimeDisplayModeAsync(TimeDisplayMode mode, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithTimeDisplayMode(mode), cancellationToken);
    }

    public async Task UpdateShowResetTimestampsAsync(bool showResetTimestamps, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithShowResetTimestamps(showResetTimestamps), cancellationToken);
    }

    public async Task UpdateDefaultDashboardTabAsync(DashboardStartTab tab, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithDefaultDashboardTab(tab), cancellationToken);
    }

    public async Task UpdateDefaultAllSkillsGraphSelectionAsync(AllSkillsGraphSelection selection, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithDefaultAllSkillsGraphSelection(selection), cancellationToken);
    }

    public async Task UpdateEnableVirtualLevelsAsync(bool enableVirtualLevels, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithEnableVirtualLevels(enableVirtualLevels), cancellationToken);
    }

    public async Task UpdateShowSkillProgressBarsAsync(bool showSkillProgressBars, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithShowSkillProgressBars(showSkillProgressBars), cancellationToken);
    }

    public async Task UpdatePrimarySkillGainColumnAsync(SkillGainComparisonColumn column, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithPrimarySkillGainColumn(column), cancellationToken);
    }

    public async Task UpdateSecondarySkillGainColumnAsync(SkillGainComparisonColumn column, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithSecondarySkillGainColumn(column), cancellationToken);
    }

    public async Task UpdateCompactModeAsync(bool compactMode, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithCompactMode(compactMode), cancellationToken);
    }

    public async Task UpdateThemePresetAsync(ThemePreset themePreset, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithThemePreset(themePreset), cancellationToken);
    }

    public async Task MarkBackupExportedAsync(DateTimeOffset exportedAtUtc, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithLastBackupExportedAtUtc(exportedAtUtc), cancellationToken);
    }

    public async Task DismissBackupReminderAsync(DateTimeOffset dismissedAtUtc, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithBackupReminderDismissedAtUtc(dismissedAtUtc), cancellationToken);
    }

    public async Task UpdateSelectedDisplayCharacterAsync(Guid characterId, CancellationToken cancellationToken = default)
    {
        await SaveAsync(CurrentSettings.WithSelectedDisplayCharacterId(characterId), cancellationToken);
    }

    public async Task ResetAsync(CancellationToken cancellationToken = default)
    {
        // The store is reset before the in-memory value changes, so if it throws, CurrentSettings
        // and listeners are left as they were. Afterwards Default is assigned directly instead of
        // reloading from the store.
        await settingsStore.ResetSettingsAsync(cancellationToken);
        CurrentSettings = ApplicationSettings.Default;
        IsLoaded = true;
        SettingsChanged?.Invoke();
    }

    private async Task SaveAsync(ApplicationSettings settings, CancellationToken cancellationToken)
    {
        // Persisting comes first so that a failed or cancelled save leaves CurrentSettings
        // unchanged and raises no event. IsLoaded is set here too, so saving before
        // InitializeAsync marks the session loaded and a later InitializeAsync will not read the
        // store.
        await settingsStore.SaveSettingsAsync(settings, cancellationToken);
        CurrentSettings = settings;
        IsLoaded = true;
        SettingsChanged?.Invoke();
    }
}
