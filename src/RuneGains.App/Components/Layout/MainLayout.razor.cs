/*
 * Renders the application's page shell directly with a RenderTreeBuilder. The output is a wrapper
 * div whose classes come from the current settings, a sidebar holding NavMenu, and a main area.
 * The main area holds a static top row, an optional update banner and the routed page Body. On
 * initialization the component subscribes to the settings and update-state change events before
 * awaiting each state's InitializeAsync, so events raised while those calls run are already
 * handled. Each handler queues a re-render through InvokeAsync, guarded by isDisposed, and Dispose
 * sets that flag and unsubscribes. The banner's buttons forward to the update state's download and
 * dismiss calls.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RuneGains.App.Services;

namespace RuneGains.App.Components.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Added as a bare attribute on every element this component builds so its scoped CSS selectors
    /// match. The same literal is embedded in TopRowMarkup, so the two must change together.
    /// </summary>
    private const string ScopeAttribute = "b-bybt3or332";

    /// <summary>
    /// Emitted as a single markup block, so the renderer treats it as opaque static content rather
    /// than diffing its child elements.
    /// </summary>
    private const string TopRowMarkup =
        "<div class=\"top-row px-4\" b-bybt3or332><span class=\"top-row__eyebrow\" b-bybt3or332>Progress analytics</span>\n            <a href=\"https://github.com/DorriDex/RuneGains\" target=\"_blank\" b-bybt3or332>GitHub</a></div>";

    /// <summary>
    /// Set first in Dispose and checked both in the event handlers and inside the dispatched
    /// callback, so a late event cannot re-render a disposed component.
    /// </summary>
    private bool isDisposed;

    [Inject]
    private UpdateNotificationSessionState UpdateState { get; set; } = default!;

    [Inject]
    private ApplicationSettingsSessionState AppSettingsState { get; set; } = default!;

    /// <summary>
    /// Recomputed on every render; for example, CompactMode true with ThemePreset.Parchment yields
    /// "page theme-parchment density-compact".
    /// </summary>
    private string PageClass
    {
        get
        {
            var settings = AppSettingsState.CurrentSettings;
            var densityClass = settings.CompactMode ? "density-compact" : "density-comfortable";
            return $"page {GetThemeClass(settings.ThemePreset)} {densityClass}";
        }
    }

    /// <summary>
    /// The banner uses sequence numbers 11 to 45 and the article resumes at 46, so each element
    /// keeps the same sequence number whether or not the banner is rendered, letting the diff match
    /// the article across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", PageClass);
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sidebar");
        builder.AddAttribute(5, ScopeAttribute);
        builder.OpenComponent<NavMenu>(6);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(7, "\r\n\r\n    ");

        builder.OpenElement(8, "main");
        builder.AddAttribute(9, ScopeAttribute);
        builder.AddMarkupContent(10, TopRowMarkup);

        if (UpdateState.HasVisibleUpdate)
        {
            RenderUpdateBanner(builder);
        }

        builder.OpenElement(46, "article");
        builder.AddAttribute(47, "class", "content px-4 fade-in");
        builder.AddAttribute(48, ScopeAttribute);
        builder.AddContent(49, Body);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderUpdateBanner(RenderTreeBuilder builder)
    {
        var result = UpdateState.CurrentResult;

        builder.OpenElement(11, "section");
        builder.AddAttribute(12, "class", "update-banner px-4");
        builder.AddAttribute(13, "role", "status");
        builder.AddAttribute(14, "aria-live", "polite");
        builder.AddAttribute(15, ScopeAttribute);

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, ScopeAttribute);
        builder.OpenElement(18, "strong");
        builder.AddAttribute(19, ScopeAttribute);
        builder.AddContent(20, "RuneGains ");
        builder.AddContent(21, result.LatestVersion);
        builder.AddContent(22, " is available.");
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n                    ");
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, ScopeAttribute);
        builder.AddContent(26, "You are running ");
        builder.AddContent(27, result.InstalledVersion);
        builder.AddContent(28, ".");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(29, "\n                ");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "update-banner__actions");
        builder.AddAttribute(32, ScopeAttribute);

        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(35, "type", "button");
        // Created with this as receiver, so ComponentBase re-renders the layout after the
        // handler's task completes.
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadUpdateAsync));
        builder.AddAttribute(37, ScopeAttribute);
        builder.AddMarkupContent(38, "\n                        Download update\n                    ");
        builder.CloseElement();

        builder.AddMarkupContent(39, "\n                    ");

        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(42, "type", "button");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissUpdateAsync));
        builder.AddAttribute(44, ScopeAttribute);
        builder.AddMarkupContent(45, "\n                        Dismiss\n                    ");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        AppSettingsState.SettingsChanged += OnSettingsChanged;
        UpdateState.UpdateStateChanged += OnUpdateStateChanged;
        // Settings are awaited before the update state, and the two initializations never run
        // concurrently.
        await AppSettingsState.InitializeAsync();
        await UpdateState.InitializeAsync();
    }

    /// <summary>
    /// In-flight InvokeAsync work is not cancelled here; the flag turns any queued StateHasChanged
    /// into a no-op instead.
    /// </summary>
    public void Dispose()
    {
        isDisposed = true;
        AppSettingsState.SettingsChanged -= OnSettingsChanged;
        UpdateState.UpdateStateChanged -= OnUpdateStateChanged;
    }

    private void OnSettingsChanged()
    {
        if (isDisposed)
        {
            return;
        }

        // Discarded because the event handler is synchronous; the helper absorbs the exceptions
        // expected once the component is disposed.
        _ = InvokeStateHasChangedSafelyAsync();
    }

    private void OnUpdateStateChanged()
    {
        if (isDisposed)
        {
            return;
        }

        _ = InvokeStateHasChangedSafelyAsync();
    }

    private async Task DownloadUpdateAsync()
    {
        await UpdateState.OpenDownloadAsync();
    }

    private async Task DismissUpdateAsync()
    {
        await UpdateState.DismissCurrentUpdateAsync();
    }

    /// <summary>
    /// Marshals onto the renderer's dispatcher because events may arrive from other threads. It
    /// re-checks isDisposed inside the callback since disposal can happen between queueing and
    /// running. The exception filters swallow errors only after disposal; otherwise they stay on
    /// the discarded task.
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
        }
        catch (ObjectDisposedException) when (isDisposed)
        {
        }
    }

    /// <summary>
    /// Any value not listed, including the default or an undefined enum value, falls through to
    /// "theme-warm-gold".
    /// </summary>
    private static string GetThemeClass(ThemePreset themePreset)
    {
        return themePreset switch
        {
            ThemePreset.DarkMetal => "theme-dark-metal",
            ThemePreset.Parchment => "theme-parchment",
            ThemePreset.RuneStone => "theme-rune-stone",
            _ => "theme-warm-gold",
        };
    }
}
