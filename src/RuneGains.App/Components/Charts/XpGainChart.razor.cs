/*
 * Draws an XP gain chart. It renders a card with header text and an empty canvas, then passes the
 * canvas id, variant, unit, point labels and point values to the JavaScript function
 * runeGainsCharts.renderXpGainChart. After each render it builds a signature from the theme
 * preset, variant, unit and points, and redraws only on the first render or when that signature
 * changes. A settings-change subscription triggers a rerender, so a new theme yields a new
 * signature and a redraw. The flags isDisposed, hasRenderedChart and isSubscribedToSettings are
 * shared by disposal, the event handler and the JS calls, so late work after disposal is dropped.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using RuneGains.App.Services;

namespace RuneGains.App.Components.Charts;

public class XpGainChart : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Gives each instance its own canvas id so several charts on one page never share a target;
    /// the N format writes the GUID as 32 hex digits without hyphens.
    /// </summary>
    private readonly string canvasId = $"xp-chart-{Guid.NewGuid():N}";
    /// <summary>
    /// Becomes true only after a JS render succeeds while the component is still alive; while it is
    /// false, DisposeAsync skips the destroy call.
    /// </summary>
    private bool hasRenderedChart;
    private bool isDisposed;
    private bool isSubscribedToSettings;
    /// <summary>
    /// Holds the signature last sent to JavaScript; it stays null until the first render.
    /// </summary>
    private string? renderedSignature;

    [Parameter]
    public string Eyebrow { get; set; } = "XP graph";

    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    [Parameter]
    public string? Summary { get; set; }

    [Parameter]
    public string Variant { get; set; } = "line";

    [Parameter]
    public string Unit { get; set; } = "XP";

    [Parameter, EditorRequired]
    public IReadOnlyList<GainChartPoint> Points { get; set; } = Array.Empty<GainChartPoint>();

    [Inject]
    private ApplicationSettingsSessionState AppSettingsState { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "chart-card");
        builder.AddAttribute(2, "aria-label", Title);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "chart-card__header");

        builder.OpenElement(5, "div");
        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "eyebrow");
        builder.AddContent(8, Eyebrow);
        builder.CloseElement();
        builder.OpenElement(10, "h2");
        builder.AddContent(11, Title);
        builder.CloseElement();
        builder.CloseElement();

        // The summary paragraph is emitted only when Summary has visible text, so null, empty or
        // whitespace values leave the header with just the eyebrow and title.
        if (!string.IsNullOrWhiteSpace(Summary))
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "chart-card__summary");
            builder.AddContent(14, Summary);
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "chart-card__canvas-wrap");
        builder.OpenElement(18, "canvas");
        builder.AddAttribute(19, "id", canvasId);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Undone by UnsubscribeFromSettingsChanged from either dispose path, and the flag records
        // that there is a handler to remove.
        AppSettingsState.SettingsChanged += OnSettingsChanged;
        isSubscribedToSettings = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (isDisposed)
        {
            return;
        }

        var signature = BuildSignature();
        // The first render always draws because the canvas has just appeared. Later renders with
        // identical data, such as a parent rerender, skip the JS call. Switching the theme from
        // WarmGold to DarkMetal changes the first signature field and forces a redraw.
        if (!firstRender && string.Equals(renderedSignature, signature, StringComparison.Ordinal))
        {
            return;
        }

        // Recorded before the JS call, so a failed draw is not retried until the signature changes
        // again.
        renderedSignature = signature;
        await RenderChartSafelyAsync(
            canvasId,
            Variant,
            Unit,
            Points.Select(point => point.Label).ToArray(),
            Points.Select(point => point.Value).ToArray());
    }

    public async ValueTask DisposeAsync()
    {
        // Set before anything else so an in-flight render and any late settings callback see the
        // component as gone.
        isDisposed = true;
        UnsubscribeFromSettingsChanged();

        // If no chart was drawn, there is nothing on the JavaScript side to destroy.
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
            // The Blazor/JavaScript circuit may already be gone during navigation.
        }
        catch (OperationCanceledException)
        {
            // The Blazor/JavaScript circuit may already be gone during navigation.
        }
        catch (JSDisconnectedException)
        {
            // The Blazor/JavaScript circuit may already be gone during navigation.
        }
    }

    public void Dispose()
    {
        isDisposed = true;
        UnsubscribeFromSettingsChanged();
    }

    private string BuildSignature()
    {
        // For example, theme DarkMetal, variant line, unit XP and points (Mon, 1200) and (Tue, 0)
        // give "DarkMetal|line|XP|Mon:1200|Tue:0".
        return $"{AppSettingsState.CurrentSettings.ThemePreset}|{Variant}|{Unit}|{string.Join('|', Points.Select(point => $"{point.Label}:{point.Value}"))}";
    }

    private void OnSettingsChanged()
    {
        if (isDisposed)
        {
            return;
        }

        // Fire-and-forget; the called method catches the exceptions that disposal can cause.
        _ = InvokeStateHasChangedSafelyAsync();
    }

    private async Task RenderChartSafelyAsync(string targetCanvasId, string variant, string unit, string[] labels, long[] values)
    {
        try
        {
            await JS.InvokeVoidAsync("runeGainsCharts.renderXpGainChart", targetCanvasId, variant, unit, labels, values);
            // A render that finishes after disposal is not recorded, because DisposeAsync has
            // already decided whether to destroy the chart.
            if (!isDisposed)
            {
                hasRenderedChart = true;
            }
        }
        catch (InvalidOperationException)
        {
            // The component may have disposed while the chart render was in flight.
        }
        catch (OperationCanceledException)
        {
            // The component may have disposed while the chart render was in flight.
        }
        catch (JSDisconnectedException)
        {
            // The component may have disposed while the chart render was in flight.
        }
    }

    private void UnsubscribeFromSettingsChanged()
    {
        // Makes removal happen at most once, since both Dispose and DisposeAsync call this.
        if (!isSubscribedToSettings)
        {
            return;
        }

        AppSettingsState.SettingsChanged -= OnSettingsChanged;
        isSubscribedToSettings = false;
    }

    private async Task InvokeStateHasChangedSafelyAsync()
    {
        try
        {
            // InvokeAsync moves the work onto the renderer's dispatcher because the event can be
            // raised from another context. isDisposed is checked again inside because disposal can
            // happen between dispatch and execution. The catch filters swallow errors only when
            // disposal explains them.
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
            // The component can be disposed after partial rendering; ignore the late settings callback.
        }
        catch (ObjectDisposedException) when (isDisposed)
        {
            // The component can be disposed after partial rendering; ignore the late settings callback.
        }
    }
}
