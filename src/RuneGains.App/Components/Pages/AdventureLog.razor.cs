/*
 * Renders a routed page that shows one tracked character's recent activity as a paginated
 * timeline, building its markup by hand in BuildRenderTree. On initialization it loads profile
 * state and sends the user to the root page when no profile exists. Otherwise it loads settings,
 * picks the character from the saved setting or the profile's main character, and fetches a
 * summary from XpTrackingService. Changing the character select cancels earlier requests through a
 * linked token source, bumps loadVersion, saves the choice and reloads; any load whose captured
 * version no longer matches loadVersion leaves state alone. Pagination slices the summary's entry
 * list in memory, and Dispose cancels both token sources.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;
using RuneGains.App.Services;
using RuneGains.Domain.Models;

namespace RuneGains.App.Components.Pages;

[Route("/adventure-log")]
/// <summary>
/// Timeline component that surfaces the chronological adventure log for the
/// selected RuneScape character.
///
/// It owns character-switch lifecycle handling (cancelling in-flight requests when
/// the user switches characters), pagination for timeline entries,
/// persistence of selected character ID, and empty-state messaging when no profile
/// is loaded.
/// </summary>
public class AdventureLog : ComponentBase, IDisposable
{
    /// <summary>
    /// Drives the page count, the skip offset and the shown range; for example, 45 entries at 20
    /// per page give 3 pages, the last holding entries 41-45.
    /// </summary>
    private const int TimelinePageSize = 20;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private XpTrackingService XpTrackingService { get; set; } = default!;

    [Inject]
    private ApplicationSettingsSessionState AppSettingsState { get; set; } = default!;

    [Inject]
    private ProfileSessionState ProfileState { get; set; } = default!;

    /// <summary>
    /// Cancelled only in Dispose; each character-switch source is linked to it, so disposal also
    /// cancels a switch that is still running.
    /// </summary>
    private readonly CancellationTokenSource componentLifetimeCancellation = new();
    /// <summary>
    /// Replaced on every switch after the previous one is cancelled and disposed, so only the
    /// newest switch's requests can still complete.
    /// </summary>
    private CancellationTokenSource? characterSwitchCancellation;
    /// <summary>
    /// Starts as Empty so the render code can read availability and entries before any load has
    /// finished.
    /// </summary>
    private XpTrackingSummary liveSummary = XpTrackingSummary.Empty;
    /// <summary>
    /// One-based page index; it may briefly exceed the page count, which is why reads go through
    /// ClampedTimelinePage.
    /// </summary>
    private int timelinePage = 1;
    /// <summary>
    /// Kept as a string because it feeds the select's value and is compared with Guid.ToString()
    /// output in SelectedCharacter.
    /// </summary>
    private string? selectedCharacterId;
    private string? trackingMessage;
    /// <summary>
    /// With hasLoadedOnce this forms IsInitialPageLoad: the loading panel shows only while a load
    /// runs and no result has been applied for the current character.
    /// </summary>
    private bool isLoading;
    private bool hasLoadedOnce;
    private bool isDisposed;
    /// <summary>
    /// Raised on each character switch; every load captures the value at its start and writes
    /// results only if it still matches, so a slow earlier response cannot overwrite a newer one.
    /// </summary>
    private int loadVersion;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site, unique across all the render methods, and
        // reused on each loop pass, as the framework's diffing expects; new calls need their own
        // unused constants.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "RuneGains | Adventurer's Log")));
        builder.CloseComponent();

        // The heading and switcher render whenever a profile exists, including while the loading
        // panel is shown below them.
        if (ProfileState.HasProfile)
        {
            RenderPageHeading(builder);
        }

        // Shows the loading panel while either session state is still loading or the first load
        // for the current character has not applied a result.
        if (!ProfileState.IsLoaded || !AppSettingsState.IsLoaded || IsInitialPageLoad)
        {
            builder.AddMarkupContent(17, "<section class=\"hero-panel\"><h1>Gathering recent activity...</h1> <p class=\"hero-panel__copy\">Loading the selected character&apos;s Adventurer&apos;s Log...</p></section>");
            return;
        }

        // Null only when no tracked character matches the selected id and the profile has no main
        // character.
        var character = SelectedCharacter;
        if (character is null)
        {
            builder.AddMarkupContent(18, "<section class=\"ledger-card\"><h2>Add a character first</h2> <p class=\"settings-help mb-0\">Create a profile or add a tracked character before opening the timeline.</p></section>");
            return;
        }

        RenderTimelineCard(builder, character);
    }

    private void RenderPageHeading(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "page-heading dashboard-page-heading");
        builder.AddMarkupContent(5, "<div><p class=\"eyebrow\">Adventurer&apos;s Log</p> <h1>Timeline</h1> <p>Look back at your recent adventures.</p></div>");

        // The switcher appears only when more than one character is tracked.
        if (TrackedCharacters.Count > 1)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "dashboard-character-switcher");
            builder.AddMarkupContent(8, "<label class=\"form-label\" for=\"timelineCharacter\">Select Character</label> ");
            builder.OpenElement(9, "select");
            builder.AddAttribute(10, "id", "timelineCharacter");
            builder.AddAttribute(11, "class", "form-select form-select-lg");
            // One-way value only; a new choice reaches the component solely through the onchange
            // handler.
            builder.AddAttribute(12, "value", selectedCharacterId);
            // Bound with this as receiver, so the component re-renders after SelectCharacterAsync
            // finishes.
            builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectCharacterAsync));

            foreach (var trackedCharacter in TrackedCharacters)
            {
                builder.OpenElement(14, "option");
                // Guid strings, matching the string comparison in SelectedCharacter.
                builder.AddAttribute(15, "value", trackedCharacter.Id.ToString());
                builder.AddContent(16, trackedCharacter.DisplayName);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderTimelineCard(RenderTreeBuilder builder, RuneScapeCharacter character)
    {
        // When the summary reports the log unavailable, the card is titled "Unable to Load", gets
        // the compact modifier class and drops the per-page note.
        var isAvailable = liveSummary.IsAdventureLogAvailable;

        builder.OpenElement(19, "section");
        // Concatenating null leaves only the base classes plus a trailing space.
        builder.AddAttribute(20, "class", "ledger-card timeline-page-card " + (isAvailable ? null : "timeline-page-card--compact"));

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "snapshot-panel__header");
        builder.OpenElement(23, "div");
        builder.OpenElement(24, "p");
        builder.AddAttribute(25, "class", "eyebrow");
        builder.AddContent(26, character.DisplayName);
        builder.CloseElement();
        builder.AddMarkupContent(27, " ");
        builder.OpenElement(28, "h2");
        builder.AddContent(29, isAvailable ? "Recent Activity" : "Unable to Load");
        builder.CloseElement();
        builder.CloseElement();

        if (isAvailable)
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "snapshot-panel__time");
            builder.AddContent(32, "Showing ");
            builder.AddContent(33, TimelinePageSize);
            builder.AddContent(34, " entries per page");
            builder.CloseElement();
        }

        builder.CloseElement();

        // A message wins over entries: it is set both when the log is reported unavailable and
        // when loading threw.
        if (!string.IsNullOrWhiteSpace(trackingMessage))
        {
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "class", "settings-help");
            builder.AddContent(37, trackingMessage);
            builder.CloseElement();
        }
        else if (liveSummary.RecentTimelineEntries.Count == 0)
        {
            builder.AddMarkupContent(38, "<p class=\"settings-help mb-0\">Recent Adventurer&apos;s Log activity will appear here when the character feed is available.</p>");
        }
        else
        {
            RenderTimelineEntries(builder);

            // Pagination controls render only when entries span more than one page.
            if (TimelinePageCount > 1)
            {
                RenderTimelinePagination(builder);
            }
        }

        builder.CloseElement();
    }

    private void RenderTimelineEntries(RenderTreeBuilder builder)
    {
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "milestone-list timeline-page-list");

        // PagedTimelineEntries builds a new slice on every access; it is read once here.
        foreach (var entry in PagedTimelineEntries)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "milestone-row " + (entry.IsMajor ? "major" : null));
            // The entry details appear as a hover tooltip on the whole row.
            builder.AddAttribute(43, "title", entry.Details);

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "milestone-row__main");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "milestone-row__content");
            builder.OpenElement(48, "strong");
            builder.AddContent(49, entry.EffectiveTitle);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(50, " ");

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "milestone-row__meta");
            builder.OpenElement(53, "strong");
            if (entry.HasCategoryIcon)
            {
                builder.OpenElement(54, "img");
                builder.AddAttribute(55, "class", "milestone-row__category-icon");
                builder.AddAttribute(56, "src", entry.CategoryIconPath);
                // Adds alt with no value; together with aria-hidden this keeps the icon out of the
                // accessible text.
                builder.AddAttribute(57, "alt");
                builder.AddAttribute(58, "aria-hidden", "true");
                builder.CloseElement();
            }

            builder.OpenElement(59, "span");
            builder.AddContent(60, FormatTimelineContext(entry));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(61, " ");
            builder.OpenElement(62, "span");
            builder.AddContent(63, FormatShortTimestamp(entry.OccurredAt));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderTimelinePagination(RenderTreeBuilder builder)
    {
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "timeline-pagination");
        builder.AddAttribute(66, "aria-label", "Adventure log pagination");

        builder.OpenElement(67, "p");
        builder.AddAttribute(68, "class", "timeline-pagination__summary");
        builder.AddContent(69, "Showing ");
        // One-based inclusive range; with 45 entries on page 3 this reads "Showing 41-45 of 45".
        builder.AddContent(70, TimelineStartEntry);
        builder.AddContent(71, "-");
        builder.AddContent(72, TimelineEndEntry);
        builder.AddContent(73, " of ");
        builder.AddContent(74, TimelineEntryCount);
        builder.CloseElement();

        builder.AddMarkupContent(75, " ");

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "timeline-pagination__controls");

        builder.OpenElement(78, "button");
        builder.AddAttribute(79, "class", "timeline-page-button");
        builder.AddAttribute(80, "type", "button");
        // Disabled on the first page; SelectTimelinePage clamps anyway, so a click there changes
        // nothing.
        builder.AddAttribute(81, "disabled", timelinePage == 1);
        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousTimelinePage));
        builder.AddMarkupContent(83, "Previous");
        builder.CloseElement();

        // One button per page with no windowing, so the row grows with the entry count.
        for (var page = 1; page <= TimelinePageCount; page++)
        {
            // A for loop shares one variable across passes, so each lambda needs its own copy or
            // every button would select the value left after the loop.
            var currentPage = page;
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "class", GetTimelinePageButtonClass(currentPage));
            builder.AddAttribute(86, "type", "button");
            // A null value drops the attribute, so only the current page's button carries
            // aria-current.
            builder.AddAttribute(87, "aria-current", timelinePage == currentPage ? "page" : null);
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTimelinePage(currentPage)));
            builder.AddContent(89, currentPage);
            builder.CloseElement();
        }

        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "class", "timeline-page-button");
        builder.AddAttribute(92, "type", "button");
        // Disabled on the last page, which with zero or one page is also page 1.
        builder.AddAttribute(93, "disabled", timelinePage == TimelinePageCount);
        builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextTimelinePage));
        builder.AddMarkupContent(95, "Next");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Uses the lifetime token, so initialization is cancelled only by disposal, not by a
        // character switch.
        var cancellationToken = componentLifetimeCancellation.Token;

        // Cancellation, disposal and invalid-operation exceptions are swallowed only once the
        // component is disposed or the token has fired; in other cases they propagate.
        try
        {
            await ProfileState.InitializeAsync(cancellationToken);
            // Settings are never loaded when there is no profile; the user is sent to the root
            // page instead.
            if (!ProfileState.HasProfile)
            {
                Navigation.NavigateTo("/", forceLoad: false, replace: false);
                return;
            }

            await AppSettingsState.InitializeAsync(cancellationToken);
            // Must run before loading because LoadSummaryAsync reads SelectedCharacter, which
            // depends on this id.
            selectedCharacterId = ResolveSelectedCharacterId();
            // Passes the current loadVersion; if a switch raised it during the awaits above, this
            // load's result is discarded.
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
        // Stops the previous switch's requests before its source is replaced.
        characterSwitchCancellation?.Cancel();
        characterSwitchCancellation?.Dispose();
        // Linked to the lifetime source so that Dispose also cancels this switch.
        characterSwitchCancellation = CancellationTokenSource.CreateLinkedTokenSource(componentLifetimeCancellation.Token);
        var cancellationToken = characterSwitchCancellation.Token;

        // Raised before any await so every earlier load in flight is already stale when it
        // returns.
        var currentLoadVersion = ++loadVersion;
        // A null value leaves no match, and SelectedCharacter then falls back to the main
        // character.
        selectedCharacterId = args.Value?.ToString();
        trackingMessage = null;
        timelinePage = 1;
        // Clearing the summary and hasLoadedOnce makes IsInitialPageLoad true, so the loading
        // panel replaces the previous character's timeline.
        liveSummary = XpTrackingSummary.Empty;
        hasLoadedOnce = false;
        isLoading = true;
        // Renders the loading state right away, before the persist and load awaits.
        await InvokeAsync(StateHasChanged);

        try
        {
            // Saving comes first, but PersistSelectedCharacterAsync swallows its own failures, so
            // a settings error never blocks the load.
            await PersistSelectedCharacterAsync(selectedCharacterId, cancellationToken);
            await LoadSummaryAsync(cancellationToken, currentLoadVersion);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Writes to shared state only when currentLoadVersion still equals loadVersion; other failures
    /// are caught here rather than passed to callers.
    /// </summary>
    private async Task LoadSummaryAsync(CancellationToken cancellationToken, int currentLoadVersion)
    {
        var character = SelectedCharacter;
        if (character is null)
        {
            // With no character, an empty summary is marked as loaded so the page leaves the
            // loading state.
            if (currentLoadVersion == loadVersion)
            {
                liveSummary = XpTrackingSummary.Empty;
                hasLoadedOnce = true;
                isLoading = false;
            }
            return;
        }

        isLoading = true;
        try
        {
            // The current UTC instant is passed as the reference time for the summary.
            var summary = await XpTrackingService.GetSummaryAsync(character, DateTimeOffset.UtcNow, cancellationToken);
            if (currentLoadVersion == loadVersion)
            {
                liveSummary = summary;
                trackingMessage = summary.IsAdventureLogAvailable
                    ? null
                    : "RuneGains could not retrieve this character's Adventurer's Log. The character may not exist or may be private, your connection may be unavailable, or RuneScape's services may be having trouble. Refresh the page or switch characters to try again.";
                // Keeps the page valid for the new entry count; page 3 with a new list of 25
                // entries becomes page 2.
                ClampTimelinePage();
                hasLoadedOnce = true;
            }
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            // Cancellation leaves state untouched; the newer switch or disposal owns it.
            return;
        }
        catch (Exception)
        {
            // Any other failure shows an empty summary with a message, again only for the current
            // version.
            if (currentLoadVersion == loadVersion)
            {
                liveSummary = XpTrackingSummary.Empty;
                trackingMessage = "RuneGains could not load the Adventurer's Log timeline right now. Try reopening the app after checking the tracked character.";
                hasLoadedOnce = true;
            }
        }
        finally
        {
            // Only the current load clears isLoading, so a stale load finishing cannot hide a
            // newer load's loading state.
            if (currentLoadVersion == loadVersion)
            {
                isLoading = false;
            }
        }
    }

    private string? ResolveSelectedCharacterId()
    {
        // A nullable Guid; a saved id that no longer matches a tracked character is treated like
        // no saved id.
        var savedCharacterId = AppSettingsState.CurrentSettings.SelectedDisplayCharacterId;
        var character = savedCharacterId is null
            ? null
            : TrackedCharacters.FirstOrDefault(character => character.Id == savedCharacterId.Value);

        // Falls back to the profile's main character.
        character ??= ProfileState.CurrentProfile?.MainCharacter;
        // Null when there is neither a matching saved character nor a main character.
        return character?.Id.ToString();
    }

    private async Task PersistSelectedCharacterAsync(string? characterId, CancellationToken cancellationToken)
    {
        // Null or non-Guid ids are not saved; the on-screen selection still changes.
        if (!Guid.TryParse(characterId, out var selectedId))
        {
            return;
        }

        // All failures are swallowed, so the choice may only last for this session.
        try
        {
            await AppSettingsState.UpdateSelectedDisplayCharacterAsync(selectedId, cancellationToken);
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
        }
    }

    private string FormatShortTimestamp(DateTimeOffset value)
    {
        // UTC mode prints, for example, "Mar 5 UTC"; otherwise the host's local date is used,
        // which can fall on a different day near midnight.
        return AppSettingsState.CurrentSettings.TimeDisplayMode == TimeDisplayMode.Utc
            ? $"{value.UtcDateTime:MMM d} UTC"
            : value.LocalDateTime.ToString("MMM d");
    }

    private static string FormatTimelineContext(RecentTimelineEntry entry)
    {
        return entry.CategoryLabel;
    }

    /// <summary>
    /// Empty when there is no profile, so callers need no null checks.
    /// </summary>
    private IReadOnlyList<RuneScapeCharacter> TrackedCharacters =>
        ProfileState.CurrentProfile?.Characters ?? Array.Empty<RuneScapeCharacter>();

    /// <summary>
    /// Compares string forms against selectedCharacterId and falls back to the main character when
    /// nothing matches.
    /// </summary>
    private RuneScapeCharacter? SelectedCharacter =>
        TrackedCharacters.FirstOrDefault(character => character.Id.ToString() == selectedCharacterId)
        ?? ProfileState.CurrentProfile?.MainCharacter;

    private bool IsInitialPageLoad => isLoading && !hasLoadedOnce;

    private int TimelineEntryCount => liveSummary.RecentTimelineEntries.Count;

    /// <summary>
    /// Never less than 1, so clamping always has a valid range; 41 entries give ceil(2.05) = 3
    /// pages.
    /// </summary>
    private int TimelinePageCount => Math.Max(1, (int)Math.Ceiling(TimelineEntryCount / (double)TimelinePageSize));

    /// <summary>
    /// The slice and range use this clamped copy, so a too-large timelinePage still shows the last
    /// page.
    /// </summary>
    private int ClampedTimelinePage => Math.Clamp(timelinePage, 1, TimelinePageCount);

    private IReadOnlyList<RecentTimelineEntry> PagedTimelineEntries =>
        liveSummary.RecentTimelineEntries
            .Skip((ClampedTimelinePage - 1) * TimelinePageSize)
            .Take(TimelinePageSize)
            .ToArray();

    /// <summary>
    /// Shows 0 rather than 1 when there are no entries.
    /// </summary>
    private int TimelineStartEntry => TimelineEntryCount == 0
        ? 0
        : ((ClampedTimelinePage - 1) * TimelinePageSize) + 1;

    private int TimelineEndEntry => Math.Min(ClampedTimelinePage * TimelinePageSize, TimelineEntryCount);

    private string GetTimelinePageButtonClass(int page)
    {
        // Compares the raw timelinePage, not the clamped value.
        return timelinePage == page
            ? "timeline-page-button active"
            : "timeline-page-button";
    }

    private void SelectTimelinePage(int page)
    {
        // Clamping turns Previous on page 1 and Next on the last page into no-ops.
        timelinePage = Math.Clamp(page, 1, TimelinePageCount);
    }

    private void PreviousTimelinePage()
    {
        SelectTimelinePage(timelinePage - 1);
    }

    private void NextTimelinePage()
    {
        SelectTimelinePage(timelinePage + 1);
    }

    private void ClampTimelinePage()
    {
        // Writes the clamped value back so later comparisons and button states use a valid page.
        timelinePage = ClampedTimelinePage;
    }

    public void Dispose()
    {
        // Set first so the catch filters in pending awaits treat the coming cancellations as
        // expected.
        isDisposed = true;
        characterSwitchCancellation?.Cancel();
        characterSwitchCancellation?.Dispose();
        componentLifetimeCancellation.Cancel();
    }
}
