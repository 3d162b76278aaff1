/*
 * Renders a routed Blazor page that shows analytics for one skill of one tracked character, chosen
 * by the route's character id and skill slug. Each parameter change and each range-button click
 * runs LoadAsync. LoadAsync waits for the profile and settings session states, resolves the
 * character and the skill name, then asks the XP tracking service for a summary of the selected
 * range. The loaded summary, the error message and the loading flag are the shared state that
 * BuildRenderTree reads to pick a loading panel, an error panel or the full page of cards, reset
 * windows, charts, target pace, training pattern and milestones. Overlapping loads run through a
 * per-load cancellation source linked to a lifetime source that Dispose cancels, and a superseded
 * load's result is dropped. The rest are helpers that turn numbers, ranks, ETAs, progress
 * percentages and timestamps into display text, several of them following the user's settings.
 */
using Microsoft.AspNetCore.Components;
using RuneGains.App.Components.Charts;
using RuneGains.App.Services;
using RuneGains.Domain.Models;
using System.Threading;

namespace RuneGains.App.Components.Pages;

/// <summary>
/// The route matches only when the CharacterId segment parses as a GUID. SkillSlug accepts any text
/// and is checked later against the skill catalog, so an unknown slug still reaches the page and
/// shows the "not recognized" error instead of failing to route.
/// </summary>
[Route("/characters/{CharacterId:guid}/skills/{SkillSlug}")]
public class SkillOverview : ComponentBase, IDisposable
{
    /// <summary>
    /// The order of this list sets the order of the range buttons. SelectedRangeLabel looks labels
    /// up here, so every SkillAnalyticsRange value that selectedRange can hold needs an entry,
    /// because First throws InvalidOperationException when nothing matches.
    /// </summary>
    private static readonly IReadOnlyList<RangeOption> RangeOptions =
    [
        new(SkillAnalyticsRange.SevenDays, "7 days"),
        new(SkillAnalyticsRange.ThirtyDays, "30 days"),
        new(SkillAnalyticsRange.NinetyDays, "90 days"),
        new(SkillAnalyticsRange.All, "All")
    ];

    /// <summary>
    /// Lives as long as the component. Each per-load source is linked to it, so cancelling it in
    /// Dispose also cancels whichever load is in flight.
    /// </summary>
    private readonly CancellationTokenSource componentLifetimeCancellation = new();
    /// <summary>
    /// Belongs to the newest load only. LoadAsync cancels and disposes the previous source before
    /// replacing it, and each load checks its own copied token after every await to learn whether
    /// it has been superseded.
    /// </summary>
    private CancellationTokenSource? loadCancellation;
    private RuneScapeCharacter? character;
    /// <summary>
    /// Null while a load runs or after the character or slug lookup fails. It is assigned before
    /// the empty-history check, so a summary with no latest snapshot is stored but stays hidden
    /// behind the error panel.
    /// </summary>
    private SkillAnalyticsSummary? analytics;
    /// <summary>
    /// Holds the enum's default value until a range button changes it. It is not reset on parameter
    /// changes, so switching to another skill or character reloads with the same range.
    /// </summary>
    private SkillAnalyticsRange selectedRange;
    /// <summary>
    /// When this is non-blank, BuildRenderTree shows the error panel instead of the overview, even
    /// if analytics is set.
    /// </summary>
    private string? errorMessage;
    /// <summary>
    /// Raised at the start of every load and cleared only by the load that is still current. This
    /// keeps the loading panel up while a newer load is running.
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// Set first in Dispose and checked after each await in LoadAsync, so a load that resumes after
    /// teardown returns without writing state.
    /// </summary>
    private bool isDisposed;

    [Parameter]
    public Guid CharacterId { get; set; }

    [Parameter]
    public string SkillSlug { get; set; } = string.Empty;

    /// <summary>
    /// Shown as the browser title. It falls back to a generic title while loading or when nothing
    /// has loaded.
    /// </summary>
    private string PageTitle => analytics is null ? "Skill Overview" : $"{analytics.SkillName} - RuneGains";
    /// <summary>
    /// For example, ThirtyDays maps to "30 days", which the gain card heading then shows as "30
    /// days Gain".
    /// </summary>
    private string SelectedRangeLabel => RangeOptions.First(option => option.Range == selectedRange).Label;
    /// <summary>
    /// Falls to 0 when nothing is loaded or the summary has no latest stat, so the card shows "0"
    /// rather than a blank.
    /// </summary>
    private long CurrentExperience => analytics?.LatestStat?.Experience ?? 0L;
    private int CurrentRank => analytics?.LatestStat?.Rank ?? 0;
    /// <summary>
    /// An overall summary that has a snapshot shows a total level computed from the whole snapshot,
    /// honouring the virtual-levels setting. Every other case, including an overall summary without
    /// a snapshot, uses GetDisplayLevel, which yields 0 when there is no latest stat.
    /// </summary>
    private string CurrentLevelText => analytics is null
        ? "Level: unknown"
        : analytics.IsOverall && analytics.LatestSnapshot is not null
            ? $"Total level: {RuneScapeSkillLevelCalculator.GetOverallLevel(analytics.LatestSnapshot, AppSettingsState.CurrentSettings.EnableVirtualLevels)}"
            : $"Level: {GetDisplayLevel()}";

