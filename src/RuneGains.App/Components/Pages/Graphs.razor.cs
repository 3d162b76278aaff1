/*
 * Loads an experience-tracking summary for one character of the current profile and exposes parts
 * of it (rank trend, skill breakdown, per-skill trends, goal projections) to the page markup.
 * Startup loads the profile and redirects home if there is none, then loads settings, picks a
 * character and loads its summary. A character switch cancels the previous switch, bumps
 * `loadVersion`, clears the view, saves the choice and reloads. A load writes its results only if
 * its captured version still equals `loadVersion`, so a slow earlier load cannot overwrite a newer
 * one.
 */
using Microsoft.AspNetCore.Components;
using RuneGains.App.Components.Charts;
using RuneGains.App.Services;
using RuneGains.Domain.Models;

namespace RuneGains.App.Components.Pages;

[Route("/graphs")]
public partial class Graphs : IDisposable
{
    /// <summary>
    /// Cancelled in Dispose; each switch token is linked to it, so disposal also stops in-flight
    /// switch work.
    /// </summary>
    private readonly CancellationTokenSource componentLifetimeCancellation = new();
    /// <summary>
    /// Null until the first switch; replaced on every switch so only the newest switch keeps a live
    /// token.
    /// </summary>
    private CancellationTokenSource? characterSwitchCancellation;
    private XpTrackingSummary liveSummary = XpTrackingSummary.Empty;
    private string? selectedCharacterId;
    private string? trackingMessage;
    private bool isLoading;
    private bool hasLoadedOnce;
    private bool isDisposed;
    /// <summary>
    /// Incremented on each character switch; loads capture it and compare on completion to decide
    /// whether their results still apply.
    /// </summary>
    private int loadVersion;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private XpTrackingService XpTrackingService { get; set; } = default!;

    [Inject]
    private ApplicationSettingsSessionState AppSettingsState { get; set; } = default!;

    [Inject]
    private ProfileSessionState ProfileState { get; set; } = default!;

    private IReadOnlyList<RuneScapeCharacter> TrackedCharacters =>
        ProfileState.CurrentProfile?.Characters ?? [];

    /// <summary>
    /// Falls back to the profile's main character when `selectedCharacterId` is null or matches no
    /// tracked character's Id string.
    /// </summary>
    private RuneScapeCharacter? SelectedCharacter =>
        TrackedCharacters.FirstOrDefault(character => character.Id.ToString() == selectedCharacterId)
        ?? ProfileState.CurrentProfile?.MainCharacter;

    /// <summary>
    /// SelectCharacterAsync resets `hasLoadedOnce`, so every switch shows the initial-load state
    /// again until its load finishes.
    /// </summary>
    private bool IsInitialPageLoad => isLoading && !hasLoadedOnce;
    private IReadOnlyList<GainChartPoint> OverallRankTrendPoints => liveSummary.OverallRankTrend;
    private IReadOnlyList<GainChartPoint> SkillBreakdownPoints => liveSummary.SkillBreakdown;
    private IReadOnlyList<SkillTrendSeries> AllSkillTrendSeries => liveSummary.AllSkillTrends;

    private GainChartPoint? TopSkillPoint =>
        SkillBreakdownPoints.FirstOrDefault();

    private string SkillBreakdownSummary =>
        TopSkillPoint is null ? "Waiting for experience gains" : $"{TopSkillPoint.Label} is carrying the ledger";

    private string OverallRankTrendSummary =>
        liveSummary.LatestSnapshot is null
            ? "Rank history appears after your first saved snapshot"
            : $"Current overall rank: {FormatNumber(liveSummary.LatestSnapshot.Overall.Rank)}";

    private string AllSkillsTrendSummary =>
        liveSummary.LatestSnapshot is null
            ? "Baseline snapshot required before gains can be tracked."
            : "Last 30 daily reset windows";

    /// <summary>
    /// Recomputed on each access: projections are rebuilt with the current virtual-level setting,
    /// those without a pace or remaining experience are dropped, and the soonest eight are kept,
    /// ties going to the higher daily average, then the skill name.
    /// </summary>
    private IReadOnlyList<SkillGoalProjection> NextProjectedGoals =>
        liveSummary.SkillGoalProjections
            .Select(GetDisplayProjection)
            .Where(projection => projection.EstimatedDays.HasValue && projection.RemainingExperience > 0)
            .OrderBy(projection => projection.EstimatedDays)
            .ThenByDescending(projection => projection.AverageExperiencePerActiveDay)
            .ThenBy(projection => projection.SkillName)
            .Take(8)
            .ToArray();

