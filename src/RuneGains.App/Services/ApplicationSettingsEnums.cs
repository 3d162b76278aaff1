/*
 * Choice sets for application settings: theme, time display, starting dashboard tab, skill graph
 * grouping, comparison columns and analytics range, plus the outcome of an update check.
 */
namespace RuneGains.App.Services;

public enum ThemePreset
{
    WarmGold,
    DarkMetal,
    Parchment,
    RuneStone
}

public enum TimeDisplayMode
{
    Local,
    Utc
}

public enum DashboardStartTab
{
    Daily,
    SkillGraph,
    Ledger
}

public enum AllSkillsGraphSelection
{
    All,
    Combat,
    Gathering,
    Artisan,
    Support,
    None
}

public enum UpdateCheckStatus
{
    NotChecked,
    NoUpdate,
    UpdateAvailable,
    CheckFailed
}

public enum SkillGainComparisonColumn
{
    Today,
    Yesterday,
    ThisWeek,
    ThisMonth,
    ThisYear
}

public enum SkillAnalyticsRange
{
    SevenDays,
    ThirtyDays,
    NinetyDays,
    All
}