    /// <summary>
    /// Zero active days gets its own wording, so the card never reads "Across 0 active days".
    /// </summary>
    private string ActiveDaysText => analytics is null
        ? "No activity loaded"
        : analytics.ActiveDays == 0
            ? "No active days in range"
            : $"Across {analytics.ActiveDays} active days";

    /// <summary>
    /// A null BestDay means no day in the range gained XP. Otherwise its Value is prefixed with
    /// "+", e.g. 125000 shows "+125,000" under en-US grouping.
    /// </summary>
    private string BestDayDisplay => analytics?.BestDay is null
        ? "No gains"
        : "+" + FormatNumber(analytics.BestDay.Value);

    private string BestDayDetail => analytics?.BestDay is null
        ? "Waiting for XP movement"
        : analytics.BestDay.Label;
    /// <summary>
    /// A zero range gain is treated like no data, so the chart summary says nothing was gained
    /// instead of "+0 XP total".
    /// </summary>
    private string DailyTrendSummary => analytics is not null && analytics.SelectedRangeExperienceGained != 0
        ? "+" + FormatNumber(analytics.SelectedRangeExperienceGained) + " XP total"
        : "No XP gained in this range";

    /// <summary>
    /// Uses the latest total XP rather than the range gain, because this text accompanies the
    /// cumulative chart.
    /// </summary>
    private string CumulativeSummary => analytics is null
        ? "No XP history"
        : FormatNumber(CurrentExperience) + " current XP";

    /// <summary>
    /// Zero movement gets range-specific wording here. The rank card instead calls
    /// FormatRankMovement directly, which produces "No rank movement this range" for zero.
    /// </summary>
    private string RankTrendSummary => analytics is not null && analytics.SelectedRangeRankGained != 0
        ? FormatRankMovement(analytics.SelectedRangeRankGained, "this range")
        : "No rank movement in this range";

    /// <summary>
    /// Overall summaries get account-wide copy, and single skills get per-skill copy that names the
    /// charts and target shown below.
    /// </summary>
    private string OverviewCopy => analytics is null
        ? "Skill analytics"
        : analytics.IsOverall
            ? "Total account XP, total level, overall rank, and reset-window gains."
            : "Daily XP, cumulative XP, rank movement, target pace, and recent skill milestones.";

    /// <summary>
    /// Heading of the target-pace card, chosen in order: no Progress gives "Overall Summary"; zero
    /// remaining XP gives "Target Complete"; a target equal to the calculator's maximum XP is
    /// labelled as the 200M cap; anything else names the next level, e.g. CurrentLevel 85 gives
    /// "Next Target: Level 86".
    /// </summary>
    private string TargetTitle
    {
        get
        {
            if (analytics?.Progress is null)
            {
                return "Overall Summary";
            }

            var progress = analytics.Progress;
            if (progress.RemainingExperience == 0L)
            {
                return "Target Complete";
            }

            return progress.TargetExperience == RuneScapeSkillLevelCalculator.MaximumExperience
                ? "Next Target: 200M XP"
                : $"Next Target: Level {progress.CurrentLevel + 1}";
        }
    }

    /// <summary>
    /// Without a projection there is no single-skill target to pace against. Otherwise FormatEta
    /// turns the estimated day count into a short duration such as "3w".
    /// </summary>
    private string PaceSummary => analytics?.GoalProjection is null
        ? "No single-skill target"
        : FormatEta(analytics.GoalProjection);

    /// <summary>
    /// Used as both the aria-label and the tooltip of the progress bar. For example, a
    /// RemainingExperience of 12345 reads "&lt;skill name&gt;: 12,345 XP remaining."
    /// </summary>
    private string ProgressLabel => analytics?.Progress is null || analytics is null
        ? "No progress target"
        : $"{analytics.SkillName}: {FormatNumber(analytics.Progress.RemainingExperience)} XP remaining.";

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private XpTrackingService XpTrackingService { get; set; } = default!;

    /// <summary>
    /// Read live during render for virtual levels, reset timestamps and the time display mode, and
    /// passed to the analytics call. The page counts as loading until this state reports IsLoaded.
    /// </summary>
    [Inject]
    private ApplicationSettingsSessionState AppSettingsState { get; set; } = default!;

    /// <summary>
    /// Supplies the current profile, whose character list is searched by CharacterId.
    /// </summary>
    [Inject]
    private ProfileSessionState ProfileState { get; set; } = default!;

    /// <summary>
    /// Runs on first render and again whenever route values change. Because Blazor reuses the
    /// component when only the route values differ, moving between characters or skills reloads
    /// here instead of showing stale figures.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Order matters. isDisposed is set before cancelling, so code that resumes from a cancelled
    /// await already sees disposal. Cancelling the lifetime source flows into the linked per-load
    /// token.
    /// </summary>
    public void Dispose()
    {
        isDisposed = true;
        componentLifetimeCancellation.Cancel();
        loadCancellation?.Dispose();
    }