    protected override async Task OnInitializedAsync()
    {
        var cancellationToken = componentLifetimeCancellation.Token;

        // The filters swallow these exceptions only once the page is disposed or its token is
        // cancelled; otherwise they propagate.
        try
        {
            await ProfileState.InitializeAsync(cancellationToken);

            if (!ProfileState.HasProfile)
            {
                Navigation.NavigateTo("/", forceLoad: false);
                return;
            }

            // Settings must be loaded before ResolveSelectedCharacterId reads `CurrentSettings`.
            await AppSettingsState.InitializeAsync(cancellationToken);
            selectedCharacterId = ResolveSelectedCharacterId();
            // Passes the current version, so a switch that starts during this load supersedes it.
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

    private async Task SelectCharacterAsync(ChangeEventArgs args)
    {
        // Stops the previous switch's save and load before its token source is replaced.
        characterSwitchCancellation?.Cancel();
        characterSwitchCancellation?.Dispose();
        characterSwitchCancellation = CancellationTokenSource.CreateLinkedTokenSource(componentLifetimeCancellation.Token);

        var cancellationToken = characterSwitchCancellation.Token;
        var currentLoadVersion = ++loadVersion;
        selectedCharacterId = args.Value?.ToString();
        trackingMessage = null;
        // The view is cleared and re-rendered before any await, so stale data from the old
        // character is never shown beside the new selection.
        liveSummary = XpTrackingSummary.Empty;
        hasLoadedOnce = false;
        isLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // Saving runs first but swallows its own failures, so the load still runs if the
            // setting cannot be stored.
            await PersistSelectedCharacterAsync(selectedCharacterId, cancellationToken);
            await LoadSummaryAsync(cancellationToken, currentLoadVersion);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
        }
    }

    private async Task LoadSummaryAsync(CancellationToken cancellationToken, int currentLoadVersion)
    {
        // Read at call time, so it reflects the `selectedCharacterId` just set by the caller.
        var character = SelectedCharacter;

        if (character is null)
        {
            if (currentLoadVersion == loadVersion)
            {
                liveSummary = XpTrackingSummary.Empty;
                hasLoadedOnce = true;
                isLoading = false;
            }

            return;
        }

        // A fresh load that finds no character never reaches this point, so that path only clears
        // `isLoading`.
        isLoading = true;

        try
        {
            var summary = await XpTrackingService.GetSummaryAsync(character, DateTimeOffset.UtcNow, cancellationToken);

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
            // Any other failure shows an empty summary with a message, but only if no newer load
            // has started.
            if (currentLoadVersion == loadVersion)
            {
                liveSummary = XpTrackingSummary.Empty;
                trackingMessage = "RuneGains could not load graph data right now. Try reopening the app after checking the tracked character.";
                hasLoadedOnce = true;
            }
        }
        finally
        {
            // A superseded load leaves `isLoading` alone, because the newer load owns it.
            if (currentLoadVersion == loadVersion)
            {
                isLoading = false;
            }
        }
    }

    /// <summary>
    /// Uses the saved character when it is still tracked, otherwise the main character; returns
    /// null if neither exists.
    /// </summary>
    private string? ResolveSelectedCharacterId()
    {
        var savedCharacterId = AppSettingsState.CurrentSettings.SelectedDisplayCharacterId;
        var selectedCharacter = savedCharacterId is null
            ? null
            : TrackedCharacters.FirstOrDefault(character => character.Id == savedCharacterId.Value);
        selectedCharacter ??= ProfileState.CurrentProfile?.MainCharacter;

        return selectedCharacter?.Id.ToString();
    }

    private async Task PersistSelectedCharacterAsync(string? characterId, CancellationToken cancellationToken)
    {
        // A null or non-GUID id is not saved, but the selection still applies for this session.
        if (!Guid.TryParse(characterId, out var parsedCharacterId))
        {
            return;
        }

        try
        {
            await AppSettingsState.UpdateSelectedDisplayCharacterAsync(parsedCharacterId, cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // The graph still renders for this session if settings persistence is temporarily unavailable.
        }
    }

    private SkillGoalProjection GetDisplayProjection(SkillGoalProjection projection)
    {
        var progress = RuneScapeSkillLevelCalculator.GetProgress(
            projection.SkillName,
            projection.Experience,
            AppSettingsState.CurrentSettings.EnableVirtualLevels);
        // For example, 50,000 remaining at 10,000 per active day gives 5 days; a zero or negative
        // average, or nothing remaining, gives null.
        var estimatedDays = projection.AverageExperiencePerActiveDay <= 0 || progress.RemainingExperience <= 0
            ? null
            : (double?)progress.RemainingExperience / projection.AverageExperiencePerActiveDay;

        // Copies the record, replacing only the target, remaining and estimate fields.
        return projection with
        {
            TargetExperience = progress.TargetExperience,
            RemainingExperience = progress.RemainingExperience,
            EstimatedDays = estimatedDays
        };
    }

    private static string FormatEta(SkillGoalProjection? projection)
    {
        // A null projection and one with no estimate both show "No pace".
        if (projection?.EstimatedDays is null)
        {
            return "No pace";
        }

        return FormatEtaDays(projection.EstimatedDays.Value);
    }

    /// <summary>
    /// Each bucket rounds up, so 13.2 days gives "2w" and 40 days gives "6w".
    /// </summary>
    private static string FormatEtaDays(double estimatedDays)
    {
        // Anything up to one day, including zero or negative values, shows "Today".
        if (estimatedDays <= 1)
        {
            return "Today";
        }

        if (estimatedDays <= 13)
        {
            return $"{Math.Ceiling(estimatedDays)}d";
        }

        if (estimatedDays <= 56)
        {
            return $"{Math.Ceiling(estimatedDays / 7d)}w";
        }

        // Months are 30-day blocks, so 57 days gives "2mo" and 365 gives "13mo".
        if (estimatedDays <= 365)
        {
            return $"{Math.Ceiling(estimatedDays / 30d)}mo";
        }

        return ">1y";
    }

    /// <summary>
    /// Uses the current culture's group separator with no decimals.
    /// </summary>
    private static string FormatNumber(long value) =>
        value.ToString("N0");

    public void Dispose()
    {
        // Set before cancelling, so the exception filters in awaiting methods see the disposal and
        // swallow the resulting cancellations.
        isDisposed = true;
        characterSwitchCancellation?.Cancel();
        characterSwitchCancellation?.Dispose();
        componentLifetimeCancellation.Cancel();
    }
}
