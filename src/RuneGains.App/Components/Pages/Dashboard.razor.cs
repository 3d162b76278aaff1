/*
 * Runs the start page: it loads the profile and then the settings, picks the saved or main
 * character, asks the desktop host for its automation status, and fetches that character's XP
 * summary for the markup to show through the derived lists and format helpers. A character switch
 * cancels the previous switch's token and increments loadVersion, and each load captures the
 * version it started with, so only the newest load writes liveSummary, trackingMessage,
 * hasLoadedOnce and isLoading. Dispose sets isDisposed before cancelling, and the catch filters
 * swallow cancellation-type exceptions only in that case or once the token is cancelled.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using RuneGains.App.Services;
using RuneGains.Domain.Models;

namespace RuneGains.App.Components.Pages;

[Route("/")]
public partial class Dashboard : IDisposable
{
    /// <summary>
    /// Compared with ordinal equality in SkillRows and GetDisplayLevel, so the summary's overall
    /// row must carry exactly this name to sort first and to get the summed virtual level.
    /// </summary>
    private const string OverallSkillName = "Overall";
    /// <summary>
    /// Take keeps the summary's own order, so the ledger shows the first eight entries in the order
    /// the summary gives them.
    /// </summary>
    private const int LedgerEntryCount = 8;

    /// <summary>
    /// Cancelled only in Dispose; each switch's source is linked to it, so this one token ends
    /// every load the page starts.
    /// </summary>
    private readonly CancellationTokenSource componentLifetimeCancellation = new();
    /// <summary>
    /// Null until the first switch; each switch cancels, disposes and replaces it.
    /// </summary>
    private CancellationTokenSource? characterSwitchCancellation;
    /// <summary>
    /// Starts as Empty so the markup can read the lists before any load finishes.
    /// </summary>
    private XpTrackingSummary liveSummary = XpTrackingSummary.Empty;
    private DesktopAutomationStatus? automationStatus;
    /// <summary>
    /// Set from the settings during initialisation and changed afterwards only by SelectTab.
    /// </summary>
    private DashboardStartTab activeTab;
    /// <summary>
    /// Holds the Guid in string form, the form a select element's value arrives in;
    /// SelectedCharacter compares against Id.ToString().
    /// </summary>
    private string? selectedCharacterId;
    /// <summary>
    /// Set only when the current load fails, and cleared at the start of each switch.
    /// </summary>
    private string? trackingMessage;
    /// <summary>
    /// Together with hasLoadedOnce this drives IsInitialPageLoad.
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// Cleared on a switch and set again once the current load ends with a result or with an error.
    /// </summary>
    private bool hasLoadedOnce;
    /// <summary>
    /// Read by every catch filter, so cancellations after disposal are swallowed even if a token
    /// was not cancelled.
    /// </summary>
    private bool isDisposed;
    /// <summary>
    /// The initial load passes the value it finds here, and each switch increments it first; a load
    /// writes state only while its captured value still equals this field.
    /// </summary>
    private int loadVersion;

    [Inject]
    private XpTrackingService XpTrackingService { get; set; } = default!;

    [Inject]
    private IDesktopHostService DesktopHostService { get; set; } = default!;

    [Inject]
    private ApplicationSettingsSessionState AppSettingsState { get; set; } = default!;

    [Inject]
    private ProfileSessionState ProfileState { get; set; } = default!;

    /// <summary>
    /// Read on each access rather than cached, so every render sees the session's current settings.
    /// </summary>
    private ApplicationSettings Settings => AppSettingsState.CurrentSettings;

    /// <summary>
    /// An empty list when there is no profile, which makes SelectedCharacter fall straight to the
    /// main character.
    /// </summary>
    private IReadOnlyList<RuneScapeCharacter> TrackedCharacters =>
        ProfileState.CurrentProfile?.Characters ?? [];

    /// <summary>
    /// Falls back to the profile's main character when the id is null or matches no tracked
    /// character.
    /// </summary>
    private RuneScapeCharacter? SelectedCharacter =>
        TrackedCharacters.FirstOrDefault(character => character.Id.ToString() == selectedCharacterId)
        ?? ProfileState.CurrentProfile?.MainCharacter;

    /// <summary>
    /// True while a load runs before any result for the current selection; a switch clears
    /// hasLoadedOnce, so it turns true again for the new character.
    /// </summary>
    private bool IsInitialPageLoad => isLoading && !hasLoadedOnce;

    /// <summary>
    /// The Overall row leads; the skills keep the order the summary gives them.
    /// </summary>
    private IReadOnlyList<SkillXpGainRow> SkillRows =>
        liveSummary.SkillGains
            .OrderBy(row => row.SkillName != OverallSkillName)
            .ToArray();

    /// <summary>
    /// ToArray builds a new array on every access, so markup that reads this more than once does
    /// the work more than once.
    /// </summary>
    private IReadOnlyList<RecentTimelineEntry> LedgerEntries =>
        liveSummary.RecentTimelineEntries.Take(LedgerEntryCount).ToArray();

    /// <summary>
    /// Errors other than the three filtered exception types propagate to the framework, and those
    /// three propagate too unless the page was disposed or the token was cancelled.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var cancellationToken = componentLifetimeCancellation.Token;

        try
        {
            // The profile goes first because SelectedCharacter and ResolveSelectedCharacterId read
            // from it.
            await ProfileState.InitializeAsync(cancellationToken);
            await AppSettingsState.InitializeAsync(cancellationToken);
            // Set before the early return so the chosen default tab applies even on the first-run
            // panel.
            activeTab = Settings.DefaultDashboardTab;

            // Without a tracked character the first-run panel shows and there is nothing to load.
            if (SelectedCharacter is null)
            {
                // Returns with isLoading and hasLoadedOnce both false, so IsInitialPageLoad stays
                // false and no loading panel appears.
                return;
            }

            // Replaces the null id with the saved character, or with the main character when the
            // saved one no longer matches.
            selectedCharacterId = ResolveSelectedCharacterId();
            // Any failure other than cancellation comes back as Unsupported, so a host without
            // automation does not stop the summary load.
            automationStatus = await LoadAutomationStatusAsync(cancellationToken);
            // Passes the current version; if the user switched character while initialisation was
            // awaiting, this load's results are discarded.
            await LoadSummaryAsync(cancellationToken, loadVersion);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
        }
        catch (InvalidOperationException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Only changes the field; the re-render after the event handler shows the new tab.
    /// </summary>
    private void SelectTab(DashboardStartTab tab)
    {
        activeTab = tab;
    }

    /// <summary>
    /// The new id comes from args.Value; the previous switch, if still running, sees its token
    /// cancelled and drops out through its catch filter.
    /// </summary>
    private async Task SelectCharacterAsync(ChangeEventArgs args)
    {
        // Cancelling the previous switch stops its persist and load; the new source is linked to
        // the component lifetime so disposing the page also cancels it.
        characterSwitchCancellation?.Cancel();
        // Disposed right after Cancel; the old load already holds its token, which stays
        // cancelled.
        characterSwitchCancellation?.Dispose();
        characterSwitchCancellation = CancellationTokenSource.CreateLinkedTokenSource(componentLifetimeCancellation.Token);

        var cancellationToken = characterSwitchCancellation.Token;
        // Each switch bumps the version so a slower, earlier load that finishes late cannot
        // overwrite the summary of the newer selection.
        var currentLoadVersion = ++loadVersion;
        // A null value leaves the id null, and SelectedCharacter then falls back to the main
        // character.
        selectedCharacterId = args.Value?.ToString();
        trackingMessage = null;
        liveSummary = XpTrackingSummary.Empty;
        hasLoadedOnce = false;
        // With hasLoadedOnce false and isLoading true, IsInitialPageLoad becomes true and the page
        // shows its loading state.
        isLoading = true;
        // Renders the cleared state before awaiting, so the previous character's gains vanish at
        // once.
        await InvokeAsync(StateHasChanged);

        try
        {
            // Persisting comes first, but it swallows its own failures, so the load below still
            // runs when saving fails.
            await PersistSelectedCharacterAsync(selectedCharacterId, cancellationToken);
            await LoadSummaryAsync(cancellationToken, currentLoadVersion);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// A failure that is not a cancellation becomes an empty summary plus trackingMessage rather
    /// than an exception.
    /// </summary>
    private async Task LoadSummaryAsync(CancellationToken cancellationToken, int currentLoadVersion)
    {
        // Read at call time, so the load follows whatever selectedCharacterId holds when it
        // begins.
        var character = SelectedCharacter;

        if (character is null)
        {
            // A stale call with no character changes nothing.
            if (currentLoadVersion == loadVersion)
            {
                liveSummary = XpTrackingSummary.Empty;
                hasLoadedOnce = true;
                isLoading = false;
            }

            return;
        }

        // Also set here because the initial load reaches this point without passing through
        // SelectCharacterAsync.
        isLoading = true;

        try
        {
            // Passes the current UTC time; the service cuts its reset windows relative to this
            // moment.
            var summary = await XpTrackingService.GetSummaryAsync(character, DateTimeOffset.UtcNow, cancellationToken);

            // A load that finishes after a newer switch drops its result here.
            if (currentLoadVersion == loadVersion)
            {
                liveSummary = summary;
                hasLoadedOnce = true;
            }
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Only the current load reports an error; a stale failure stays silent.
            if (currentLoadVersion == loadVersion)
            {
                liveSummary = XpTrackingSummary.Empty;
                trackingMessage = "RuneGains could not load XP gains right now. Try reopening the app after checking the tracked character.";
                hasLoadedOnce = true;
            }
        }
        finally
        {
            // A superseded load leaves isLoading to the newer load, which clears it when it
            // finishes.
            if (currentLoadVersion == loadVersion)
            {
                isLoading = false;
            }
        }
    }

    /// <summary>
    /// A host that cannot report its automation is shown as one without automation.
    /// </summary>
    private async Task<DesktopAutomationStatus> LoadAutomationStatusAsync(CancellationToken cancellationToken)
    {
        try
        {
            // When the token is cancelled the exception is not caught here, so it reaches the
            // filters in OnInitializedAsync.
            return await DesktopHostService.GetAutomationStatusAsync(cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return DesktopAutomationStatus.Unsupported;
        }
    }

    /// <summary>
    /// A saved id that no longer matches a tracked character falls back to the main character.
    /// </summary>
    private string? ResolveSelectedCharacterId()
    {
        // A nullable Guid; null means no character was ever saved.
        var savedCharacterId = Settings.SelectedDisplayCharacterId;
        var selectedCharacter = savedCharacterId is null
            ? null
            : TrackedCharacters.FirstOrDefault(character => character.Id == savedCharacterId.Value);
        // Covers both the no-saved-id case and a saved id that matches no tracked character.
        selectedCharacter ??= ProfileState.CurrentProfile?.MainCharacter;

        // Returned in string form to match how SelectedCharacter compares ids.
        return selectedCharacter?.Id.ToString();
    }

    /// <summary>
    /// A null or non-Guid id is not saved; the selection then lasts only for this view.
    /// </summary>
    private async Task PersistSelectedCharacterAsync(string? characterId, CancellationToken cancellationToken)
    {
        // Guid.TryParse returns false for null, so the null id left by a cleared selection is not
        // saved.
        if (!Guid.TryParse(characterId, out var parsedCharacterId))
        {
            return;
        }

        try
        {
            // The saved id is what ResolveSelectedCharacterId picks up on the next visit.
            await AppSettingsState.UpdateSelectedDisplayCharacterAsync(parsedCharacterId, cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // The dashboard still renders for this session if settings persistence is temporarily unavailable.
        }
    }

    /// <summary>
    /// With virtual levels on, a skill shows its level past 99 (120, or 150 for Invention) and
    /// Overall the sum of those levels; otherwise the hiscores level stands.
    /// </summary>
    private int GetDisplayLevel(SkillXpGainRow row)
    {
        // The hiscores level is the level as reported, capped at 99 in normal skills.
        if (!Settings.EnableVirtualLevels)
        {
            return row.Level;
        }

        if (row.SkillName != OverallSkillName)
        {
            // Derived from the row's experience, so it can pass the reported level.
            return RuneScapeSkillLevelCalculator.GetDisplayLevel(row.SkillName, row.Experience, virtualLevelsEnabled: true);
        }

        // The overall level sums every skill in the snapshot, so it needs the whole snapshot
        // rather than just this row.
        return liveSummary.LatestSnapshot is null
            ? row.Level
            : RuneScapeSkillLevelCalculator.GetOverallLevel(liveSummary.LatestSnapshot, virtualLevelsEnabled: true);
    }

    /// <summary>
    /// The progress bar follows the same virtual-level setting as GetDisplayLevel, so level, target
    /// and percent agree.
    /// </summary>
    private SkillLevelProgress GetProgress(SkillXpGainRow row) =>
        RuneScapeSkillLevelCalculator.GetProgress(row.SkillName, row.Experience, Settings.EnableVirtualLevels);

    /// <summary>
    /// The skill segment is the catalog slug for the skill's name.
    /// </summary>
    private string GetSkillHref(SkillXpGainRow row) =>
        $"/characters/{SelectedCharacter?.Id}/skills/{SkillIconCatalog.GetSlug(row.SkillName)}";

    /// <summary>
    /// The active tab gets the extra "active" class.
    /// </summary>
    private string GetTabClass(DashboardStartTab tab) =>
        activeTab == tab ? "settings-tab active" : "settings-tab";

    /// <summary>
    /// Today, and any column the switch does not list, fall through to today's gain.
    /// </summary>
    private static long GetColumnGain(SkillXpGainRow row, SkillGainComparisonColumn column) =>
        column switch
        {
            SkillGainComparisonColumn.Yesterday => row.YesterdayExperienceGained,
            SkillGainComparisonColumn.ThisWeek => row.WeekExperienceGained,
            SkillGainComparisonColumn.ThisMonth => row.MonthExperienceGained,
            SkillGainComparisonColumn.ThisYear => row.YearExperienceGained,
            _ => row.TodayExperienceGained
        };

    /// <summary>
    /// Columns not listed here, such as Yesterday, use the enum member's name as their label.
    /// </summary>
    private static string GetColumnLabel(SkillGainComparisonColumn column) =>
        column switch
        {
            SkillGainComparisonColumn.ThisWeek => "This week",
            SkillGainComparisonColumn.ThisMonth => "This month",
            SkillGainComparisonColumn.ThisYear => "This year",
            _ => column.ToString()
        };

    /// <summary>
    /// Both branches use the current culture for month names and AM/PM; UTC mode adds a "UTC"
    /// suffix, local mode shows local time with no suffix.
    /// </summary>
    private string FormatTimestamp(DateTimeOffset value) =>
        Settings.TimeDisplayMode == TimeDisplayMode.Utc
            ? $"{value.UtcDateTime:MMMM d, yyyy h:mm tt} UTC"
            : value.LocalDateTime.ToString("MMMM d, yyyy h:mm tt");

    /// <summary>
    /// The short form drops the year and time, showing only month and day.
    /// </summary>
    private string FormatShortTimestamp(DateTimeOffset value) =>
        Settings.TimeDisplayMode == TimeDisplayMode.Utc
            ? $"{value.UtcDateTime:MMM d} UTC"
            : value.LocalDateTime.ToString("MMM d");

    /// <summary>
    /// Only positive gains get the "gain" class; zero and negative values get none.
    /// </summary>
    private static string? GetGainClass(long value) =>
        value > 0 ? "gain" : null;

    /// <summary>
    /// Zero and negative values both show "0"; 1234567 shows "+1,234,567" under an English culture.
    /// </summary>
    private static string FormatGain(long value) =>
        value > 0 ? $"+{FormatNumber(value)}" : "0";

    /// <summary>
    /// Ranks of zero or below show as "Unranked".
    /// </summary>
    private static string FormatRank(int rank) =>
        rank > 0 ? FormatNumber(rank) : "Unranked";

    /// <summary>
    /// Invariant culture keeps the decimal point a period; 42.37 gives "42.4%" and 50 gives "50%".
    /// </summary>
    private static string FormatPercent(SkillLevelProgress progress) =>
        progress.Percent.ToString("0.#", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// A CSS width must use a period as decimal point whatever the user's culture; 12.3456 gives
    /// "width: 12.35%;".
    /// </summary>
    private static string FormatProgressStyle(SkillLevelProgress progress) =>
        $"width: {progress.Percent.ToString("0.##", CultureInfo.InvariantCulture)}%;";

    /// <summary>
    /// Uses the current culture's group separator.
    /// </summary>
    private static string FormatNumber(long value) =>
        value.ToString("N0");

    /// <summary>
    /// Marking disposed first makes the catch filters treat in-flight cancellations as expected.
    /// </summary>
    public void Dispose()
    {
        isDisposed = true;
        characterSwitchCancellation?.Cancel();
        characterSwitchCancellation?.Dispose();
        // Cancelling this also cancels any linked source made by a switch.
        componentLifetimeCancellation.Cancel();
    }
}
