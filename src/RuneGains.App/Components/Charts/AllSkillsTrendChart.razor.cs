using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using RuneGains.App.Services;

namespace RuneGains.App.Components.Charts;

/// <summary>
/// Renders the top-page chart that lets the user compare one or more skill trends.
/// </summary>
public class AllSkillsTrendChart : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// The named skill groups shown beside the All skills graph.
    /// </summary>
    private static readonly IReadOnlyList<SkillGroup> SkillGroups =
    [
        new("Combat", ["Attack", "Defence", "Strength", "Constitution", "Ranged", "Prayer", "Magic", "Summoning", "Necromancy"]),
        new("Gathering", ["Woodcutting", "Fishing", "Mining", "Farming", "Hunter", "Divination", "Archaeology"]),
        new("Artisan", ["Cooking", "Fletching", "Firemaking", "Crafting", "Smithing", "Herblore", "Runecrafting", "Construction"]),
        new("Support", ["Agility", "Thieving", "Slayer", "Dungeoneering"])
    ];

    // Canvas identity must stay isolated even if multiple copies exist in future.
    private readonly string canvasId = $"all-skills-chart-{Guid.NewGuid():N}";

    // Child state belongs to the component, not the reusable DTO model.
    private readonly HashSet<string> selectedSkills = new(StringComparer.OrdinalIgnoreCase);

    // Track whether the chart has been initialized in the browser yet.
    private bool hasRenderedChart;

    // Guard all async callbacks once the component has started disposing.
    private bool isDisposed;

    // Avoid duplicate event subscriptions and make disposal symmetric.
    private bool isSubscribedToSettings;

    // Track the last visual state we asked the browser to draw.
    private string? renderedSignature;

    // Preserve the parent-provided quick selection until the page resets it.
    private bool hasAppliedInitialSelection;
    private bool hasUserModifiedSelection;

    // Remember which quick-selection request seeded the current chart.
    private AllSkillsGraphSelection? appliedInitialSelection;

    /// <summary>
    /// Gets or sets the small caption shown above the title.
    /// </summary>
    [Parameter]
    public string Eyebrow { get; set; } = "Skill graph";

    /// <summary>
    /// Gets or sets the card title.
    /// </summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the optional explanatory summary beneath the title.
    /// </summary>
    [Parameter]
    public string? Summary { get; set; }

    /// <summary>
    /// Gets or sets the full set of skill series to render.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<SkillTrendSeries> Series { get; set; } = [];

    /// <summary>
    /// Gets or sets the quick-selection skill group applied when the page reloads.
    /// </summary>
    [Parameter]
    public AllSkillsGraphSelection InitialSelection { get; set; }

    [Inject]
    private ApplicationSettingsSessionState AppSettingsState { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "chart-card chart-card--wide");
        __builder.AddAttribute(2, "aria-label", Title);
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "chart-card__header");
        __builder.OpenElement(5, "div");
        __builder.OpenElement(6, "p");
        __builder.AddAttribute(7, "class", "eyebrow");
        __builder.AddContent(8, Eyebrow);
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\r\n            ");
        __builder.OpenElement(10, "h2");
        __builder.AddContent(11, Title);
        __builder.CloseElement();
        __builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(Summary))
        {
            __builder.OpenElement(12, "p");
            __builder.AddAttribute(13, "class", "chart-card__summary");
            __builder.AddContent(14, Summary);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n\r\n    ");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "chart-card__canvas-wrap chart-card__canvas-wrap--tall");
        __builder.OpenElement(18, "canvas");
        __builder.AddAttribute(19, "id", canvasId);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\r\n\r\n    ");
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "skill-group-panel");
        __builder.AddAttribute(23, "aria-label", "Skill graph quick selections");
        __builder.OpenElement(24, "button");
        __builder.AddAttribute(25, "class", "skill-group-button");
        __builder.AddAttribute(26, "type", "button");
        __builder.AddAttribute(27, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SelectAllAsync));
        __builder.AddContent(28, "All");
        __builder.CloseElement();
        __builder.AddMarkupContent(29, "\r\n        ");
        __builder.OpenElement(30, "button");
        __builder.AddAttribute(31, "class", "skill-group-button");
        __builder.AddAttribute(32, "type", "button");
        __builder.AddAttribute(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SelectNoneAsync));
        __builder.AddContent(34, "None");
        __builder.CloseElement();
        foreach (SkillGroup group in SkillGroups)
        {
            __builder.OpenElement(35, "button");
            __builder.AddAttribute(36, "class", "skill-group-button");
            __builder.AddAttribute(37, "type", "button");
            __builder.AddAttribute(38, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectGroupAsync(group)));
            __builder.AddContent(39, group.Name);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\r\n\r\n    ");
        __builder.OpenElement(41, "div");
        __builder.AddAttribute(42, "class", "skill-toggle-panel");
        __builder.AddAttribute(43, "aria-label", "Skill graph toggles");
        foreach (SkillTrendSeries series in Series)
        {
            __builder.OpenElement(44, "label");
            __builder.AddAttribute(45, "class", "skill-toggle");
            __builder.OpenElement(46, "input");
            __builder.AddAttribute(47, "type", "checkbox");
            __builder.AddAttribute(48, "checked", selectedSkills.Contains(series.SkillName));
            __builder.AddAttribute(49, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, args => ToggleSkillAsync(series.SkillName, args)));
            __builder.CloseElement();
            __builder.AddMarkupContent(50, "\r\n                ");
            __builder.OpenElement(51, "span");
            __builder.AddContent(52, series.SkillName);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to theme changes so the browser-side chart can repaint immediately.
    /// </summary>
    protected override void OnInitialized()
    {
        AppSettingsState.SettingsChanged += OnSettingsChanged;
        isSubscribedToSettings = true;
    }

    /// <summary>
    /// Applies the current quick-selection mode whenever parameters change.
    /// </summary>
    protected override void OnParametersSet()
    {
        selectedSkills.RemoveWhere(skill => Series.All(series => !string.Equals(series.SkillName, skill, StringComparison.OrdinalIgnoreCase)));

        // Reapply only when the parent changes the requested quick-selection group.
        if (!hasUserModifiedSelection && (!hasAppliedInitialSelection || appliedInitialSelection != InitialSelection || selectedSkills.Count == 0 && InitialSelection != AllSkillsGraphSelection.None))
        {
            ApplyInitialSelection();
        }
    }

    /// <summary>
    /// Sends the latest chart series into the browser after the initial render and whenever the signature changes.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (isDisposed)
        {
            return;
        }

        var signature = BuildSignature();

        // Skip redundant JS interop when neither the selected skills nor the series data changed.
        if (!firstRender && string.Equals(renderedSignature, signature, StringComparison.Ordinal))
        {
            return;
        }

        renderedSignature = signature;

        await RenderChartAsync();
    }

    /// <summary>
    /// Destroys the browser-side Chart.js instance for this canvas when the component is removed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        isDisposed = true;
        UnsubscribeFromSettingsChanged();

        if (!hasRenderedChart)
        {
            return;
        }

        try
        {
            await JS.InvokeVoidAsync("runeGainsCharts.destroy", canvasId);
        }
        catch (InvalidOperationException)
        {
            // The circuit may no longer be able to service JavaScript interop during shutdown.
        }
        catch (OperationCanceledException)
        {
            // The circuit dropped mid-disposal, so there is nothing else to tear down.
        }
        catch (JSDisconnectedException)
        {
            // The browser disconnected before disposal finished; Chart.js is gone already.
        }
    }

    /// <summary>
    /// Releases the settings subscription when Blazor uses the synchronous disposal path.
    /// </summary>
    public void Dispose()
    {
        isDisposed = true;
        UnsubscribeFromSettingsChanged();
    }

    /// <summary>
    /// Adds every available series back into the chart.
    /// </summary>
    private async Task SelectAllAsync()
    {
        if (isDisposed)
        {
            return;
        }

        hasUserModifiedSelection = true;
        selectedSkills.Clear();

        foreach (var series in Series)
        {
            selectedSkills.Add(series.SkillName);
        }

        await RenderChartAsync();
    }

    /// <summary>
    /// Clears the chart so no skill lines are shown.
    /// </summary>
    private async Task SelectNoneAsync()
    {
        if (isDisposed)
        {
            return;
        }

        hasUserModifiedSelection = true;
        selectedSkills.Clear();
        await RenderChartAsync();
    }

    /// <summary>
    /// Replaces the selected skills with the chosen quick-selection group.
    /// </summary>
    /// <param name="group">The skill group to show in the chart.</param>
    private async Task SelectGroupAsync(SkillGroup group)
    {
        if (isDisposed)
        {
            return;
        }

        hasUserModifiedSelection = true;
        selectedSkills.Clear();

        foreach (var skillName in group.SkillNames.Where(IsKnownSeries))
        {
            selectedSkills.Add(skillName);
        }

        await RenderChartAsync();
    }

    /// <summary>
    /// Adds or removes a single skill series from the chart.
    /// </summary>
    /// <param name="skillName">The skill whose checkbox changed.</param>
    /// <param name="args">The browser change event arguments.</param>
    private async Task ToggleSkillAsync(string skillName, ChangeEventArgs args)
    {
        if (isDisposed)
        {
            return;
        }

        hasUserModifiedSelection = true;

        var isChecked = args.Value is true;
        var selectionChanged = isChecked
            ? selectedSkills.Add(skillName)
            : selectedSkills.Remove(skillName);

        if (selectionChanged)
        {
            await RenderChartAsync();
        }
    }

    /// <summary>
    /// Sends the selected skill series into the browser-side Chart.js wrapper.
    /// </summary>
    private async Task RenderChartAsync()
    {
        if (isDisposed)
        {
            return;
        }

        var activeSeries = Series
            .Where(series => selectedSkills.Contains(series.SkillName))
            .ToArray();

        // The shared X-axis should stay stable even when fewer skills are active.
        var labels = Series.FirstOrDefault()?.Points.Select(point => point.Label).ToArray() ?? [];

        // Labels are shared across every selected skill so the X axes align visually.
        await RenderChartSafelyAsync(
            canvasId,
            labels,
            activeSeries.Select(series => new
            {
                name = series.SkillName,
                values = series.Points.Select(point => point.Value).ToArray()
            }).ToArray());
    }

    /// <summary>
    /// Builds the rendering signature for the currently selected skills.
    /// </summary>
    private string BuildSignature() =>
        $"{AppSettingsState.CurrentSettings.ThemePreset}|{string.Join(',', selectedSkills.Order(StringComparer.OrdinalIgnoreCase))}|{string.Join('|', Series.Select(series => $"{series.SkillName}:{string.Join(',', series.Points.Select(point => $"{point.Label}:{point.Value}"))}"))}";

    /// <summary>
    /// Determines whether a group skill has chart data on the current page.
    /// </summary>
    /// <param name="skillName">The skill name to check.</param>
    private bool IsKnownSeries(string skillName) =>
        Series.Any(series => string.Equals(series.SkillName, skillName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Applies the quick-selection mode supplied by the page.
    /// </summary>
    private void ApplyInitialSelection()
    {
        selectedSkills.Clear();

        if (InitialSelection == AllSkillsGraphSelection.All)
        {
            foreach (var series in Series)
            {
                selectedSkills.Add(series.SkillName);
            }
        }
        else if (InitialSelection != AllSkillsGraphSelection.None)
        {
            var group = SkillGroups.FirstOrDefault(group => string.Equals(group.Name, InitialSelection.ToString(), StringComparison.OrdinalIgnoreCase));
            if (group is not null)
            {
                foreach (var skillName in group.SkillNames.Where(IsKnownSeries))
                {
                    selectedSkills.Add(skillName);
                }
            }
        }

        hasAppliedInitialSelection = true;
        appliedInitialSelection = InitialSelection;
    }

    /// <summary>
    /// Requests a full chart repaint when the active theme changes.
    /// </summary>
    private void OnSettingsChanged()
    {
        if (isDisposed)
        {
            return;
        }

        _ = InvokeStateHasChangedSafelyAsync();
    }

    /// <summary>
    /// Calls the browser wrapper and ignores expected disposal-time interop failures.
    /// </summary>
    private async Task RenderChartSafelyAsync(string targetCanvasId, string[] labels, object[] activeSeries)
    {
        try
        {
            await JS.InvokeVoidAsync("runeGainsCharts.renderMultiSkillTrendChart", targetCanvasId, labels, activeSeries);

            if (!isDisposed)
            {
                hasRenderedChart = true;
            }
        }
        catch (InvalidOperationException)
        {
            // The circuit can be shutting down while the browser callback is still draining.
        }
        catch (OperationCanceledException)
        {
            // The Blazor renderer can cancel interop work when the circuit is disposed mid-render.
        }
        catch (JSDisconnectedException)
        {
            // The browser may disconnect while the page is refreshing or the circuit is shutting down.
        }
    }

    /// <summary>
    /// Removes the theme subscription exactly once.
    /// </summary>
    private void UnsubscribeFromSettingsChanged()
    {
        if (!isSubscribedToSettings)
        {
            return;
        }

        AppSettingsState.SettingsChanged -= OnSettingsChanged;
        isSubscribedToSettings = false;
    }

    /// <summary>
    /// Marshals the refresh onto the renderer and tolerates circuit disposal during shutdown.
    /// </summary>
    private async Task InvokeStateHasChangedSafelyAsync()
    {
        try
        {
            await InvokeAsync(() =>
            {
                if (!isDisposed)
                {
                    StateHasChanged();
                }
            });
        }
        catch (InvalidOperationException) when (isDisposed)
        {
            // The component can be disposed while the settings callback is still draining.
        }
        catch (ObjectDisposedException) when (isDisposed)
        {
            // The page can be torn down underneath the callback on route transitions.
        }
    }

    /// <summary>
    /// Represents a named group of skills that can be shown together.
    /// </summary>
    /// <param name="Name">The display name for the group.</param>
    /// <param name="SkillNames">The skill names included in the group.</param>
    private sealed record SkillGroup(string Name, IReadOnlyList<string> SkillNames);
}