    /// <summary>
    /// Builds one of three states, checked in order: loading (a session state not ready, or a load
    /// running), error, then the full overview when both analytics and character are set. If none
    /// of these holds, only the page title is emitted. The first integer in each builder call is a
    /// fixed sequence number that Blazor uses to match frames between renders, so these numbers
    /// must stay unique and unchanged when editing.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)(titleBuilder =>
        {
            titleBuilder.AddContent(2, PageTitle);
        }));
        __builder.CloseComponent();
        // Covers both a running load and the window before the profile and settings states report
        // loaded.
        if (!ProfileState.IsLoaded || !AppSettingsState.IsLoaded || isLoading)
        {
            __builder.AddMarkupContent(3, "<section class=\"hero-panel\"><div><p class=\"eyebrow\">Skill analytics</p>\r\n            <h1>Loading skill overview.</h1>\r\n            <p class=\"hero-panel__copy\">Preparing the selected character and XP history.</p></div></section>");
        }
        else
        {
            // The messages set by LoadAsync for a missing character, an unknown slug, empty
            // history or a failed service call all end up here.
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                __builder.OpenElement(4, "section");
                __builder.AddAttribute(5, "class", "hero-panel");
                __builder.OpenElement(6, "div");
                __builder.AddMarkupContent(7, "<p class=\"eyebrow\">Skill analytics</p>\r\n            ");
                __builder.AddMarkupContent(8, "<h1>Skill overview unavailable.</h1>\r\n            ");
                __builder.OpenElement(9, "p");
                __builder.AddAttribute(10, "class", "hero-panel__copy");
                __builder.AddContent(11, errorMessage);
                __builder.CloseElement();
                __builder.AddMarkupContent(12, "\r\n            ");
                __builder.OpenElement(13, "button");
                __builder.AddAttribute(14, "class", "btn btn-primary");
                __builder.AddAttribute(15, "type", "button");
                // An EventCallback with this component as receiver re-renders the component after
                // the handler runs. Here the handler navigates away.
                __builder.AddAttribute(16, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, BackToDashboard));
                __builder.AddContent(17, "Back to dashboard");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                // Both values are required below: character supplies the display name and
                // analytics supplies every figure.
                if ((analytics is not null) && (character is not null))
                {
                __builder.OpenElement(18, "section");
                __builder.AddAttribute(19, "class", "hero-panel skill-overview-hero");
                __builder.OpenElement(20, "div");
                __builder.OpenElement(21, "button");
                __builder.AddAttribute(22, "class", "skill-back-link");
                __builder.AddAttribute(23, "type", "button");
                __builder.AddAttribute(24, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, BackToDashboard));
                __builder.AddContent(25, "Back to dashboard");
                __builder.CloseElement();
                __builder.AddMarkupContent(26, "\r\n            ");
                __builder.OpenElement(27, "p");
                __builder.AddAttribute(28, "class", "eyebrow");
                __builder.AddContent(29, character.DisplayName);
                __builder.CloseElement();
                __builder.AddMarkupContent(30, "\r\n            ");
                __builder.OpenElement(31, "div");
                __builder.AddAttribute(32, "class", "skill-title-row");
                __builder.OpenElement(33, "h1");
                __builder.AddContent(34, analytics.SkillName);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(35, "\r\n            ");
                __builder.OpenElement(36, "p");
                __builder.AddAttribute(37, "class", "hero-panel__copy");
                __builder.AddContent(38, OverviewCopy);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(39, "\r\n\r\n        ");
                __builder.OpenElement(40, "div");
                __builder.AddAttribute(41, "class", "skill-range-panel");
                __builder.AddAttribute(42, "aria-label", "Skill analytics range");
                // Each button's lambda captures its own option, because the foreach variable is
                // fresh on each iteration, so a click runs SelectRangeAsync for that button's
                // range. aria-pressed mirrors the active class that GetRangeButtonClass applies.
                foreach (var option in RangeOptions)
                {
                    __builder.OpenElement(43, "button");
                    __builder.AddAttribute(44, "class", GetRangeButtonClass(option.Range));
                    __builder.AddAttribute(45, "type", "button");
                    __builder.AddAttribute(46, "disabled", isLoading);
                    __builder.AddAttribute(47, "aria-pressed", selectedRange == option.Range);
                    __builder.AddAttribute(48, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectRangeAsync(option.Range)));
                    __builder.AddContent(49, option.Label);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(50, "div");
                __builder.AddAttribute(51, "class", "row g-3 stat-grid");
                __builder.OpenElement(52, "div");
                __builder.AddAttribute(53, "class", "col-md-3");
                __builder.OpenElement(54, "div");
                __builder.AddAttribute(55, "class", "card stat-card");
                __builder.OpenElement(56, "div");
                __builder.AddAttribute(57, "class", "card-body");
                __builder.AddMarkupContent(58, "<h3 class=\"h5\">Current XP</h3>\r\n                    ");
                __builder.OpenElement(59, "div");
                __builder.AddAttribute(60, "class", "stat-card__value");
                __builder.AddContent(61, FormatNumber(CurrentExperience));
                __builder.CloseElement();
                __builder.AddMarkupContent(62, "\r\n                    ");
                __builder.OpenElement(63, "div");
                __builder.AddContent(64, CurrentLevelText);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(65, "\r\n        ");
                __builder.OpenElement(66, "div");
                __builder.AddAttribute(67, "class", "col-md-3");
                __builder.OpenElement(68, "div");
                __builder.AddAttribute(69, "class", "card stat-card");
                __builder.OpenElement(70, "div");
                __builder.AddAttribute(71, "class", "card-body");
                __builder.OpenElement(72, "h3");
                __builder.AddAttribute(73, "class", "h5");
                __builder.AddContent(74, SelectedRangeLabel);
                __builder.AddContent(75, " Gain");
                __builder.CloseElement();
                __builder.AddMarkupContent(76, "\r\n                    ");
                __builder.OpenElement(77, "div");
                __builder.AddAttribute(78, "class", "stat-card__value gain");
                __builder.AddContent(79, "+");
                // Always prefixed with "+", so this value reads as a gain.
                __builder.AddContent(80, FormatNumber(analytics.SelectedRangeExperienceGained));
                __builder.CloseElement();
                __builder.AddMarkupContent(81, "\r\n                    ");
                __builder.OpenElement(82, "div");
                __builder.AddContent(83, ActiveDaysText);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(84, "\r\n        ");
                __builder.OpenElement(85, "div");
                __builder.AddAttribute(86, "class", "col-md-3");
                __builder.OpenElement(87, "div");
                __builder.AddAttribute(88, "class", "card stat-card");
                __builder.OpenElement(89, "div");
                __builder.AddAttribute(90, "class", "card-body");
                __builder.AddMarkupContent(91, "<h3 class=\"h5\">Rank</h3>\r\n                    ");
                __builder.OpenElement(92, "div");
                __builder.AddAttribute(93, "class", "stat-card__value");
                // CurrentRank is an int that is widened to long for FormatNumber. It shows 0 when
                // there is no latest stat.
                __builder.AddContent(94, FormatNumber(CurrentRank));
                __builder.CloseElement();
                __builder.AddMarkupContent(95, "\r\n                    ");
                __builder.OpenElement(96, "div");
                // The class and the text both follow the sign of the rank change: positive marks a
                // gain, negative a loss, and zero gets no class.
                __builder.AddAttribute(97, "class", GetRankClass(analytics.SelectedRangeRankGained));
                __builder.AddContent(98, FormatRankMovement(analytics.SelectedRangeRankGained, "this range"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(99, "\r\n        ");
                __builder.OpenElement(100, "div");
                __builder.AddAttribute(101, "class", "col-md-3");
                __builder.OpenElement(102, "div");
                __builder.AddAttribute(103, "class", "card stat-card");
                __builder.OpenElement(104, "div");
                __builder.AddAttribute(105, "class", "card-body");
                __builder.AddMarkupContent(106, "<h3 class=\"h5\">Best Day</h3>\r\n                    ");
                __builder.OpenElement(107, "div");
                __builder.AddAttribute(108, "class", "stat-card__value");
                __builder.AddContent(109, BestDayDisplay);
                __builder.CloseElement();
                __builder.AddMarkupContent(110, "\r\n                    ");
                __builder.OpenElement(111, "div");
                __builder.AddContent(112, BestDayDetail);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(113, "section");
                __builder.AddAttribute(114, "class", "snapshot-panel skill-overview-panel");
                __builder.AddMarkupContent(115, "<div class=\"snapshot-panel__header\"><div><p class=\"eyebrow\">Period gains</p>\r\n                <h2>Reset Windows</h2></div>\r\n            <p class=\"snapshot-panel__time\">Daily buckets use UTC reset windows</p></div>\r\n\r\n        ");
                __builder.OpenElement(116, "div");
                __builder.AddAttribute(117, "class", "reset-grid");
                // Renders one pill per period gain, in the order the summary supplies them. The
                // next reset time appears only while the ShowResetTimestamps setting is on and is
                // formatted by FormatTimestamp.
                foreach (var periodGain in analytics.PeriodGains)
                {
                    __builder.OpenElement(118, "div");
                    __builder.AddAttribute(119, "class", "reset-pill");
                    __builder.OpenElement(120, "span");
                    __builder.AddContent(121, periodGain.Period);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(122, "\r\n                    ");
                    __builder.OpenElement(123, "strong");
                    __builder.AddContent(124, "+");
                    __builder.AddContent(125, FormatNumber(periodGain.ExperienceGained));
                    __builder.AddContent(126, " XP");
                    __builder.CloseElement();
                    if (AppSettingsState.CurrentSettings.ShowResetTimestamps)
                    {
                        __builder.OpenElement(127, "small");
                        __builder.AddContent(128, "Next reset ");
                        __builder.AddContent(129, FormatTimestamp(periodGain.NextResetAt));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(130, "div");
                __builder.AddAttribute(131, "class", "chart-grid skill-chart-grid");
                // All four charts use one component, varied by Variant, Unit and Points. The first
                // three follow the selected range through SelectedRangeLabel, while the period
                // comparison is labelled for reset windows.
                __builder.OpenComponent<global::RuneGains.App.Components.Charts.XpGainChart>(132);
                __builder.AddComponentParameter(133, "Title", "Daily XP");
                __builder.AddComponentParameter(134, "Eyebrow", SelectedRangeLabel);
                __builder.AddComponentParameter(135, "Summary", DailyTrendSummary);
                __builder.AddComponentParameter(136, "Variant", "bar");
                __builder.AddComponentParameter(137, "Points", analytics.DailyExperienceTrend);
                __builder.CloseComponent();
                __builder.AddMarkupContent(138, "\r\n\r\n        ");
                __builder.OpenComponent<global::RuneGains.App.Components.Charts.XpGainChart>(139);
                __builder.AddComponentParameter(140, "Title", "Cumulative XP");
                __builder.AddComponentParameter(141, "Eyebrow", SelectedRangeLabel);
                __builder.AddComponentParameter(142, "Summary", CumulativeSummary);
                __builder.AddComponentParameter(143, "Variant", "line");
                __builder.AddComponentParameter(144, "Points", analytics.CumulativeExperienceTrend);
                __builder.CloseComponent();
                __builder.AddMarkupContent(145, "\r\n\r\n        ");
                __builder.OpenComponent<global::RuneGains.App.Components.Charts.XpGainChart>(146);
                __builder.AddComponentParameter(147, "Title", "Rank Trend");
                __builder.AddComponentParameter(148, "Eyebrow", SelectedRangeLabel);
                __builder.AddComponentParameter(149, "Summary", RankTrendSummary);
                __builder.AddComponentParameter(150, "Variant", "line");
                __builder.AddComponentParameter(151, "Unit", "rank");
                __builder.AddComponentParameter(152, "Points", analytics.RankTrend);
                __builder.CloseComponent();
                __builder.AddMarkupContent(153, "\r\n\r\n        ");
                __builder.OpenComponent<global::RuneGains.App.Components.Charts.XpGainChart>(154);
                __builder.AddComponentParameter(155, "Title", "Period Comparison");
                __builder.AddComponentParameter(156, "Eyebrow", "Reset windows");
                __builder.AddComponentParameter(157, "Summary", "Today, yesterday, and larger resets");
                __builder.AddComponentParameter(158, "Variant", "bar");
                __builder.AddComponentParameter(159, "Points", analytics.PeriodComparison);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.OpenElement(160, "div");
                __builder.AddAttribute(161, "class", "dashboard-insight-grid");
                __builder.OpenElement(162, "section");
                __builder.AddAttribute(163, "class", "ledger-card dashboard-insight-card");
                __builder.OpenElement(164, "div");
                __builder.AddAttribute(165, "class", "snapshot-panel__header");
                __builder.OpenElement(166, "div");
                __builder.AddMarkupContent(167, "<p class=\"eyebrow\">Target pace</p>\r\n                    ");
                __builder.OpenElement(168, "h2");
                __builder.AddContent(169, TargetTitle);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(170, "\r\n                ");
                __builder.OpenElement(171, "p");
                __builder.AddAttribute(172, "class", "snapshot-panel__time");
                __builder.AddContent(173, PaceSummary);
                __builder.CloseElement();
                __builder.CloseElement();
                // The target panel needs both Progress and GoalProjection. If either is missing,
                // the overall note is shown instead, which matches the "Overall Summary" heading
                // from TargetTitle when Progress is null.
                if (analytics.Progress is null || analytics.GoalProjection is null)
                {
                    __builder.AddMarkupContent(174, "<p class=\"settings-help\">Overall uses total level and rank instead of a single-skill level target.</p>");
                }
                else
                {
                __builder.OpenElement(175, "div");
                __builder.AddAttribute(176, "class", "skill-target-panel");
                __builder.OpenElement(177, "div");
                __builder.AddAttribute(178, "class", "skill-target-panel__numbers");
                __builder.OpenElement(179, "strong");
                __builder.AddContent(180, FormatNumber(analytics.Progress.RemainingExperience));
                __builder.AddContent(181, " XP remaining");
                __builder.CloseElement();
                __builder.AddMarkupContent(182, "\r\n                        ");
                __builder.OpenElement(183, "span");
                __builder.AddContent(184, FormatNumber(analytics.GoalProjection.AverageExperiencePerActiveDay));
                __builder.AddContent(185, " XP/active day");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(186, "\r\n                    ");
                __builder.OpenElement(187, "div");
                __builder.AddAttribute(188, "class", "skill-progress skill-progress--wide");
                __builder.AddAttribute(189, "role", "progressbar");
                __builder.AddAttribute(190, "aria-label", ProgressLabel);
                __builder.AddAttribute(191, "aria-valuemin", "0");
                __builder.AddAttribute(192, "aria-valuemax", "100");
                // aria-valuenow uses the rounded whole percent, while the fill width keeps two
                // decimals and the visible label keeps one. For example, 42.567 gives 43, "width:
                // 42.57%;" and "42.6%".
                __builder.AddAttribute(193, "aria-valuenow", GetSkillProgressValue(analytics.Progress));
                __builder.AddAttribute(194, "title", ProgressLabel);
                __builder.OpenElement(195, "div");
                __builder.AddAttribute(196, "class", "skill-progress__fill");
                __builder.AddAttribute(197, "style", GetSkillProgressStyle(analytics.Progress));
                __builder.CloseElement();
                __builder.AddMarkupContent(198, "\r\n                        ");
                __builder.OpenElement(199, "span");
                __builder.AddAttribute(200, "class", "skill-progress__percent");
                __builder.AddAttribute(201, "aria-hidden", "true");
                __builder.AddContent(202, GetSkillProgressPercentLabel(analytics.Progress));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(203, "\r\n                    ");
                __builder.OpenElement(204, "div");
                __builder.AddAttribute(205, "class", "skill-target-panel__numbers");
                __builder.OpenElement(206, "span");
                __builder.AddContent(207, FormatNumber(analytics.Progress.CurrentLevelExperience));
                __builder.AddContent(208, " XP at current level");
                __builder.CloseElement();
                __builder.AddMarkupContent(209, "\r\n                        ");
                __builder.OpenElement(210, "span");
                __builder.AddContent(211, FormatNumber(analytics.Progress.TargetExperience));
                __builder.AddContent(212, " XP target");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(213, "\r\n\r\n        ");
                __builder.OpenElement(214, "section");
                __builder.AddAttribute(215, "class", "ledger-card dashboard-insight-card");
                __builder.OpenElement(216, "div");
                __builder.AddAttribute(217, "class", "snapshot-panel__header");
                __builder.AddMarkupContent(218, "<div><p class=\"eyebrow\">Activity shape</p>\r\n                    <h2>Training Pattern</h2></div>\r\n                ");
                __builder.OpenElement(219, "p");
                __builder.AddAttribute(220, "class", "snapshot-panel__time");
                __builder.AddContent(221, SelectedRangeLabel);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(222, "\r\n\r\n            ");
                __builder.OpenElement(223, "div");
                __builder.AddAttribute(224, "class", "diagnostic-grid");
                __builder.OpenElement(225, "div");
                __builder.AddAttribute(226, "class", "diagnostic-row");
                __builder.AddMarkupContent(227, "<span>Active days</span>\r\n                    ");
                __builder.OpenElement(228, "strong");
                // The active-day count is written as a plain integer, without thousands grouping.
                __builder.AddContent(229, analytics.ActiveDays);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(230, "\r\n                ");
                __builder.OpenElement(231, "div");
                __builder.AddAttribute(232, "class", "diagnostic-row");
                __builder.AddMarkupContent(233, "<span>Average active day</span>\r\n                    ");
                __builder.OpenElement(234, "strong");
                __builder.AddContent(235, FormatNumber(analytics.AverageExperiencePerActiveDay));
                __builder.AddContent(236, " XP");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(237, "\r\n                ");
                __builder.OpenElement(238, "div");
                __builder.AddAttribute(239, "class", "diagnostic-row");
                __builder.AddMarkupContent(240, "<span>Longest streak</span>\r\n                    ");
                __builder.OpenElement(241, "strong");
                __builder.AddContent(242, analytics.LongestActiveStreak);
                __builder.AddContent(243, " days");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(244, "section");
                __builder.AddAttribute(245, "class", "ledger-card skill-overview-panel");
                __builder.AddMarkupContent(246, "<div class=\"snapshot-panel__header\"><div><p class=\"eyebrow\">Recent milestones</p>\r\n                <h2>Skill Activity</h2></div>\r\n            <p class=\"snapshot-panel__time\">Saved snapshot history</p></div>");
                // An empty milestone list gets an explanatory line instead of an empty container.
                if (analytics.RecentMilestones.Count == 0)
                {
                    __builder.AddMarkupContent(247, "<p class=\"settings-help\">No level or XP milestones are visible for this skill in the selected range yet.</p>");
                }
                else
                {
                    __builder.OpenElement(248, "div");
                    __builder.AddAttribute(249, "class", "milestone-list");
                    foreach (var milestone in analytics.RecentMilestones)
                    {
                        __builder.OpenElement(250, "div");
                        // Concatenating null adds nothing, so non-major rows get the class
                        // "milestone-row " with a trailing space, and major rows add "major".
                        __builder.AddAttribute(251, "class", "milestone-row " + ((milestone.IsMajor ? "major" : null)));
                        __builder.AddAttribute(252, "title", milestone.EffectiveDetails);
                        __builder.OpenElement(253, "div");
                        __builder.AddAttribute(254, "class", "milestone-row__main");
                        // The icon appears only when HasCategoryIcon is true. The valueless alt
                        // together with aria-hidden keeps it out of the accessible text.
                        if (milestone.HasCategoryIcon)
                        {
                            __builder.OpenElement(255, "img");
                            __builder.AddAttribute(256, "class", "milestone-row__icon");
                            __builder.AddAttribute(257, "src", milestone.CategoryIconPath);
                            __builder.AddAttribute(258, "alt");
                            __builder.AddAttribute(259, "aria-hidden", "true");
                            __builder.CloseElement();
                        }
                        __builder.OpenElement(260, "div");
                        __builder.OpenElement(261, "strong");
                        __builder.AddContent(262, milestone.EffectiveTitle);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(263, "\r\n                                ");
                        __builder.OpenElement(264, "span");
                        __builder.AddContent(265, milestone.EffectiveDetails);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(266, "\r\n                        ");
                        __builder.OpenElement(267, "div");
                        __builder.AddAttribute(268, "class", "milestone-row__meta");
                        __builder.OpenElement(269, "strong");
                        __builder.AddContent(270, "+");
                        __builder.AddContent(271, FormatNumber(milestone.ExperienceGained));
                        __builder.AddContent(272, " XP");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(273, "\r\n                            ");
                        __builder.OpenElement(274, "span");
                        // The short date follows the same UTC-or-local setting as the reset
                        // timestamps.
                        __builder.AddContent(275, FormatShortTimestamp(milestone.OccurredAt));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                }
            }
        }
    }

    /// <summary>
    /// Clicking the already active range does nothing. Without this check, LoadAsync would clear
    /// analytics and flash the loading panel for no change.
    /// </summary>
    private async Task SelectRangeAsync(SkillAnalyticsRange range)
    {
        if (selectedRange == range)
        {
            return;
        }

        selectedRange = range;
        await LoadAsync();
    }

    /// <summary>
    /// Every call supersedes any earlier load and resets the page to loading. A load then either
    /// ends early with an error message, stores a summary, or returns silently once it learns it
    /// was superseded or the component was disposed.
    /// </summary>
    private async Task LoadAsync()
    {
        if (isDisposed)
        {
            return;
        }

        // A newer load (another skill, character or range) cancels the earlier one so it cannot finish last.
        loadCancellation?.Cancel();
        // Cancelling the previous source first is what makes the older load's later checks see
        // IsCancellationRequested and stand down.
        loadCancellation?.Dispose();
        // Linking to the lifetime token lets either a newer load or Dispose cancel this load
        // through the single token captured below.
        loadCancellation = CancellationTokenSource.CreateLinkedTokenSource(componentLifetimeCancellation.Token);
        var cancellationToken = loadCancellation.Token;
        isLoading = true;
        errorMessage = null;
        // Clearing the error and the old summary makes the next render show the loading panel
        // instead of figures from a different skill or range.
        analytics = null;

        try
        {
            // The two session states are awaited in turn before the profile or settings are read.
            // Only cancellation is caught around these calls, so any other exception from them
            // propagates out of LoadAsync.
            await ProfileState.InitializeAsync(cancellationToken);
            await AppSettingsState.InitializeAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Initialization may finish without observing the token, so cancellation is checked again
        // before any state is written.
        if (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // A missing profile and an id absent from the profile both leave character null and lead
        // to the same error.
        var currentProfile = ProfileState.CurrentProfile;
        character = currentProfile is null
            ? null
            : currentProfile.Characters.FirstOrDefault(candidate => candidate.Id == CharacterId);

        // Early exits clear isLoading themselves, because they return before reaching the
        // try/finally below.
        if (character is null)
        {
            errorMessage = "That tracked character could not be found in the current profile.";
            isLoading = false;
            return;
        }

        // Maps the slug to the catalog's skill name, which is what the service takes. A slug the
        // catalog does not know yields null.
        var canonicalSkillName = SkillIconCatalog.FindSkillNameBySlug(SkillSlug);
        if (canonicalSkillName is null)
        {
            errorMessage = "That skill is not recognized by RuneGains.";
            isLoading = false;
            return;
        }

        try
        {
            // UtcNow is captured as the reference time for the range and reset windows. The
            // virtual-levels flag is read at this point and passed along with the range.
            var loadedAnalytics = await XpTrackingService.GetSkillAnalyticsAsync(
                character,
                canonicalSkillName,
                selectedRange,
                DateTimeOffset.UtcNow,
                AppSettingsState.CurrentSettings.EnableVirtualLevels,
                cancellationToken);

            // A result that arrives after supersession or disposal is dropped, so it cannot
            // overwrite the data of a newer range or skill.
            if (isDisposed || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            analytics = loadedAnalytics;
            // A summary without a latest snapshot means no saved history. analytics is kept, but
            // the error panel takes over the page.
            if (analytics.LatestSnapshot is null)
            {
                errorMessage = "No saved XP history exists for this character yet. Add a baseline snapshot and let daily reset tracking build history first.";
            }
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            errorMessage = "RuneGains could not load this skill overview right now. Try refreshing the dashboard or reopening the app.";
        }
        finally
        {
            // A superseded or disposed load leaves isLoading alone, so it cannot end the loading
            // state of the newer load early.
            if (!isDisposed && !cancellationToken.IsCancellationRequested)
            {
                isLoading = false;
            }
        }
    }

    private void BackToDashboard()
    {
        // Navigates to the app's root path.
        Navigation.NavigateTo("/");
    }

    /// <summary>
    /// Only the range that matches selectedRange gets the extra "active" class.
    /// </summary>
    private string GetRangeButtonClass(SkillAnalyticsRange range)
    {
        return selectedRange == range
            ? "skill-range-button active"
            : "skill-range-button";
    }

    /// <summary>
    /// Returns 0 when there is no latest stat. With virtual levels on, the level is computed from
    /// the stat's XP by the calculator for this skill name; otherwise the stored Level is used.
    /// </summary>
    private int GetDisplayLevel()
    {
        if (analytics?.LatestStat is null)
        {
            return 0;
        }

        return AppSettingsState.CurrentSettings.EnableVirtualLevels
            ? RuneScapeSkillLevelCalculator.GetVirtualLevel(analytics.SkillName, analytics.LatestStat.Experience)
            : analytics.LatestStat.Level;
    }

    /// <summary>
    /// In UTC mode this formats the UTC clock time and appends "UTC". Otherwise it converts to the
    /// local time zone of the machine running the code. Both paths give month name, day, year and
    /// 12-hour time with AM/PM, with month names in the current culture.
    /// </summary>
    private string FormatTimestamp(DateTimeOffset value)
    {
        return AppSettingsState.CurrentSettings.TimeDisplayMode == TimeDisplayMode.Utc
            ? $"{value.UtcDateTime:MMMM d, yyyy h:mm tt} UTC"
            : value.LocalDateTime.ToString("MMMM d, yyyy h:mm tt");
    }

    /// <summary>
    /// Makes the same UTC-or-local choice as FormatTimestamp, but shows only the abbreviated month
    /// and the day.
    /// </summary>
    private string FormatShortTimestamp(DateTimeOffset value)
    {
        return AppSettingsState.CurrentSettings.TimeDisplayMode == TimeDisplayMode.Utc
            ? $"{value.UtcDateTime:MMM d} UTC"
            : value.LocalDateTime.ToString("MMM d");
    }

    /// <summary>
    /// "N0" groups thousands with the current culture's separator and shows no decimals, e.g.
    /// 1234567 becomes "1,234,567" under en-US.
    /// </summary>
    private static string FormatNumber(long value)
    {
        return value.ToString("N0");
    }

    private static string GetRankClass(int rankGained)
    {
        // Maps the sign to a CSS class. Zero returns an empty string, so only the element's base
        // styling applies.
        return rankGained switch
        {
            > 0 => "gain",
            < 0 => "loss",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Positive values read as ranks gained and negative values as ranks lost, with the sign
    /// removed. For example, -1500 with "this range" gives "1,500 ranks lost this range".
    /// </summary>
    private static string FormatRankMovement(int rankGained, string suffix)
    {
        return rankGained switch
        {
            > 0 => $"+{rankGained:N0} ranks gained {suffix}",
            < 0 => $"{Math.Abs(rankGained):N0} ranks lost {suffix}",
            _ => $"No rank movement {suffix}",
        };
    }

    /// <summary>
    /// A null estimate means the projection has no pace to extrapolate from.
    /// </summary>
    private static string FormatEta(SkillGoalProjection projection)
    {
        if (projection.EstimatedDays is null)
        {
            return "No current pace";
        }

        return FormatEtaDays(projection.EstimatedDays.Value);
    }

    /// <summary>
    /// Buckets by size: up to 1 is "Today"; up to 13 is ceiling days (10.2 → "11d"); up to 56 is
    /// ceiling weeks (20 → 2.86 → "3w"); up to 365 is ceiling 30-day months (100 → 3.33 → "4mo");
    /// anything larger is "&gt;1y". Because ceiling rounds up, 14 days reads "2w" and 57 reads
    /// "2mo".
    /// </summary>
    private static string FormatEtaDays(double estimatedDays)
    {
        if (estimatedDays <= 1d)
        {
            return "Today";
        }

        if (estimatedDays <= 13d)
        {
            return $"{Math.Ceiling(estimatedDays)}d";
        }

        if (estimatedDays <= 56d)
        {
            return $"{Math.Ceiling(estimatedDays / 7d)}w";
        }

        if (estimatedDays <= 365d)
        {
            return $"{Math.Ceiling(estimatedDays / 30d)}mo";
        }

        return ">1y";
    }

    /// <summary>
    /// Math.Round defaults to banker's rounding, so 42.5 becomes 42 while 43.5 becomes 44.
    /// </summary>
    private static int GetSkillProgressValue(SkillLevelProgress progress)
    {
        return (int)Math.Round(progress.Percent);
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator inside the CSS value, whatever the
    /// user's culture. Up to two decimals are kept and trailing zeros are dropped, e.g. 50 gives
    /// "width: 50%;".
    /// </summary>
    private static string GetSkillProgressStyle(SkillLevelProgress progress)
    {
        return $"width: {progress.Percent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}%;";
    }

    /// <summary>
    /// Keeps at most one decimal, so a value such as 99.96 rounds to "100%" even though some XP
    /// remains.
    /// </summary>
    private static string GetSkillProgressPercentLabel(SkillLevelProgress progress)
    {
        return progress.Percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Pairs each range with its button label. RangeOptions supplies both the button order and the
    /// label lookup.
    /// </summary>
    private sealed record RangeOption(SkillAnalyticsRange Range, string Label);
}
