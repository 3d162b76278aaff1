/*
 * Holds the user's display and backup preferences as one immutable record. Each With method
 * returns a copy made by a `with` expression that differs from the original in a single property
 * and leaves the original unchanged, so callers replace the whole value rather than mutate it.
 * Default supplies the starting values.
 */
namespace RuneGains.App.Services;

public sealed record ApplicationSettings(
    TimeDisplayMode TimeDisplayMode,
    bool ShowResetTimestamps,
    DashboardStartTab DefaultDashboardTab,
    AllSkillsGraphSelection DefaultAllSkillsGraphSelection,
    bool EnableVirtualLevels,
    bool ShowSkillProgressBars,
    SkillGainComparisonColumn PrimarySkillGainColumn,
    SkillGainComparisonColumn SecondarySkillGainColumn,
    bool CompactMode,
    ThemePreset ThemePreset,
    DateTimeOffset? LastBackupExportedAtUtc,
    DateTimeOffset? BackupReminderDismissedAtUtc,
    Guid? SelectedDisplayCharacterId = null)
{
    /// <summary>
    /// Positional order matters here: the two unlabelled true values after the graph selection are
    /// EnableVirtualLevels and ShowSkillProgressBars, the false is CompactMode, and both backup
    /// timestamps start null. SelectedDisplayCharacterId is omitted, so it takes its null default.
    /// </summary>
    public static ApplicationSettings Default { get; } = new(
        TimeDisplayMode.Local,
        true,
        DashboardStartTab.Daily,
        AllSkillsGraphSelection.All,
        true,
        true,
        SkillGainComparisonColumn.Today,
        SkillGainComparisonColumn.Yesterday,
        false,
        ThemePreset.WarmGold,
        null,
        null);

    public ApplicationSettings WithTimeDisplayMode(TimeDisplayMode mode) => this with
    {
        TimeDisplayMode = mode
    };

    public ApplicationSettings WithShowResetTimestamps(bool showResetTimestamps) => this with
    {
        ShowResetTimestamps = showResetTimestamps
    };

    public ApplicationSettings WithDefaultDashboardTab(DashboardStartTab defaultDashboardTab) => this with
    {
        DefaultDashboardTab = defaultDashboardTab
    };

    public ApplicationSettings WithDefaultAllSkillsGraphSelection(AllSkillsGraphSelection defaultAllSkillsGraphSelection) => this with
    {
        DefaultAllSkillsGraphSelection = defaultAllSkillsGraphSelection
    };

    public ApplicationSettings WithEnableVirtualLevels(bool enableVirtualLevels) => this with
    {
        EnableVirtualLevels = enableVirtualLevels
    };

    public ApplicationSettings WithShowSkillProgressBars(bool showSkillProgressBars) => this with
    {
        ShowSkillProgressBars = showSkillProgressBars
    };

    public ApplicationSettings WithPrimarySkillGainColumn(SkillGainComparisonColumn column) => this with
    {
        PrimarySkillGainColumn = column
    };

    public ApplicationSettings WithSecondarySkillGainColumn(SkillGainComparisonColumn column) => this with
    {
        SecondarySkillGainColumn = column
    };

    public ApplicationSettings WithCompactMode(bool compactMode) => this with
    {
        CompactMode = compactMode
    };

    public ApplicationSettings WithThemePreset(ThemePreset themePreset) => this with
    {
        ThemePreset = themePreset
    };

    /// <summary>
    /// This and the next method only set a timestamp; neither can clear a backup timestamp back to
    /// null, because both take a non-nullable DateTimeOffset.
    /// </summary>
    public ApplicationSettings WithLastBackupExportedAtUtc(DateTimeOffset exportedAtUtc) => this with
    {
        LastBackupExportedAtUtc = exportedAtUtc
    };

    public ApplicationSettings WithBackupReminderDismissedAtUtc(DateTimeOffset dismissedAtUtc) => this with
    {
        BackupReminderDismissedAtUtc = dismissedAtUtc
    };

    /// <summary>
    /// Takes a non-null Guid, so once a character is selected this path cannot return the property
    /// to null; only Default or a newly constructed record has it unset.
    /// </summary>
    public ApplicationSettings WithSelectedDisplayCharacterId(Guid characterId) => this with
    {
        SelectedDisplayCharacterId = characterId
    };
}
